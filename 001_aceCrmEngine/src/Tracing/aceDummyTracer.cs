/*
 * Implements every IaceTraceWriter member as an empty method, discarding all calls.
 */
using System;

namespace ace.Crm.Engine.Tracing
{
    /// <summary>
    /// When this is given to CrmTracingService as its external writer, the local trace writer
    /// becomes the only place messages are recorded, and the constructor's null check for that
    /// writer still passes.
    /// </summary>
    internal sealed class aceDummyTracer : IaceTraceWriter
    {
        public void DecrementIndent(string text)
        {
            // Empty
        }

        public void IncrementIndent(string text)
        {
            // Empty
        }

        public void TME(string text, params object[] args)
        {
            // Empty
        }

        public void TMI(string text, params object[] args)
        {
            // Empty
        }

        public void TMN(string text, params object[] args)
        {
            // Empty
        }

        public void TMP(string text, params object[] args)
        {
            // Empty
        }

        public void TMQ(string text, params object[] args)
        {
            // Empty
        }

        public void TMS(string text, params object[] args)
        {
            // Empty
        }

        public void TMSC(string text, params object[] args)
        {
            // Empty
        }

        public void TMV(string text, params object[] args)
        {
            // Empty
        }

        public void TMW(string text, params object[] args)
        {
            // Empty
        }

        /// <summary>
        /// Exceptions are dropped too, so the service's last exception message comes only from the
        /// local writer.
        /// </summary>
        public void TMX(Exception ex)
        {
            // Empty
        }
    }
}
