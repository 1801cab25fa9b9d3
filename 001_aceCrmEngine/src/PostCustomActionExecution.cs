using Microsoft.Xrm.Sdk;
using System;

namespace ace.Crm.Engine
{
    /// <summary>
    /// Copies shared variables of the execution context into its output parameters.
    /// </summary>
    public class PostCustomActionExecution : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            // Obtain the execution context (the pipeline hands it out as IPluginExecutionContext)
            IExecutionContext context = (IExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            // A plug-in registered after the main step can use this to return values the earlier
            // step put in shared variables. An existing output parameter with the same key is
            // overwritten.
            foreach (var entry in context.SharedVariables)
            {
                context.OutputParameters[entry.Key] = entry.Value;
            }
        }
    }
}
