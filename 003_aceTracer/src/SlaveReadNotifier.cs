using System;
using System.Diagnostics;
using System.Security.AccessControl;

namespace ace.Tracer {
    /// <summary>
    /// Owner-side counterpart of <see cref="ReadLock"/>: Aquire lets the listening slaves read the
    /// shared buffer (resets slaveSyncFinished, sets slaveReady), WaitFinished waits until the last
    /// slave has released its read lock, and Dispose closes the handles.
    /// </summary>
    internal class SlaveReadNotifier : IDisposable {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private UnmanagedEventWaitHandle _slaveReady;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private UnmanagedEventWaitHandle _slaveSyncFinished;

        /// <summary>
        /// Initialisiert eine neue Instanz der <see cref="SlaveReadNotifier"/> Klasse.
        /// </summary>
        private SlaveReadNotifier(UnmanagedEventWaitHandle slaveReady, UnmanagedEventWaitHandle slaveSyncFinished) {
            _slaveReady = slaveReady;
            _slaveSyncFinished = slaveSyncFinished;
        }

        /// <summary>
        /// Returns null when no slave has opened its events, so callers must check the result
        /// before waiting on it.
        /// </summary>
        public static SlaveReadNotifier Aquire() {
            const EventWaitHandleRights rights = EventWaitHandleRights.Synchronize | EventWaitHandleRights.Modify;
            SlaveReadNotifier notifier = null;
            UnmanagedEventWaitHandle slaveReady = UnmanagedEventWaitHandle.Open(rights, false, SharedMemory.STR_EV_DEBUG_SLAVE_READY);
            if (slaveReady != null) {
                UnmanagedEventWaitHandle slaveSyncFinished = UnmanagedEventWaitHandle.Open(rights, false, SharedMemory.STR_EV_DEBUG_SLAVE_SYNC_FINISHED);
                if (slaveSyncFinished != null) {
                    slaveSyncFinished.Reset();
                    slaveReady.Set();
                    notifier = new SlaveReadNotifier(slaveReady, slaveSyncFinished);
                }
                else {
                    slaveReady.Close();
                }
            }

            return notifier;
        }

        /// <summary>
        /// Waits until the slaves have read the buffer.
        /// </summary>
        /// <param name="millisecondsTimeout">Timeout, -1 wartet unbegrenzt.</param>
        /// <param name="exitContext">Wie bei <see cref="System.Threading.WaitHandle.WaitOne(int, bool)"/>.</param>
        /// <returns>true, wenn alle Slaves fertig sind.</returns>
        public bool WaitFinished(int millisecondsTimeout, bool exitContext) {
            return _slaveSyncFinished.WaitOne(millisecondsTimeout, exitContext);
        }

        #region IDisposable Member
        public void Dispose() {
            if (_slaveReady != null) {
                _slaveReady.Close();
                _slaveReady = null;
            }
            if (_slaveSyncFinished != null) {
                _slaveSyncFinished.Close();
                _slaveSyncFinished = null;
            }
        }
        #endregion
    }
}
