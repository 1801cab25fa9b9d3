/*
 * Holds Seq logging settings: server URL, API key, extra enrichers, and a minimum level that
 * starts at Debug unless changed.
 */
using Serilog.Core;
using Serilog.Events;

namespace ace.Crm.Engine.Tracing.Seq
{
    public class SeqConfiguration
    {
        public SeqConfiguration()
        {
            MinimumLogLevel = LogEventLevel.Debug;
        }

        public string SeqUrl
        {
            get;
            set;
        }

        public string ApiKey
        {
            get;
            set;
        }

        public ILogEventEnricher[] LogEnrichers { get; set; }

        public LogEventLevel MinimumLogLevel { get; set; }
    }
}
