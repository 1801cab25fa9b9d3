/*
 * Reads and writes engine settings held in one .NET configuration file whose path is given to the
 * constructor. Load and save both open the file, then search its section tree depth-first for the
 * first CrmEngineConfigurationSection. Load copies the connection and a checked factory type into
 * a new CrmEngineConfig. Save writes only the connection back, adding a section when none exists.
 */
using System;
using System.Configuration;
using System.IO;
using System.Web;
using System.Web.Configuration;

using Microsoft.Xrm.Sdk;

namespace ace.Crm.Engine.Config
{
    public sealed class CrmInstallConfigurationProvider : IConfigurationProvider
    {
        #region Class Members
        private String _cfgFilePath;
        #endregion Class Members

        public CrmInstallConfigurationProvider(String cfgFilePath)
        {
            _cfgFilePath = cfgFilePath;
        }

        #region IConfigurationProvider Members
        public CrmEngineConfig LoadConfiguration()
        {
            Configuration webConfiguration = GetConfigurationFile();
            var crmSection = FindConfigSection(webConfiguration.RootSectionGroup);

            CrmEngineConfig config = new CrmEngineConfig();

            if (crmSection != null)
            {
                // connection
                if (crmSection.CrmConnection != null)
                {
                    config.CrmConnection = crmSection.CrmConnection.CrmConnection;
                }
                // ServiceFactory
                if (crmSection.OrganizationServiceFactory != null)
                {
                    var factoryTypeName = crmSection.OrganizationServiceFactory.TypeName;
                    if (!string.IsNullOrEmpty(factoryTypeName))
                    {
                        // With throwOnError set to false, GetType gives null for an unknown name.
                        // An unresolvable type, or one that is not an IOrganizationServiceFactory,
                        // leaves OrganizationServiceFactoryType at its default instead of failing
                        // the load.
                        var factoryType = Type.GetType(factoryTypeName, false);
                        if (factoryType != null && typeof(IOrganizationServiceFactory).IsAssignableFrom(factoryType))
                        {
                            config.OrganizationServiceFactoryType = factoryType;
                        }
                    }
                }
            }

            return config;
        }

        public void SaveConfiguration(CrmEngineConfig config)
        {
            if (config != null)
            {
                Configuration webConfiguration = GetConfigurationFile();
                var crmSection = FindConfigSection(webConfiguration.RootSectionGroup);
                // When no section exists anywhere in the file, a new one is added directly under
                // the root group with the name Service.
                if (crmSection == null)
                {
                    crmSection = new CrmEngineConfigurationSection();
                    webConfiguration.RootSectionGroup.Sections.Add("Service", crmSection);
                }

                // Only the connection is written; the factory type from config is not saved.
                crmSection.CrmConnection.CrmConnection = config.CrmConnection;
                // Minimal mode writes only values that differ from inherited ones, and
                // forceSaveAll writes the file even when nothing is marked modified.
                webConfiguration.Save(ConfigurationSaveMode.Minimal, true);
            }
        }
        #endregion IConfigurationProvider Members

        private Configuration GetConfigurationFile()
        {
            Configuration result = null;
            // The ends-with check ignores case, so a path ending in \Web.Config also opens as a
            // web configuration; a bare "web.config" with no backslash falls to the exe branch.
            if (_cfgFilePath.EndsWith("\\web.config", StringComparison.OrdinalIgnoreCase))
            {
                var configMap = new WebConfigurationFileMap();
                // The file's folder is mapped as the virtual root so that ~/web.config resolves to
                // the given file.
                configMap.VirtualDirectories.Add("/", new VirtualDirectoryMapping(Path.GetDirectoryName(_cfgFilePath), true));
                result = WebConfigurationManager.OpenMappedWebConfiguration(configMap, "~/web.config");
            }
            else
            {
                var configMap = new ExeConfigurationFileMap();
                configMap.ExeConfigFilename = _cfgFilePath;
                result = ConfigurationManager.OpenMappedExeConfiguration(configMap, ConfigurationUserLevel.None);
            }

            return result;
        }

        /// <summary>
        /// Sections directly in the group are checked before any subgroup, subgroups are searched
        /// in collection order, and the search stops at the first match.
        /// </summary>
        private CrmEngineConfigurationSection FindConfigSection(ConfigurationSectionGroup grp)
        {
            CrmEngineConfigurationSection configSection = null;

            configSection = FindConfigSection(grp.Sections);
            if (configSection == null)
            {
                foreach (ConfigurationSectionGroup group in grp.SectionGroups)
                {
                    configSection = FindConfigSection(group);
                    if (configSection != null)
                        break;
                }
            }

            return configSection;
        }


        private CrmEngineConfigurationSection FindConfigSection(ConfigurationSectionCollection sections)
        {
            CrmEngineConfigurationSection configSection = null;

            int i = 0;
            while (i < sections.Count)
            {
                // A section that throws when read is stepped over and kept, so a later save writes
                // it back unchanged.
                try
                {
                    object secObject = sections[i];
                    if (secObject is CrmEngineConfigurationSection)
                    {
                        configSection = (CrmEngineConfigurationSection)secObject;
                        break;
                    }
                    i++;
                }
                catch (Exception)
                {
                    i++;
                }
            }

            return configSection;
        }
    }
}
