using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace ace.Crm.Engine.Tracing
{
    /// <summary>
    /// Tracing writer for external applications
    /// </summary>
    internal sealed class ExternalTraceWriter : CrmTraceWriterBase
    {
        #region Fields
        /// <summary>
        /// Writer that only buffers lines in memory. All access to the list goes through the lock
        /// so concurrent writes and reads don't race.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly object _syncObject;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private List<string> _traceLines = new List<string>();
        #endregion

        #region Constructor
        /// <summary>
        /// Default constructor
        /// </summary>
        public ExternalTraceWriter()
        {
            _syncObject = new object();
            _traceLines = new List<string>();
        }
        #endregion

        #region Base Class Implementation

        /// <summary>
        /// Returns all trace messages buffered in the tracer.
        /// </summary>
        /// <returns></returns>
        public override string[] GetAllTraceMessages()
        {
            lock (_syncObject)
            {
                // Returns a copy, so callers can enumerate it while other threads keep writing.
                return _traceLines.ToArray();
            }
        }

        /// <summary>
        /// Gets the contents
        /// </summary>
        /// <returns></returns>
        public override string GetTraceContent()
        {
            lock (_syncObject)
            {
                return String.Join("\r\n", _traceLines);
            }
        }

        /// <summary>
        /// Writes the trace message
        /// </summary>
        /// <param name="message"></param>
        protected override void WriteMessage(string message)
        {
            lock (_syncObject)
            {
                _traceLines.Add(message);
            }
        }
        #endregion
    }
}
