using System;
using System.Linq;

using Microsoft.Xrm.Sdk;
using Xunit;

using ace.Crm.Engine.Config;

namespace ace.Crm.Engine.Tests
{
    /// <summary>
    /// External context: CrmContextFactory.Instance.CreateContext() -> ExternalServiceContext on
    /// CRMOrganizationServiceFactory with the factory type this assembly's app.config names.
    /// </summary>
    public class ExternalContextTests
    {
        [Fact]
        public void CreateContext_WorksAsCallingUser_AndLogsUnderTheCallersName()
        {
            var server = Crm.Server;
            // The app.config section, as in a process that runs no plug-in.
            ConfigManager.RegisterConfigurationProvider(new DefaultConfigurationProvider());
            Guid id;
            IOrganizationService system;

            using (var context = CrmContextFactory.Instance.CreateContext())
            {
                id = context.CrmService.Create(new Entity("account") { ["name"] = "External" });
                context.Tracer.TMI("created {0}", id);
                system = context.SystemService;
            }

            Assert.Equal(server.CallingUserId, server.Get("account", id).GetAttributeValue<EntityReference>("createdby").Id);
            var log = server.GetAll("ace_contextlog").Single(e => e.GetAttributeValue<string>("ace_messageblock")?.Contains("Info: created " + id) == true);
            Assert.Equal(GetType().FullName + "." + nameof(CreateContext_WorksAsCallingUser_AndLogsUnderTheCallersName), log["ace_name"]);
            Assert.Equal(100000001, log.GetAttributeValue<OptionSetValue>("ace_result").Value);
            // The system service is given up with its context.
            Assert.Throws<ObjectDisposedException>(() => system.Create(new Entity("account")));
        }
    }
}
