using System;
using System.Diagnostics;
using System.Threading;
using System.Web;

namespace ace.Tracer {
    /// <summary>
    /// Reader-side lock over the shared buffer: Aquire takes one slot of the slave semaphore and
    /// Dispose gives it back, waking the master or waiting for it to finish.
    /// </summary>
    internal class ReadLock : IDisposable   {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private UnmanagedSemaphore _slaveSync;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private UnmanagedEventWaitHandle _slaveReady;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private UnmanagedEventWaitHandle _slaveSyncFinished;

        /// <summary>
        /// Initialisiert eine neue Instanz der <see cref="ReadLock"/> Klasse.
        /// </summary>
        public ReadLock(UnmanagedSemaphore slaveSync, UnmanagedEventWaitHandle slaveReady, UnmanagedEventWaitHandle slaveSyncFinished) {
            _slaveSync = slaveSync;
            _slaveReady = slaveReady;
            _slaveSyncFinished = slaveSyncFinished;
        }

        /// <summary>
        /// Returns null when slaveSync is null or the wait times out, so callers must check the
        /// result before using it in a using block.
        /// </summary>
        public static IDisposable Aquire(UnmanagedSemaphore slaveSync, UnmanagedEventWaitHandle slaveReady, UnmanagedEventWaitHandle slaveSyncFinished, int timeOut) {
            ReadLock lck = null;
            if (slaveSync != null && slaveSync.WaitOne(timeOut)) {
                lck = new ReadLock(slaveSync, slaveReady, slaveSyncFinished);
            }

            return lck;
        }

        /// <summary>
        /// A handle counts as usable only while it is set, not closed and not invalid; Dispose
        /// checks each handle this way before touching it.
        /// </summary>
        private static bool IsValidWaitHandle(WaitHandle handle) {
            return handle != null && !handle.SafeWaitHandle.IsClosed && !handle.SafeWaitHandle.IsInvalid;
        }

        #region IDisposable Member
        public void Dispose() {
            if (IsValidWaitHandle(_slaveSync)) {
                try {
                    int prevCount = _slaveSync.Release();
                    // Release returns the count before this release, so 63 means this reader was
                    // the last one holding a slot; it then resets slaveReady and sets
                    // slaveSyncFinished for the other waiting threads.
                    if (prevCount == 63) {
                        #region Release all other waiting threads
                        if (IsValidWaitHandle(_slaveReady)) {
                            _slaveReady.Reset();
                        }
                        if (IsValidWaitHandle(_slaveSyncFinished)) {
                            _slaveSyncFinished.Set();
                        }
                        #endregion
                    } else if (IsValidWaitHandle(_slaveSyncFinished)) {
                        // ACHTUNG: hier muss zwingend mit einem timeout gearbeitet werden.
                        // Warum?
                        // Wenn ein Reader eine ungültige Nachricht erhält, dann dispose/release
                        // dieser den slavesync lock und der master versteckt sich.
                        // Solange noch andere reader vorhanden sind, gibt es für den letzen
                        // reader keine Möglichkeit festzustellen, dass der master nun nicht
                        // mehr zuhört. Wenn dieser Reader dann immer auf slaveSyncFinished
                        // warten würde, dann würde er bis in alle Ewigkeiten warten
                        _slaveSyncFinished.WaitOne(1000);
                    }
                }
                catch (SemaphoreFullException) { }
            }
        }
        #endregion
    }
}
