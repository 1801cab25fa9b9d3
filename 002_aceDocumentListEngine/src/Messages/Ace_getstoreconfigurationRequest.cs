/*
 * Typed request and response wrappers for the custom message ace_getstoreconfiguration. It takes
 * one input, a nullable integer storetype, and returns one Entity named configuration. Both values
 * live in the inherited Parameters and Results collections under keys that match the property
 * names.
 */
using System;
using System.Runtime.Serialization;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace ace.DocumentList.Engine.Messages
{
#region Request


	/// <summary>
	/// 'ace_getstoreconfiguration'.<br />
	/// 
	/// </summary>
	[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/ace/")]
	[Microsoft.Xrm.Sdk.Client.RequestProxyAttribute("ace_getstoreconfiguration")]
    public class ace_getstoreconfigurationRequest : OrganizationRequest
	{
		// Name: storetype
		// Type: System.Int32
		// Direction: Input
		// Optional: False.
		public  System.Nullable<System.Int32> storetype
		{
			get
			{
				if (Parameters.Contains("storetype"))
				{
					// The cast to Nullable<int> accepts either a stored boxed int or null. An
					// absent key also gives null, so an unset value and a null value cannot be
					// told apart.
					return (System.Nullable<System.Int32>)Parameters["storetype"];
				}
				else
				{
					return null;
				}
			}
			set
			{
				Parameters["storetype"] = value;
			} 
		}

		public ace_getstoreconfigurationRequest()
		{
			RequestName = "ace_getstoreconfiguration";
			// Seeds storetype with null so the key exists in Parameters before a caller assigns
			// the store type.
			storetype = null;
		}
	} //ace_getstoreconfigurationRequest
	#endregion
	#region Response

	/// <summary>
	/// 'ace_getstoreconfiguration'.<br />
	/// 
	/// </summary>
	[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/ace/")]
	[Microsoft.Xrm.Sdk.Client.ResponseProxyAttribute("ace_getstoreconfiguration")]
	public class ace_getstoreconfigurationResponse : OrganizationResponse
	{
		public  Microsoft.Xrm.Sdk.Entity configuration
		{
			get
			{
				// No constructor seeds Results in this response, so the getter returns null until
				// the configuration key is written.
				if (Results.Contains("configuration"))
				{
					return (Microsoft.Xrm.Sdk.Entity)Results["configuration"];
				}
				else
				{
					return null;
				}
			}
			set
			{
				Results["configuration"] = value;
			} 
		}
	} //ace_getstoreconfigurationResponse
	#endregion
}
