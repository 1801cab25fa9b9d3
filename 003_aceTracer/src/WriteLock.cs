using System;
using System.Diagnostics;

namespace ace.Tracer {
    /// <summary>
    /// Writer-side lock over the shared buffer, the counterpart of <see cref="ReadLock"/>: it
    /// holds the debug mutex the caller has already waited for and releases it on Dispose.
    /// </summary>
    internal class WriteLock : IDisposable {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private UnmanagedMutex _debugMutex;

        /// <summary>
        /// Initialisiert eine neue Instanz der <see cref="WriteLock"/> Klasse.
        /// </summary>
        /// <param name="debugMutex">Der globale Debug-Mutex; null ist erlaubt.</param>
        public WriteLock(UnmanagedMutex debugMutex) {
            _debugMutex = debugMutex;
        }

        #region IDisposable Member
        /// <summary>
        /// Releases the mutex once; a second Dispose does nothing.
        /// </summary>
        public void Dispose() {
            if (_debugMutex != null) {
                _debugMutex.ReleaseMutex();
                _debugMutex = null;
            }
        }
        #endregion
    }
}
