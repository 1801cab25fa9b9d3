using System;
using System.Activities;
using System.ServiceModel;

using Microsoft.Xrm.Sdk;
using ace.Crm.Engine.Context;

namespace ace.Crm.Engine
{
    /// <summary>
    /// ace.Crm CodeActivity Base
    /// </summary>
    public abstract class CodeActivityBase : CodeActivity
    {
        /// <summary>
        /// Executes the workflow
        /// </summary>
        /// <param name="context"></param>
        protected abstract void ExecuteAction(IContext context);

        /// <summary>
        /// Main entry point for the custom workflow activity.
        /// </summary>
        /// <param name="executionContext"></param>
        protected override void Execute(CodeActivityContext executionContext)
        {
            // Same flow as CustomActionBase but with no response to pass back. Every failure is
            // logged, then rethrown unchanged.
            using (var ctx = new WorkflowContext(executionContext, GetType().FullName))
            {
                using (ctx.Tracer.OpenScope("Entity {0} executes Workflow Message: {1}, Stage: {2}",
                    ctx.CrmExecutionContext.PrimaryEntityName,
                    ctx.CrmExecutionContext.MessageName,
                    ctx.ExecutionContext.StageName))
                {
                    try
                    {
                        // Anything thrown here is logged once by exactly one catch below. The
                        // order matters: more specific exception types must come before Exception.
                        ExecuteAction(ctx);
                    }
                    catch (ApplicationException appEx)
                    {
                        // Logged as a warning with its message only; no stack trace is written.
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
                        // The organization service fault detail carries the server-side message,
                        // which is logged ahead of the full exception.
                        ctx.Tracer.TMX(String.Format("FaultException: {0}", orgSvcFaultEx.Detail.Message), orgSvcFaultEx);

                        // Throw exception that can be shown in the CRM UI
                        throw;
                    }
                    catch (Exception ex)
                    {
                        ctx.Tracer.TMX(String.Format("Error executing Workflow for entity '{0}'; Message '{1}'; Stage '{2}'",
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
