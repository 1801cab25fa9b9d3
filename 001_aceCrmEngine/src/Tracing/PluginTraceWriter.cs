using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace  ace.Crm.Engine.Tracing
{
    /// <summary>
    /// Plugin Trace Writer
    /// </summary>
    [Serializable]
    internal sealed class PluginTraceWriter : CrmTraceWriterBase
    {
        #region Fields
        /// <summary>
        /// Writer for the CRM plugin host. Every message goes to the platform ITracingService and
        /// is also kept locally so it can be read back.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ITracingService _tracingService;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private List<string> _messages;
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor for the plugin trace writer
        /// </summary>
        public PluginTraceWriter(ITracingService tracingService)
        {
            _tracingService = tracingService;
            _messages = new List<string>();
        }

        /// <summary>
        /// Constructor for the plugin trace writer
        /// </summary>
        /// <param name="tracingService"></param>
        /// <param name="messages"></param>
        public PluginTraceWriter(ITracingService tracingService, string[] messages)
        {
            _tracingService = tracingService;

            // Seeds the buffer with earlier messages, so a trace can continue from a previous
            // writer's content. Null or empty input starts an empty buffer.
            if ((messages != null) && (messages.Length > 0))
            {
                _messages = new List<string>(messages);
            }
            else
            {
                _messages = new List<string>();
            }
        }
        #endregion

        #region Base Class Implementation
        /// <summary>
        /// Returns all the trace messages buffered in the tracer
        /// </summary>
        /// <returns></returns>
        public override string[] GetAllTraceMessages()
        {
            return _messages.ToArray();
        }

        /// <summary>
        /// Gets the contents
        /// </summary>
        /// <returns></returns>
        public override string GetTraceContent()
        {
            return String.Join("\r\n", _messages);
        }

        /// <summary>
        /// Writes the message
        /// </summary>
        /// <param name="message"></param>
        protected override void WriteMessage(string message)
        {
            // Unlike ExternalTraceWriter, this writer takes no lock, so one instance is meant for
            // a single execution thread.
            _tracingService.Trace(message);
            _messages.Add(message);
        }
        #endregion
    }
}
