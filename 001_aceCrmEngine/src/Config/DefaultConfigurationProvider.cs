/*
 * Loads and saves the crm engine configuration through the .NET configuration system. Both
 * operations open the app's configuration file: web.config when the app domain's configuration
 * file ends with \web.config, otherwise the exe configuration. They then walk its section groups
 * depth-first for the first CrmEngineConfigurationSection. Loading copies the connection settings,
 * plus the factory type when its TypeName resolves to an IOrganizationServiceFactory, into a new
 * CrmEngineConfig. Saving writes the connection back, adding a section named "Service" when none
 * exists.
 */
using System;
using System.Configuration;
using System.Xml.Serialization;
using Microsoft.Xrm.Sdk;

namespace ace.Crm.Engine.Config
{
	/// <summary>
	/// Default configuration provider using the .Net framework methods for loading the configuration sections.
	/// </summary>
	/// <exclude />
	internal sealed class DefaultConfigurationProvider : IConfigurationProvider
	{
		/// <summary>Default constructor</summary>
		public DefaultConfigurationProvider()
		{
		}

		/// <summary>
		/// Tries to load the configuration for the crm engine:
		/// - crm connection configuration
		/// - organization service factory type
		/// </summary>
		public CrmEngineConfig LoadConfiguration()
		{
			var currentConfiguration = GetConfigurationFile();
			var configSection = FindConfigSection(currentConfiguration.RootSectionGroup);
			// Loading fails with a configuration error when no engine section exists anywhere in
			// the file, or when it has no CrmConnection element.
			if (configSection == null) throw new ConfigurationErrorsException(ace.Crm.Engine.Resources.Errors.NoCrmConfigurationSectionFound);
			if (configSection.CrmConnection == null) throw new ConfigurationErrorsException(ace.Crm.Engine.Resources.Errors.NoCrmConfigurationElementFound);

			var engineConfig = new CrmEngineConfig();
			engineConfig.CrmConnection = configSection.CrmConnection.CrmConnection;

			var orgSvcFactoryElement = configSection.OrganizationServiceFactory;
			if (orgSvcFactoryElement != null)
			{
				string orgSvcFactoryTypeName = orgSvcFactoryElement.TypeName;
				if (!String.IsNullOrEmpty(orgSvcFactoryTypeName))
				{
					// Passing false makes an unknown type name return null instead of throwing;
					// with the check below, a missing or non-factory type leaves
					// OrganizationServiceFactoryType null rather than reaching the setter's
					// ArgumentException.
					Type orgSvcFactoryType = Type.GetType(orgSvcFactoryTypeName, false);
					if (orgSvcFactoryType != null && typeof(IOrganizationServiceFactory).IsAssignableFrom(orgSvcFactoryType))
					{
						engineConfig.OrganizationServiceFactoryType = orgSvcFactoryType;
					}
				}
			}

			return engineConfig;
		}

		/// <summary>Saves the crm engine's configuration</summary>
		public void SaveConfiguration(CrmEngineConfig config)
		{
			if (config != null)
			{
				var currentConfig = GetConfigurationFile();
				var configSection = FindConfigSection(currentConfig.RootSectionGroup);
				if (configSection == null)
				{
					configSection = new CrmEngineConfigurationSection();
					currentConfig.RootSectionGroup.Sections.Add("Service", configSection);
				}

				// The element's setter stores into a static field shared by every
				// CrmConnectionConfigurationElement, so this value is what any instance returns
				// until the next deserialization.
				configSection.CrmConnection.CrmConnection = config.CrmConnection;

				// Minimal is requested, but the section's SerializeSection override writes it in
				// Full mode regardless.
				currentConfig.Save(ConfigurationSaveMode.Minimal, true);
			}
		}

		private Configuration GetConfigurationFile()
		{
			Configuration currentConfig = null;
			if (AppDomain.CurrentDomain.SetupInformation.ConfigurationFile.EndsWith("\\web.config", StringComparison.OrdinalIgnoreCase))
			{
				currentConfig = System.Web.Configuration.WebConfigurationManager.OpenWebConfiguration("~/web.config");
			}
			else
			{
				currentConfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
			}

			return currentConfig;
		}

		private CrmEngineConfigurationSection FindConfigSection(ConfigurationSectionGroup grp)
		{
			CrmEngineConfigurationSection configSection = null;
			// Sections directly in this group are checked before any subgroup, and the first match
			// in this depth-first walk wins.
			configSection = FindConfigSection(grp.Sections);
			if (configSection == null)
			{
				foreach (ConfigurationSectionGroup subGrp in grp.SectionGroups)
				{
					configSection = FindConfigSection(subGrp);
					if (configSection != null) break;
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
				try
				{
					var section = sections[i];
					if (section is CrmEngineConfigurationSection)
					{
						configSection = (CrmEngineConfigurationSection)section;
						// Setting i to the count ends the loop, keeping the first matching
						// section.
						i = sections.Count;
					}
					else
					{
						i++;
					}
				}
				catch (Exception)
				{
					// An invalid section is stepped over and kept in the configuration document, so
					// a later save writes it back unchanged.
					i++;
				}
			}

			return configSection;
		}
	}
}
