using System.Configuration;

namespace ace.Crm.Engine.Config
{
	/// <summary>
	/// Defines the configuration settings for an organization service factory
	/// </summary>
	public class OrganizationServiceFactoryConfigurationElement : ConfigurationElement
	{
		/// <summary>Gets the organization service factory type</summary>
		[ConfigurationProperty("TypeName", IsRequired = true)]
		public string TypeName
		{
			// IsRequired makes the configuration system reject the element when TypeName is
			// absent.
			get { return (string)this["TypeName"]; }
		}
	}
}
