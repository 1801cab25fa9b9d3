using Microsoft.Xrm.Sdk;

namespace ace.Crm.Engine.Config
{
	/// <summary>
	/// Configuration provider for the plugin execution
	/// </summary>
	internal sealed class PluginConfigurationProvider : IConfigurationProvider
	{
		private static PluginConfigurationProvider _instance;
		private static object _syncObject;
		private IOrganizationServiceFactory _serviceFactory;

		/// <summary>initializes static members of the <see cref="PluginConfigurationProvider"/> class</summary>
		static PluginConfigurationProvider()
		{
			_syncObject = new object();
		}

		private PluginConfigurationProvider(IOrganizationServiceFactory serviceFactory)
		{
			_serviceFactory = serviceFactory;
			// The static factory field is set by the first caller here and replaced by every later
			// caller in GetOrCreate.
			PluginOrganizationServiceFactory._serviceFactory = _serviceFactory;

			Configuration = new CrmEngineConfig { OrganizationServiceFactoryType = typeof(PluginOrganizationServiceFactory) };
		}

		/// <summary>Gets or creates the current configuration provider for plugin execution.</summary>
		public static IConfigurationProvider GetOrCreate(IOrganizationServiceFactory serviceFactory)
		{
			// The lock makes creation happen once across threads; later calls get the first
			// instance, with their own serviceFactory in place of the one of the execution before.
			lock (_syncObject)
			{
				if (_instance == null)
				{
					_instance = new PluginConfigurationProvider(serviceFactory);
				}
				else
				{
					_instance._serviceFactory = serviceFactory;
					PluginOrganizationServiceFactory._serviceFactory = serviceFactory;
				}
			}

			return _instance;
		}

		/// <summary>
		/// Returns a cached configuration for the execution within the plugin to avoid requests of the
		/// environment variables and instantiation of XmlSerializers
		/// </summary>
		public CrmEngineConfig LoadConfiguration()
		{
			// Always the same instance, so changes made by a caller are seen by every later
			// caller.
			return Configuration;
		}

		/// <summary>NOT IMPLEMENTED (since no file writes possible)</summary>
		public void SaveConfiguration(CrmEngineConfig config)
		{
			// not implemented (not possible to write files in the plugins)
		}

		/// <summary>
		/// Gets or sets the saved configurations for plugin execution
		/// </summary>
		public CrmEngineConfig Configuration { get;set;}
	}
}
