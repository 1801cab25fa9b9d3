/*
 * Adds CRM execution context details to every Serilog event: correlation id, initiating and
 * effective user ids, primary entity name and id, message name, a stage value that depends on the
 * context kind, and a fixed name. Each property is added only if absent, so a value already on the
 * event takes precedence. The context is read at each Enrich call, not copied at construction.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Workflow;
using Serilog.Core;
using Serilog.Events;

namespace ace.Crm.Engine.Tracing.Seq
{
    /// <summary>
    /// 
    /// Enricher to use the plugin execution context to add log information about
    /// the plugin call.
    /// </summary>
    internal class CrmLogEnricher : ILogEventEnricher
    {
        IExecutionContext _executionContext;
        private string _name;

        public CrmLogEnricher(IExecutionContext executionContext, string name)
        {
            _executionContext = executionContext;
            _name = name;
        }

        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            logEvent.AddPropertyIfAbsent(new LogEventProperty("CorrelationId", new ScalarValue(_executionContext.CorrelationId)));
            logEvent.AddPropertyIfAbsent(new LogEventProperty("InitiatingUserId", new ScalarValue(_executionContext.InitiatingUserId)));
            logEvent.AddPropertyIfAbsent(new LogEventProperty("UserId", new ScalarValue(_executionContext.UserId)));
            logEvent.AddPropertyIfAbsent(new LogEventProperty("PrimaryEntityName", new ScalarValue(_executionContext.PrimaryEntityName)));
            logEvent.AddPropertyIfAbsent(new LogEventProperty("PrimaryEntityId", new ScalarValue(_executionContext.PrimaryEntityId)));
            logEvent.AddPropertyIfAbsent(new LogEventProperty("MessageName", new ScalarValue(_executionContext.MessageName)));

            // Plugin contexts add their stage as Stage and workflow contexts add StageName; any
            // other context kind adds neither.
            if (_executionContext is IPluginExecutionContext pluginContext)
            {
                logEvent.AddPropertyIfAbsent(new LogEventProperty("Stage", new ScalarValue(pluginContext.Stage)));
            }
            else if (_executionContext is IWorkflowContext workflowContext)
            {
                logEvent.AddPropertyIfAbsent(new LogEventProperty("StageName", new ScalarValue(workflowContext.StageName)));
            }
            logEvent.AddPropertyIfAbsent(new LogEventProperty("Name", new ScalarValue(_name)));
        }
    }
}
