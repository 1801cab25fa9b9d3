using System.Configuration;
using System.Xml.Serialization;

namespace ace.Crm.Engine.Config
{
	/// <summary>
	/// Configuration settings for aceCrmEngine... include in your config file with
	/// &lt;aceCrmEngine&gt;
	///		&lt;OrganizationServiceFactory /&gt;
	///		&lt;CrmConnection /&gt;
	/// &lt;/aceCrmEngine&gt;
	/// </summary>
	public sealed class CrmEngineConfigurationSection : ConfigurationSection
	{
		/// <summary>The organization factory service defined in the element OrganizationServiceFactory with "TypeName"</summary>
		[ConfigurationProperty("OrganizationServiceFactory")]
		public OrganizationServiceFactoryConfigurationElement OrganizationServiceFactory
		{
			// Returns null when the stored element is not of this type.
			get { return this["OrganizationServiceFactory"] as OrganizationServiceFactoryConfigurationElement; }
		}

		/// <summary>The CRM connection configuration element</summary>
		[ConfigurationProperty("CrmConnection")]
		public CrmConnectionConfigurationElement CrmConnection
		{
			get { return this["CrmConnection"] as CrmConnectionConfigurationElement; }
		}

		/// <summary>Tells configuration system that the values have been modified</summary>
		protected override bool IsModified()
		{
			// Always true, so a save rewrites this section even when nothing changed.
			return true;
		}

		/// <summary>
		/// Writes the whole section in every save mode: Mono's Minimal and Modified modes leave out
		/// elements that serialize themselves (CrmConnection), which would drop the section on save.
		/// </summary>
		protected override string SerializeSection(ConfigurationElement parentElement, string name, ConfigurationSaveMode saveMode)
		{
			return base.SerializeSection(parentElement, name, ConfigurationSaveMode.Full);
		}
	}
}
