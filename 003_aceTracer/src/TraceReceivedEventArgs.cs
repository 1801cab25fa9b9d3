using System;
using System.Diagnostics;

namespace ace.Tracer {
    [Serializable]
    public class TraceReceivedEventArgs : EventArgs {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private TraceData _data;

        /// <summary>
        /// Initalisiert eine neue Instanz der <see cref="TraceReceivedEventArgs"/> Klasse.
        /// </summary>
        /// <param name="data">Der empfangene Trace-Datensatz.</param>
        public TraceReceivedEventArgs(TraceData data) {
            _data = data;
        }

        /// <summary>
        /// Ruft den empfangenen Trace-Datensatz ab.
        /// </summary>
        public TraceData TraceData {
            get { return _data; }
        }
    }
}
