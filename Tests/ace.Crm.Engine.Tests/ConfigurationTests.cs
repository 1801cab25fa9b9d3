/*
 * Tests the engine's configuration providers against temporary config files. It covers loading and
 * saving the aceCrmEngine section, keeping sections whose handler type cannot load, and skipping a
 * factory type of the wrong kind. It also checks how a plug-in run sets the organization service
 * factory. Each test instance writes to its own temporary path, which Dispose deletes afterwards.
 * The plug-in tests run through the stub CRM server and ServiceProvider from ace.Stubs.Crm.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Linq;

using Microsoft.Xrm.Sdk;
using Xunit;

using ace.Crm.Engine.Config;
using ace.Stubs.Crm;

namespace ace.Crm.Engine.Tests
{
    /// <summary>
    /// Configuration: CrmInstallConfigurationProvider reads and writes the aceCrmEngine section
    /// of a given config file; a plug-in run makes PluginConfigurationProvider the engine's source.
    /// (DefaultConfigurationProvider, the app.config section, runs in ExternalContextTests.)
    /// </summary>
    public class ConfigurationTests : IDisposable
    {
        /// <summary>
        /// {0} is filled with the OrganizationServiceFactory type name that each test wants to
        /// load.
        /// </summary>
        private const string ConfigText =
@"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <configSections>
    <section name=""aceCrmEngine"" type=""ace.Crm.Engine.Config.CrmEngineConfigurationSection, ace.Crm.Engine"" />
  </configSections>
  <aceCrmEngine>
    <OrganizationServiceFactory TypeName=""{0}"" />
    <CrmConnection>
      <CRMOrganizationService>http://localhost/org</CRMOrganizationService>
      <ServiceUserName>svc</ServiceUserName>
    </CrmConnection>
  </aceCrmEngine>
</configuration>";

        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets its own file name.
        /// </summary>
        private readonly string _path = Path.Combine(Path.GetTempPath(), "ace-crm-" + Guid.NewGuid().ToString("N") + ".config");

        public void Dispose()
        {
            // File.Delete does not throw when the file was never written.
            File.Delete(_path);
        }

        [Fact]
        public void LoadsSectionAndSavesConnectionBack()
        {
            File.WriteAllText(_path, string.Format(ConfigText, "ace.Crm.Engine.CRMOrganizationServiceFactory, ace.Crm.Engine"));
            var provider = new CrmInstallConfigurationProvider(_path);

            CrmEngineConfig config = provider.LoadConfiguration();
            Assert.Equal(typeof(CRMOrganizationServiceFactory), config.OrganizationServiceFactoryType);
            Assert.Equal("http://localhost/org", config.CrmConnection.CRMOrganizationService);
            Assert.Equal("svc", config.CrmConnection.ServiceUserName);

            // Replacing the connection and saving writes the new values back into the same file.
            // The test checks this both in the raw XML and through a fresh provider.
            config.CrmConnection = new CrmConnectionConfig { CRMOrganizationService = "http://localhost/neworg", ServiceUserName = "svc2" };
            provider.SaveConfiguration(config);

            var saved = XDocument.Load(_path).Root.Element("aceCrmEngine").Element("CrmConnection");
            Assert.Equal("http://localhost/neworg", (string)saved.Element("CRMOrganizationService"));
            CrmEngineConfig reloaded = new CrmInstallConfigurationProvider(_path).LoadConfiguration();
            Assert.Equal("svc2", reloaded.CrmConnection.ServiceUserName);
            // The full service URL is the saved base with the organization service path appended.
            Assert.Equal("http://localhost/neworg/XRMServices/2011/Organization.svc", reloaded.CrmConnection.GetFullCRMOrgServiceUrl());
        }

        /// <summary>The config text with a section before the engine's whose handler cannot be loaded.</summary>
        private static readonly string BrokenSectionText = string.Format(ConfigText, "ace.Crm.Engine.CRMOrganizationServiceFactory, ace.Crm.Engine")
            .Replace("<configSections>", "<configSections>\r\n    <section name=\"other\" type=\"No.Such.Handler, NoSuchAssembly\" />")
            .Replace("<aceCrmEngine>", "<other setting=\"kept\" />\r\n  <aceCrmEngine>");

        [Fact]
        public void Save_KeepsSectionsWhoseHandlerCannotLoad()
        {
            File.WriteAllText(_path, BrokenSectionText);
            var provider = new CrmInstallConfigurationProvider(_path);
            // Bounded: where dropping a section leaves the count as it was, the search never ends.
            Assert.True(Task.Run(() => provider.SaveConfiguration(provider.LoadConfiguration())).Wait(TimeSpan.FromSeconds(30)));
            Assert.Equal("kept", (string)XDocument.Load(_path).Root.Element("other").Attribute("setting"));

            // The same through the application's own config file, in a domain of its own.
            File.WriteAllText(_path, BrokenSectionText);
            // A new AppDomain whose ConfigurationFile is the test file lets
            // DefaultConfigurationProvider treat that file as the application's config.
            var domain = AppDomain.CreateDomain("config", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = _path });
            try
            {
                // DoCallBack runs a static method, so nothing from this test instance has to cross
                // into the other domain.
                domain.DoCallBack(SaveDefaultConfiguration);
            }
            finally
            {
                // Unloading in finally releases the domain even when the save throws, before the
                // file is read back.
                AppDomain.Unload(domain);
            }
            Assert.Equal("kept", (string)XDocument.Load(_path).Root.Element("other").Attribute("setting"));
        }

        private static void SaveDefaultConfiguration()
        {
            var provider = new DefaultConfigurationProvider();
            provider.SaveConfiguration(provider.LoadConfiguration());
        }

        [Fact]
        public void FactoryTypeThatIsNoOrganizationServiceFactory_IsSkipped()
        {
            // System.String loads as a type but is not an organization service factory.
            File.WriteAllText(_path, string.Format(ConfigText, "System.String"));

            CrmEngineConfig config = new CrmInstallConfigurationProvider(_path).LoadConfiguration();

            // The factory type is dropped, while the connection is still read.
            Assert.Null(config.OrganizationServiceFactoryType);
            Assert.Equal("http://localhost/org", config.CrmConnection.CRMOrganizationService);
        }

        [Fact]
        public void PluginRun_MakesThePipelinesFactoryTheEngineFactory()
        {
            var step = new PluginExecutionContext(Crm.Server) { MessageName = "Create", PrimaryEntityName = "account" };
            // An empty plug-in body is enough, because running the step is what changes the
            // engine's current configuration.
            new ServiceProvider(Crm.Server, step).Execute(new TestPlugin(context => { }));

            Assert.Equal(typeof(PluginOrganizationServiceFactory), ConfigManager.CurrentConfig.OrganizationServiceFactoryType);
            // After the run, the engine's factory creates records as the server's system user.
            var id = CRMOrganizationServiceFactory.Instance.CreateOrganizationService(null).Create(new Entity("account"));
            Assert.Equal(Crm.Server.SystemUserId, Crm.Server.Get("account", id).GetAttributeValue<EntityReference>("createdby").Id);
        }

        [Fact]
        public void LaterPluginRun_WorksThroughItsOwnPipelinesFactory()
        {
            // Runs once for each of two users. Each record must be created by the user of the run
            // that made it, so the second run must not reuse the first run's factory.
            foreach (var user in new[] { Crm.Server.AddUser("First Runner", "STANDIN\\first"), Crm.Server.AddUser("Second Runner", "STANDIN\\second") })
            {
                var step = new PluginExecutionContext(Crm.Server) { MessageName = "Create", PrimaryEntityName = "account", UserId = user };
                // Set inside the plug-in callback and read after the run.
                Guid id = Guid.Empty;
                new ServiceProvider(Crm.Server, step).Execute(new TestPlugin(context =>
                    id = CRMOrganizationServiceFactory.Instance.CreateOrganizationService(Guid.Empty).Create(new Entity("account"))));

                Assert.Equal(user, Crm.Server.Get("account", id).GetAttributeValue<EntityReference>("createdby").Id);
            }
        }
    }
}
