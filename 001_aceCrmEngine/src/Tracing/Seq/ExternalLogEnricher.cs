using Microsoft.Xrm.Sdk;
using Serilog.Core;
using Serilog.Events;
using System;

namespace ace.Crm.Engine.Tracing.Seq
{
    /// <summary>
    /// 
    /// Enricher to use a given correlation id and name to add log information
    /// to every log event.
    /// </summary>
    internal class ExternalLogEnricher : ILogEventEnricher
    {
        private Guid _correlationId;
        private string _name;

        public ExternalLogEnricher(Guid correlationId, string name)
        {
            _correlationId = correlationId;
            _name = name;
        }

        /// <summary>
        /// AddPropertyIfAbsent keeps any CorrelationId or Name the event already carries.
        /// </summary>
        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            logEvent.AddPropertyIfAbsent(new LogEventProperty("CorrelationId", new ScalarValue(_correlationId)));

            logEvent.AddPropertyIfAbsent(new LogEventProperty("Name", new ScalarValue(_name)));
        }
    }
}
