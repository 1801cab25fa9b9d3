/*
 * Event data that carries one exception to its handlers; the exception is stored as given, null
 * included.
 */
using System;
using System.Diagnostics;

namespace ace.Tracer {
    [Serializable]
    public class ExceptionReceivedEventArgs : EventArgs {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Exception _ex;
        /// <summary>
        /// Initalisiert eine neue Instanz der <see cref="ExceptionReceivedEventArgs"/> Klasse.
        /// </summary>
        public ExceptionReceivedEventArgs(Exception ex) {
            _ex = ex;
        }

        /// <summary>
        /// Read-only; returns the instance passed to the constructor.
        /// </summary>
        public Exception Exception
        {
            get { return _ex; }
        }
    }
}
