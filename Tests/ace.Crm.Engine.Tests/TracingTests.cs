/*
 * Checks the tracer and the logging service through what they write to the server. The first test
 * runs a failing plug-in on a step that already carries trace lines from an earlier step. It then
 * reads the context log: the prefix each level writes, scope markers, the result value and the
 * exception details. The second test writes a warning and a fault through CRMLog.LoggingService
 * and reads the ace_log records the CRMLogWriter creates for them.
 */
using System;
using System.Linq;
using System.ServiceModel;

using Microsoft.Xrm.Sdk;
using Xunit;

using ace.Stubs.Crm;

namespace ace.Crm.Engine.Tests
{
    /// <summary>
    /// Tracing (ICrmTracingService levels and scopes, trace content and last exception in the
    /// context log) and CRM log records (CRMLog.LoggingService -> CRMLogWriter -> ace_log).
    /// </summary>
    public class TracingTests
    {
        [Fact]
        public void PluginOutsideSandbox_TracesLevelsAndScopes_AndLogsTheLastException()
        {
            // Stage 40 shows up in the exception header below; IsolationMode 1 is the mode the
            // workflow test also uses for runs outside the sandbox.
            var step = new PluginExecutionContext(Crm.Server) { MessageName = "Update", PrimaryEntityName = "account", Stage = 40, IsolationMode = 1 };
            // Trace lines left by an earlier step; the log block is expected to start with them,
            // and the array itself is expected to stay unchanged.
            step.SharedVariables["TraceMessages"] = new[] { "Info: earlier step" };
            var provider = new ServiceProvider(Crm.Server, step);

            Assert.Throws<InvalidOperationException>(() => provider.Execute(new TestPlugin(context =>
            {
                var tracer = context.Tracer;
                // The scope opens with an arrow line and, once disposed, writes a closing "<--"
                // line with the formatted title.
                using (tracer.OpenScope("scope {0}", 1))
                {
                    // Each call writes one prefix; note that TMN also writes Error, and TMQ writes
                    // Info.
                    tracer.TME("e"); tracer.TMI("i"); tracer.TMN("n"); tracer.TMP("p"); tracer.TMQ("q");
                    // TMSC writes an arrow line rather than a level prefix, and TMV formats its
                    // argument into a Value line.
                    tracer.TMS("s"); tracer.TMSC("sc"); tracer.TMV("v {0}", 5); tracer.TMW("w");
                    // Without arguments the text is written as is, so the braces do not go through
                    // string formatting.
                    tracer.TMI("{braces} without args");
                }
                // The exception leaves the handler; Execute still writes the context log and then
                // passes the exception on to Assert.Throws.
                throw new InvalidOperationException("boom");
            })));

            var log = Crm.ContextLog(step.CorrelationId);
            var block = (string)log["ace_messageblock"];
            // The earlier step's line comes first; the header below it carries two arrows.
            Assert.StartsWith("Info: earlier step\r\n--> --> Entity executes handler", block);
            Assert.Contains(string.Join("\r\n", "--> --> scope 1", "Error: e", "Info: i", "Error: n", "Success: p", "Info: q", "Success: s",
                "--> sc", "Value: v 5", "Warning: w", "Info: {braces} without args", "--> <-- scope 1 ("), block);
            // The failure result differs from the value a successful run writes.
            Assert.Equal(100000002, log.GetAttributeValue<OptionSetValue>("ace_result").Value);
            var details = (string)log["ace_exceptiondetails"];
            Assert.StartsWith("Error executing plugin for entity 'account'; message 'Update'; stage '40'", details);
            Assert.Contains("InvalidOperationException: boom", details);
            // The provider's own tracing service received the same lines.
            Assert.Contains("Warning: w", provider.Tracing.Lines);
            Assert.Equal("Info: earlier step", ((string[])step.SharedVariables["TraceMessages"])[0]);
        }

        [Fact]
        public void LoggingService_WritesAceLogRecords_AndCutsLongTitles()
        {
            var server = Crm.Server;
            // The fault carries a code and a message in its detail; its reason text is "no".
            var fault = new FaultException<OrganizationServiceFault>(new OrganizationServiceFault { ErrorCode = 42, Message = "server said no" }, "no");

            // A 250-character title; the record keeps only the first 200.
            CRMLog.LoggingService.LogW(new string('t', 250), "described", "tester");
            CRMLog.LoggingService.LogEx(fault, "tester");

            var logs = server.GetAll("ace_log").Where(e => (string)e["ace_user"] == "tester").ToList();
            // Records are told apart by ace_typ, compared with the CRMLog.TypOptions values.
            var warning = logs.Single(e => e.GetAttributeValue<OptionSetValue>("ace_typ").Value == (int)CRMLog.TypOptions.Warning);
            Assert.Equal(new string('t', 200), warning["ace_titel"]);
            Assert.Equal("described", warning["ace_beschreibung"]);
            // The writing assembly is recorded by its full name, which begins with ace.Crm.Engine.
            Assert.StartsWith("ace.Crm.Engine,", (string)warning["ace_assembly"]);
            var error = logs.Single(e => e.GetAttributeValue<OptionSetValue>("ace_typ").Value == (int)CRMLog.TypOptions.Error);
            // The error title is the exception type name followed by the fault's reason, not the
            // detail message.
            Assert.Equal("FaultException`1: no", error["ace_titel"]);
            Assert.Contains(" Code: 42", (string)error["ace_beschreibung"]);
            // The record is created as the system user, not the calling user.
            Assert.Equal(server.SystemUserId, error.GetAttributeValue<EntityReference>("createdby").Id);
        }
    }
}
