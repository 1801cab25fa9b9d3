/*
 * Runs a custom workflow activity and a custom action on hand-built workflow contexts through the
 * service provider's Invoke. TouchActivity updates its record through the system service, sets a
 * shared variable and traces; the test then checks the record, the shared variables and the
 * context log. Greet runs GreetAction and then PostCustomActionExecution on a post-operation
 * plug-in step that shares the action's variables. The action's results reach the output
 * parameters only through those shared variables.
 */
using System;

using Microsoft.Xrm.Sdk;
using Xunit;

using ace.Stubs.Crm;

namespace ace.Crm.Engine.Tests
{
    /// <summary>
    /// Custom workflow activity (CodeActivityBase -> WorkflowContext) and custom action
    /// (CustomActionBase -> CustomActionContext, then PostCustomActionExecution), run by the
    /// System.Activities stand-in as the CRM workflow host runs them.
    /// </summary>
    public class WorkflowTests
    {
        private sealed class TouchActivity : CodeActivityBase
        {
            /// <summary>
            /// Public, so the test can read after the run what GetOriginalContext returned.
            /// </summary>
            public object Original;

            protected override void ExecuteAction(IContext context)
            {
                // In a workflow run the test expects null here, because the original context is
                // not a plug-in execution context.
                Original = context.GetOriginalContext<IPluginExecutionContext>();
                var id = context.CrmExecutionContext.PrimaryEntityId;
                // The update goes through the system service, so the record's modifiedby is the
                // system user.
                context.SystemService.Update(new Entity("account", id) { ["description"] = "touched" });
                context.SharedVariables["ace_touched"] = true;
                context.Tracer.TMS("touched {0}", id);
            }
        }

        public sealed class GreetRequest : OrganizationRequest
        {
            public GreetRequest() : base("ace_Greet") { }

            public string Name
            {
                // Returns null when no Name was passed, so the action can tell a missing name
                // apart.
                get { return Parameters.Contains("Name") ? (string)Parameters["Name"] : null; }
            }
        }

        private sealed class GreetAction : CustomActionBase
        {
            protected override OrganizationResponse ExecuteAction(IActionContext context)
            {
                var request = context.GetRequest<GreetRequest>();
                if (request.Name == null)
                {
                    // Returning no response leaves no results, and the test expects the output
                    // parameters to end up empty.
                    return null;
                }
                var response = new OrganizationResponse();
                response.Results["Greeting"] = "Hello " + request.Name;
                return response;
            }
        }

        [Fact]
        public void ActivityOutsideSandbox_UpdatesAsSystemUser_AndLogsTheRun()
        {
            var server = Crm.Server;
            var id = server.Add(new Entity("account") { ["name"] = "Workflow" });
            var workflow = new WorkflowContext(server) { MessageName = "Update", PrimaryEntityName = "account", PrimaryEntityId = id, StageName = "MainOperation", IsolationMode = 1 };
            var activity = new TouchActivity();

            new ServiceProvider(server, workflow).Invoke(activity);

            var record = server.Get("account", id);
            Assert.Equal("touched", record["description"]);
            Assert.Equal(server.SystemUserId, record.GetAttributeValue<EntityReference>("modifiedby").Id);
            Assert.Equal(true, workflow.SharedVariables["ace_touched"]);
            Assert.Null(activity.Original);
            var log = Crm.ContextLog(workflow.CorrelationId);
            Assert.Equal(typeof(TouchActivity).FullName, log["ace_name"]);
            Assert.Contains("--> Entity account executes Workflow Message: Update, Stage: MainOperation", (string)log["ace_messageblock"]);
            Assert.Contains("Success: touched " + id, (string)log["ace_messageblock"]);
        }

        /// <summary>Runs the action, then PostCustomActionExecution as the post-operation step of its message.</summary>
        private static ParameterCollection Greet(string name)
        {
            var action = new WorkflowContext(Crm.Server) { MessageName = "ace_Greet", StageName = "MainOperation" };
            if (name != null)
            {
                action.InputParameters["Name"] = name;
            }
            new ServiceProvider(Crm.Server, action).Invoke(new GreetAction());

            // The post step gets the action's SharedVariables object, which is the only path the
            // action's results take to reach PostCustomActionExecution.
            var post = new PluginExecutionContext(Crm.Server) { MessageName = "ace_Greet", Stage = 40, SharedVariables = action.SharedVariables };
            new ServiceProvider(Crm.Server, post).Execute(new PostCustomActionExecution());
            return post.OutputParameters;
        }

        [Fact]
        public void CustomAction_ResultsReachOutputParameters_AndNoResponseGivesNone()
        {
            // The Greeting result set inside the action comes out in the post step's output
            // parameters.
            Assert.Equal("Hello Ann", Greet("Ann")["Greeting"]);
            Assert.Empty(Greet(null));
        }
    }
}
