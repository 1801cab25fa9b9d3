/*
 * Sends each trace call to two writers: first the external-tracer writer, then a local trace
 * writer that labels the text by message type and can return what it has recorded. Both writers
 * are required at construction, so every later call uses them without checks. Reads of recorded
 * text and of the last exception message go to the local writer only. OpenScope returns a
 * TraceScope that writes its opening and closing lines through this same service, so both writers
 * see them.
 */
using System;

namespace ace.Crm.Engine.Tracing
{
    /// <summary>
    /// ICrmTracingService implementation
    /// </summary>
    internal sealed class CrmTracingService : ICrmTracingService
    {
        #region Fields
        private ICrmTraceWriter _traceWriter;
        private IaceTraceWriter _aceTraceWriter;
        #endregion

        #region Constructor
        /// <summary>
        /// Default constructor ICrmTracer
        /// </summary>
        /// <param name="traceWriter"></param>
        public CrmTracingService(ICrmTraceWriter traceWriter, IaceTraceWriter aceTraceWriter)
        {
            // Rejecting nulls here lets every trace method below call both writers unguarded.
            if (traceWriter == null)
            {
                throw new ArgumentNullException("traceWriter");
            }

            if (aceTraceWriter == null)
            {
                throw new ArgumentNullException("aceTraceWriter");
            }

            _traceWriter = traceWriter;
          
            // Connect to ace.Crm Tracing mechanism
            _aceTraceWriter = aceTraceWriter;
        }
        #endregion

        #region ICrmFakeTracingService Members

        /// <summary>
        /// Returns all trace messages buffered in the tracer.
        /// </summary>
        /// <returns></returns>
        public string[] GetAllTraceMessages()
        {
            return _traceWriter.GetAllTraceMessages();
        }

        /// <summary>
        /// Gets the contents
        /// </summary>
        /// <returns></returns>
        public string GetTraceContent()
        {
            return _traceWriter.GetTraceContent();
        }

        /// <summary>
        /// Returns the last exception message
        /// </summary>
        /// <returns></returns>
        public string GetLastExceptionMessage()
        {
            return _traceWriter.GetLastExceptionMessage();
        }
        #endregion

        #region ICrmTracingService Members

        /// <summary>
        /// The plain-text overloads give the local writer the text unformatted, so any braces in it
        /// are kept as written. The format overloads below let the local writer run String.Format,
        /// which throws a FormatException when the placeholders do not match the arguments.
        /// </summary>
        public void TME(string text)
        {
            _aceTraceWriter.TME(text);
            _traceWriter.Write(MessageType.Error, text);
        }

        public void TME(string format, params object[] args)
        {
            _aceTraceWriter.TME(format, args);
            _traceWriter.Write(MessageType.Error, format, args);
        }

        public void TMI(string text)
        {
            _aceTraceWriter.TMI(text);
            _traceWriter.Write(MessageType.Info, text);
        }

        public void TMI(string format, params object[] args)
        {
            _aceTraceWriter.TMI(format, args);
            _traceWriter.Write(MessageType.Info, format, args);
        }

        /// <summary>
        /// Nuke, Party and Question map to the local writer's Error, Success and Info labels, so
        /// these lines read the same as TME, TMS and TMI lines in the recorded text.
        /// </summary>
        public void TMN(string text)
        {
            _aceTraceWriter.TMN(text);
            _traceWriter.Write(MessageType.Nuke, text);
        }

        public void TMN(string format, params object[] args)
        {
            _aceTraceWriter.TMN(format, args);
            _traceWriter.Write(MessageType.Nuke, format, args);
        }

        public void TMP(string text)
        {
            _aceTraceWriter.TMP(text);
            _traceWriter.Write(MessageType.Party, text);
        }

        public void TMP(string format, params object[] args)
        {
            _aceTraceWriter.TMP(format, args);
            _traceWriter.Write(MessageType.Party, format, args);
        }

        public void TMQ(string text)
        {
            _aceTraceWriter.TMQ(text);
            _traceWriter.Write(MessageType.Question, text);
        }

        public void TMQ(string format, params object[] args)
        {
            _aceTraceWriter.TMQ(format, args);
            _traceWriter.Write(MessageType.Question, format, args);
        }

        public void TMS(string text)
        {
            _aceTraceWriter.TMS(text);
            _traceWriter.Write(MessageType.Success, text);
        }

        public void TMS(string format, params object[] args)
        {
            _aceTraceWriter.TMS(format, args);
            _traceWriter.Write(MessageType.Success, format, args);
        }

        /// <summary>
        /// The local writer puts its '--&gt;' Scope label in front of the text, so a TraceScope
        /// opening line is recorded as '--&gt; --&gt; ' followed by the scope text.
        /// </summary>
        public void TMSC(string text)
        {
            _aceTraceWriter.TMSC(text);
            _traceWriter.Write(MessageType.Scope, text);
        }

        public void TMSC(string format, params object[] args)
        {
            _aceTraceWriter.TMSC(format, args);
            _traceWriter.Write(MessageType.Scope, format, args);
        }

        public void TMV(string text)
        {
            _aceTraceWriter.TMV(text);
            _traceWriter.Write(MessageType.Value, text);
        }

        public void TMV(string format, params object[] args)
        {
            _aceTraceWriter.TMV(format, args);
            _traceWriter.Write(MessageType.Value, format, args);
        }

        public void TMW(string text)
        {
            _aceTraceWriter.TMW(text);
            _traceWriter.Write(MessageType.Warning, text);
        }

        public void TMW(string format, params object[] args)
        {
            _aceTraceWriter.TMW(format, args);
            _traceWriter.Write(MessageType.Warning, format, args);
        }

        public void TMX(Exception ex)
        {
            _aceTraceWriter.TMX(ex);
            _traceWriter.WriteException(null, ex);
        }

        /// <summary>
        /// The external tracer gets the error name as a separate error line before the exception.
        /// The local writer makes the name the first line of one combined exception text and keeps
        /// that text as the last exception message. A null or empty name skips that first line.
        /// </summary>
        public void TMX(string errorName, Exception ex)
        {
            _aceTraceWriter.TME(errorName);
            _aceTraceWriter.TMX(ex);
            _traceWriter.WriteException(errorName, ex);
        }

        public IDisposable OpenScope(string format, params object[] args)
        {
            return new TraceScope(this, format, args);
        }
        #endregion
    }
}
