namespace ace.Crm.Engine.Config
{
	/// <summary>
	/// Defines a provider for loading and saving the crm engine's configuration
	/// </summary>
	public interface IConfigurationProvider
	{
		/// <summary>Loads the crm engine's configuration</summary>
		CrmEngineConfig LoadConfiguration();

		/// <summary>Saves the crm engine's configuration</summary>
		void SaveConfiguration(CrmEngineConfig config);
	}
}
