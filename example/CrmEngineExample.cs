/*
 * Runs the ace.Crm.Engine base classes against an in-process CrmServer in four steps. These are a
 * context created outside any pipeline, a plug-in on an account update, a custom workflow
 * activity, and a custom action whose result PostCustomActionExecution then handles. After each of
 * the first two steps the latest ace_contextlog record is printed. Every step builds its own
 * execution context on the same server, and the update steps work on the account created in the
 * first step.
 */
using System;
using System.Linq;

using Microsoft.Xrm.Sdk;

using ace.Crm.Engine;
using ace.Stubs.Crm;

namespace ace.Example
{
    /// <summary>
    /// ace.Crm.Engine (001) hosted on the CRM server stand-in: an outside caller's context, a
    /// plug-in on an update, a custom workflow activity and a custom action with
    /// PostCustomActionExecution.
    /// </summary>
    internal static class CrmEngineExample
    {
        private sealed class RenamePlugin : Plugin<Entity>
        {
            protected override void ExecuteAction(IContext<Entity> context)
            {
                context.Tracer.TMI("name changed: {0}", context.HasAttributeChanged("name"));
                // Records which attributes the update target changes, so the example can print
                // them after the plug-in has run.
                context.SharedVariables["changed"] = string.Join(",", context.GetChangedTarget().Attributes.Keys);
                // Writes into the Target held in InputParameters, so reading that entry back after
                // Execute shows the added description.
                context.Target["description"] = "renamed from " + context.GetPreImage()["name"];
            }
        }

        private sealed class ReviewActivity : CodeActivityBase
        {
            protected override void ExecuteAction(IContext context)
            {
                // The new Entity carries only ace_reviewed, so the update touches no other
                // attribute of the account.
                context.CrmService.Update(new Entity("account", context.CrmExecutionContext.PrimaryEntityId) { ["ace_reviewed"] = true });
            }
        }

        private sealed class GreetAction : CustomActionBase
        {
            protected override OrganizationResponse ExecuteAction(IActionContext context)
            {
                var response = new OrganizationResponse();
                // Name is the input parameter set on the action context before Invoke.
                response.Results["Greeting"] = "Hello " + context.GetRequest<OrganizationRequest>()["Name"];
                return response;
            }
        }

        public static void Run()
        {
            var server = new CrmServer();
            CrmServer.Current = server;
            Console.WriteLine("== ace.Crm.Engine on the CRM server stand-in");

            // Outside the pipeline first: once a plug-in ran, the process takes the pipeline's factory.
            Guid id;
            using (var context = CrmContextFactory.Instance.CreateContext())
            {
                id = context.CrmService.Create(new Entity("account") { ["name"] = "Contoso" });
                context.Tracer.TMI("created account {0}", id);
            }
            Console.WriteLine("External context created account {0}", server.Get("account", id)["name"]);
            PrintLog(server, "external context");

            var update = new PluginExecutionContext(server) { MessageName = "Update", PrimaryEntityName = "account", PrimaryEntityId = id, Stage = 20 };
            update.InputParameters["Target"] = new Entity("account", id) { ["name"] = "Contoso Ltd" };
            // The pre-image is the stored account before the update, which is where GetPreImage
            // gets the old name.
            update.PreEntityImages["pre"] = server.Get("account", id);
            new ServiceProvider(server, update).Execute(new RenamePlugin());
            var target = (Entity)update.InputParameters["Target"];
            Console.WriteLine("Plug-in target: {0}", string.Join(", ", target.Attributes.Select(a => a.Key + "=" + a.Value)));
            Console.WriteLine("Plug-in changed attributes: {0}", update.SharedVariables["changed"]);
            PrintLog(server, "plug-in");

            var workflow = new WorkflowContext(server) { MessageName = "Update", PrimaryEntityName = "account", PrimaryEntityId = id, StageName = "MainOperation" };
            new ServiceProvider(server, workflow).Invoke(new ReviewActivity());
            Console.WriteLine("Workflow activity set ace_reviewed: {0}", server.Get("account", id)["ace_reviewed"]);

            var action = new WorkflowContext(server) { MessageName = "ace_Greet", StageName = "MainOperation" };
            action.InputParameters["Name"] = "Ann";
            new ServiceProvider(server, action).Invoke(new GreetAction());
            // The post-operation context shares the action context's SharedVariables dictionary.
            // It is the only thing the two contexts share here, so whatever the custom action
            // leaves for PostCustomActionExecution must pass through it.
            var post = new PluginExecutionContext(server) { MessageName = "ace_Greet", Stage = 40, SharedVariables = action.SharedVariables };
            new ServiceProvider(server, post).Execute(new PostCustomActionExecution());
            Console.WriteLine("Custom action output parameters: {0}", string.Join(", ", post.OutputParameters.Select(p => p.Key + "=" + p.Value)));
        }

        /// <summary>Prints the ace_contextlog record written last.</summary>
        private static void PrintLog(CrmServer server, string what)
        {
            // Last throws if the server holds no ace_contextlog record.
            var log = server.GetAll("ace_contextlog").Last();
            Console.WriteLine("ace_contextlog of the {0}: ace_name={1}, ace_result={2}", what, log["ace_name"], log.GetAttributeValue<OptionSetValue>("ace_result").Value);
            // Indents each line of the message block by replacing its CRLF breaks.
            Console.WriteLine("  " + ((string)log["ace_messageblock"]).Replace("\r\n", Environment.NewLine + "  "));
        }
    }
}
