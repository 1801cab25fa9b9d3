using ace.Crm.Engine.Context;
using Microsoft.Xrm.Sdk;
using System;
using System.Activities;
using System.ServiceModel;

namespace ace.Crm.Engine
{
    /// <summary>
    /// ace.Crm Custom Action Custom Activity Base
    /// </summary>
    public abstract class CustomActionBase : CodeActivity
    {
        /// <summary>
        /// Executes the custom action
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        protected abstract OrganizationResponse ExecuteAction(IActionContext context);

        /// <summary>
        /// Main entry point for the custom workflow activity.
        /// </summary>
        /// <param name="executionContext"></param>
        protected override void Execute(CodeActivityContext executionContext)
        {
            // Every failure is logged inside the scope and rethrown with a bare throw, so the
            // original stack trace survives and the host can show the message in the UI.
            using (var ctx = new CustomActionContext(executionContext, GetType().FullName))
            {
                // The scope header is formatted before ExecuteAction runs, so the context
                // properties must already be readable at this point.
                using (ctx.Tracer.OpenScope("Entity {0} executes Custom Action Message: {1}, Stage: {2}", 
                    ctx.CrmExecutionContext.PrimaryEntityName,
                    ctx.CrmExecutionContext.MessageName,
                    ctx.ExecutionContext.StageName))
                {
                    try
                    {
                        // A null response is allowed and simply produces no output values.
                        var response = ExecuteAction(ctx);

                        // Each result is copied into SharedVariables by key. A key already present
                        // is overwritten, never duplicated.
                        if (response != null)
                        {
                            // Output params
                            foreach (var entry in response.Results)
                            {
                                // Just transfer to SharedVariables
                                ctx.SharedVariables[entry.Key] = entry.Value;
                            }
                        }
                    }
                    catch (ApplicationException appEx)
                    {
                        // An ApplicationException is logged as a warning with its message only,
                        // without a stack trace.
                        ctx.Tracer.TMW(appEx.Message);

                        // Throw exception that can be shown in the CRM UI
                        throw;
                    }
                    catch (InvalidPluginExecutionException crmCustomEx)
                    {
                        ctx.Tracer.TMX(crmCustomEx);

                        // Throw exception that can be shown in the CRM UI
                        throw;
                    }
                    catch (FaultException<OrganizationServiceFault> orgSvcFaultEx)
                    {
                        // The fault detail message is written as a separate error line, so it
                        // shows up even if the exception text is generic.
                        ctx.Tracer.TMX(String.Format("FaultException: {0}", orgSvcFaultEx.Detail.Message), orgSvcFaultEx);

                        // Throw exception that can be shown in the CRM UI
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // The catch-all adds entity, message and stage so failures of an unknown
                        // type can be traced to their trigger.
                        ctx.Tracer.TMX(String.Format("Error executing Custom Action for entity '{0}'; Message '{1}'; Stage '{2}'",
                            ctx.CrmExecutionContext.PrimaryEntityName,
                            ctx.CrmExecutionContext.MessageName,
                            ctx.ExecutionContext.StageName), ex);

                        // Throw exception that can be shown in the CRM UI
                        throw;
                    }
                }
            }
        }
    }
}
