namespace ace.Crm.Engine
{
	/// <summary>
	/// Defines the plugin assembly's isolation mode:
	/// None - runs on the platform
	/// Sandbox - in an isolated sandbox. Use this setting for all installed plug-ins.
	/// </summary>
	public enum PluginAssemblyIsolationMode
	{
		/// <summary>the plugin is running on platform</summary>
		None = 1,

		/// <summary>the tag is in sandbox - reserved for future use</summary>
		Sandbox = 2
	}
}
