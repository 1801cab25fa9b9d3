/*
 * Times a traced block. Construction writes an opening scope line and takes the start time, and
 * Dispose writes the closing line with the elapsed milliseconds.
 */
using System;

namespace ace.Crm.Engine.Tracing
{
    /// <summary>
    /// ICrmTraceScope implementation
    /// </summary>
    internal sealed class TraceScope : IDisposable
    {
        #region Fields
        private ICrmTracingService _tracingService;
        private DateTime _scopeStart;
        private string _scopeText;
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="tracingService"></param>
        public TraceScope(ICrmTracingService tracingService, string format, params object[] args)
        {
            _scopeText = String.Format(format, args);

            _tracingService = tracingService;
            _tracingService.TMSC("--> {0}", _scopeText);
            // Set after the opening write, so the cost of that write is excluded.
            _scopeStart = DateTime.Now;
        }

        public void Dispose()
        {
            double ms = DateTime.Now.Subtract(_scopeStart).TotalMilliseconds;
            // Three decimals are kept, so an elapsed 12.3456 ms is written as 12.346 ms.
            _tracingService.TMSC("<-- {0} ({1:0.000} ms)", _scopeText, ms);
        }
        #endregion
    }
}
