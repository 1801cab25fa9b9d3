/*
 * Runs the Plugin<T> base through a service provider on a hand-built Update execution context,
 * with the handler body supplied by each test. UpdateStep builds the context with the update
 * target and a pre-image read from the stored record, so the context can compare the two. The
 * first test reads the comparison helpers, the computed post-image, shared variables,
 * configuration and tracing, then checks the context log written for the run. The second test
 * shows that an unchanged target, an unknown image name and a null target update leave the step as
 * it was.
 */
using System;
using System.Linq;

using Microsoft.Xrm.Sdk;
using Xunit;

using ace.Stubs.Crm;

namespace ace.Crm.Engine.Tests
{
    /// <summary>A Plugin&lt;Entity&gt; whose handler the test hands in.</summary>
    internal sealed class TestPlugin : Plugin<Entity>
    {
        /// <summary>
        /// The per-test body, called once from ExecuteAction with the context the base class
        /// builds.
        /// </summary>
        private readonly Action<IContext<Entity>> _handler;

        public TestPlugin(Action<IContext<Entity>> handler)
        {
            _handler = handler;
        }

        protected override void ExecuteAction(IContext<Entity> context)
        {
            _handler(context);
        }
    }

    /// <summary>
    /// Plug-in base: Plugin&lt;T&gt;.Execute through Context&lt;T&gt; on an Update step with a pre-image.
    /// </summary>
    public class PluginTests
    {
        /// <summary>
        /// Builds a stage 20 Update step for one account; the pre-image is read from the server
        /// before the handler runs, so it holds the values stored before this update.
        /// </summary>
        private static PluginExecutionContext UpdateStep(Guid id, Entity target)
        {
            var context = new PluginExecutionContext(Crm.Server) { MessageName = "Update", PrimaryEntityName = "account", PrimaryEntityId = id, Stage = 20 };
            context.InputParameters["Target"] = target;
            // The image is registered under the name "pre", so a lookup under any other name finds
            // nothing.
            context.PreEntityImages["pre"] = Crm.Server.Get("account", id);
            return context;
        }

        [Fact]
        public void Update_ComparesTargetWithPreImage_WritesTargetBack_AndLogsTheRun()
        {
            var server = Crm.Server;
            server.Add(new Entity("ace_pluginconfig") { ["ace_value"] = "on" });
            // telephone1 exists only in storage and numberofemployees stays 10 in the target,
            // which gives one changed, one unchanged and one untouched attribute.
            var id = server.Add(new Entity("account") { ["name"] = "Old", ["numberofemployees"] = 10, ["telephone1"] = "555" });
            var step = UpdateStep(id, new Entity("account", id) { ["name"] = "New", ["numberofemployees"] = 10 });
            bool anyChanged = false, employeesChanged = true, allChanged = true, disposed = false;
            string postImage = null, changed = null;

            new ServiceProvider(server, step).Execute(new TestPlugin(context =>
            {
                // Disposal of the context is observed through this event; the assert after Execute
                // shows it fires by the time Execute returns.
                context.Disposed += (sender, e) => disposed = true;
                // With several names this is true if any of them changed; name went from Old to
                // New, so the result is true.
                anyChanged = context.HasAttributeChanged("numberofemployees", "name");
                // The target sends numberofemployees again with the same value 10, so it does not
                // count as changed.
                employeesChanged = context.HasAttributeChanged("numberofemployees");
                // False because only name changed.
                allChanged = context.HaveAllAttributesChanged("name", "numberofemployees");
                // The post-image is the pre-image overlaid with the target: name comes from the
                // target (New) and telephone1 from the pre-image (555).
                var post = context.GetCalculatedPostImage();
                postImage = post["name"] + "/" + post["telephone1"];
                // The changed target drops attributes equal to the pre-image, so numberofemployees
                // is gone and only name remains.
                changed = string.Join(",", context.GetChangedTarget().Attributes.Keys);
                context.SharedVariables["ace_config"] = context.GetConfigurationEntity("ace_pluginconfig")["ace_value"];
                // Writes onto the target entity itself; the test later reads the same value from
                // the step's InputParameters.
                context.Target["description"] = "set by the plug-in";
                context.Tracer.TMI("handled {0}", context.Target.Id);
            }));

            Assert.True(anyChanged);
            Assert.False(employeesChanged);
            Assert.False(allChanged);
            Assert.Equal("New/555", postImage);
            Assert.Equal("name", changed);
            Assert.Equal("on", step.SharedVariables["ace_config"]);
            Assert.Equal("set by the plug-in", ((Entity)step.InputParameters["Target"])["description"]);
            Assert.True(disposed);

            var log = Crm.ContextLog(step.CorrelationId);
            Assert.Equal(typeof(TestPlugin).FullName, log["ace_name"]);
            // The result option the run writes into ace_result; the exception test expects a
            // different value.
            Assert.Equal(100000001, log.GetAttributeValue<OptionSetValue>("ace_result").Value);
            var block = log.GetAttributeValue<string>("ace_messageblock");
            // The run header names the entity, message and stage the step was built with.
            Assert.Contains("--> Entity executes handler for Entity: account, Message: Update, Stage: 20", block);
            Assert.Contains("Info: handled " + id, block);
        }

        [Fact]
        public void UnchangedTarget_UnknownImageName_AndNullTargetUpdate_AreHarmless()
        {
            var id = Crm.Server.Add(new Entity("account") { ["name"] = "Same" });
            // The target repeats the stored name, so nothing differs from the pre-image.
            var step = UpdateStep(id, new Entity("account", id) { ["name"] = "Same" });
            Entity changes = null, unknownImage = new Entity();

            new ServiceProvider(Crm.Server, step).Execute(new TestPlugin(context =>
            {
                changes = context.GetChangedTarget();
                unknownImage = context.GetPreImage("nosuchimage");
                context.UpdateTargetObject(null);
            }));

            // Unlike GetChanges, which gives null when nothing differs, the changed target is
            // still returned, keeping its id but holding no attributes.
            Assert.Equal(id, changes.Id);
            Assert.Empty(changes.Attributes);
            Assert.Null(unknownImage);
            // UpdateTargetObject(null) left the target as it was.
            Assert.Equal("Same", ((Entity)step.InputParameters["Target"])["name"]);
        }
    }
}
