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

	/// <summary>
	/// Constants for indicating when the registration of this plug-in step on a given message occurs
	///		- PreValidation = executed prior to main system validation (Not supported for asynchronous execution)
	///		- PreOperation = executed prior to main system operation but after validation
	///		- PostOperation = executed after main system operation
	/// </summary>
	public enum PluginStepStage
	{
		/// <summary>the plugin is registered for prevalidation stage</summary>
		PreValidation = 10,

		/// <summary>the plugin is registered for preoperation stage</summary>
		PreOperation = 20,

		/// <summary>the plugin is registered for postoperation stage</summary>
		PostOperation = 40,
	}
}
