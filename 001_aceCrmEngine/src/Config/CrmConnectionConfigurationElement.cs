namespace ace.Crm.Engine.Config
{
	/// <summary>
	/// Defines the CRM connection information (credentials and url)
	/// </summary>
	public class CrmConnectionConfigurationElement : XmlObjectConfigurationElement<CrmConnectionConfig>
	{
		/// <summary>Gets the CRM connection settings</summary>
		public CrmConnectionConfig CrmConnection
		{
			// Reads and writes a static value, so every instance of this element sees the same
			// connection.
			get { return ConfigObject; }
			internal set { ConfigObject = value; }
		}
	}
}
