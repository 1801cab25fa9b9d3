using Serilog;
using System;

namespace ace.Crm.Engine.Tracing.Seq
{
    

    /// <summary>
    /// That created a scope that can be used for performence logging.
    /// The end time and duration (ms) is written when the scope is
    /// disposed.
    /// </summary>
    internal sealed class SeqScope : IDisposable
    {
        private ILogger _originalLogger;
        private ILogger _logger;
        private string _scopeText;
        private DateTime _scopeStart;
        private Action<ILogger> _resetLoggerFunc;

        /// <summary>
        /// Creates a new scope that can be used to measure the time something takes.
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="scopeText">Scope text that will be used to write the "--> {text}" and "&lt;--  {text} ({time} ms)"</param>
        /// <param name="resetLoggerFunc"></param>
        public SeqScope(ILogger logger, string scopeText, Action<ILogger> resetLoggerFunc)
        {
            _originalLogger = logger;
            // Braces are doubled, so the text reaches the messages below as it is and is not read
            // as template placeholders.
            _scopeText = scopeText?.Replace("{", "{{").Replace("}", "}}");
            _scopeStart = DateTime.Now;
            // All events written through this logger carry the scope text as the Scope property.
            _logger = _originalLogger.ForContext("Scope", scopeText);
            _logger.Information("--> " + _scopeText);
            _resetLoggerFunc = resetLoggerFunc;
        }

        /// <summary>
        /// Logger that contains a scope context. 
        /// </summary>
        public ILogger Logger
        {
            get
            {
                return _logger;
            }
        }

        /// <summary>
        /// Dispose logs the elapsed milliseconds, e.g. "&lt;-- Load (12.345 ms)", and then hands
        /// the original logger back through the reset callback.
        /// </summary>
        public void Dispose()
        {
            double duration = DateTime.Now.Subtract(_scopeStart).TotalMilliseconds;
            _logger.Information($"<-- {_scopeText} ({duration:0.000} ms)", duration);
            _resetLoggerFunc.Invoke(_originalLogger);
        }
    }
}
