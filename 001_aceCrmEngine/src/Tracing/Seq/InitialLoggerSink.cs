/*
 * Sink that appends every emitted event to a list supplied by the caller, who keeps the same list
 * and sees the events in arrival order.
 */
using Serilog.Events;
using System.Collections.Generic;

namespace ace.Crm.Engine.Tracing.Seq
{
    internal sealed class InitialLoggerSink : Serilog.Core.ILogEventSink
    {
        private List<LogEvent> _loggedEvents;

        public InitialLoggerSink(List<LogEvent> initialEvents)
        {
            _loggedEvents = initialEvents;
        }

        public void Emit(LogEvent logEvent)
        {
            _loggedEvents.Add(logEvent);
        }
    }
}
