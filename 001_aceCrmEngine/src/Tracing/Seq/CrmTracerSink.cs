/*
 * Renders Serilog events as plain text and forwards them to a CRM tracing service, choosing the
 * call by level. The extension method attaches a new sink to a logger configuration. Emit walks
 * the message template token by token, writing text tokens unchanged and replacing property tokens
 * with their quoted scalar value.
 */
using Serilog;
using Serilog.Configuration;
using Serilog.Events;
using System.IO;

namespace ace.Crm.Engine.Tracing.Seq
{
    internal static class CrmTracerSinkExtension
    {
        public static LoggerConfiguration WriteToCrmTracer(this LoggerSinkConfiguration loggerConfiguration, ICrmTracingService crmTracingService)
        {
            return loggerConfiguration.Sink(new CrmTracerSink(crmTracingService));
        }
    }
    internal class CrmTracerSink : Serilog.Core.ILogEventSink
    {
        private ICrmTracingService _crmTracingService;

        public CrmTracerSink(ICrmTracingService crmTracingService)
        {
            _crmTracingService = crmTracingService;
        }

        public void Emit(LogEvent logEvent)
        {
            // A missing tracing service or event makes Emit do nothing.
            if (_crmTracingService != null && logEvent != null)
            {
                StringWriter stringWriter = new StringWriter();
                foreach (var token in logEvent.MessageTemplate.Tokens)
                {
                    var textToken = token as Serilog.Parsing.TextToken;
                    if (textToken != null)
                    {
                        stringWriter.Write(textToken.Text);
                    }
                    else
                    {
                        // Each non-text token is treated as a property token; a property that is
                        // missing or not scalar is left out. For example, "Saved {Id}" with Id 5
                        // renders as Saved '5'.
                        var propertyToken = (Serilog.Parsing.PropertyToken)token;
                        if (logEvent.Properties.TryGetValue(propertyToken.PropertyName, out LogEventPropertyValue value) && value is ScalarValue scalar)
                        {
                            stringWriter.Write($"'{scalar.Value}'");
                        }
                    }
                }
                string message = stringWriter.ToString();
                // Verbose and Debug both go to TMV, and only Fatal passes the event's exception
                // along.
                switch (logEvent.Level)
                {
                    case LogEventLevel.Verbose:
                        _crmTracingService.TMV(message);
                        break;
                    case LogEventLevel.Debug:
                        _crmTracingService.TMV(message);
                        break;
                    case LogEventLevel.Information:
                        _crmTracingService.TMI(message);
                        break;
                    case LogEventLevel.Warning:
                        _crmTracingService.TMW(message);
                        break;
                    case LogEventLevel.Error:
                        _crmTracingService.TME(message);
                        break;
                    case LogEventLevel.Fatal:
                        _crmTracingService.TMX(message, logEvent.Exception);
                        break;
                }
            }
        }
    }
}
