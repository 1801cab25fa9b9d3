/*
 * Typed request and response wrappers for the custom message ace_getconfiguration. The request
 * takes a single string input, attributenames, kept in the inherited Parameters collection. The
 * response exposes one settable Entity result, configuration, which it reads from and writes to
 * Results.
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
	/// 'ace_getconfiguration'.<br />
	/// Returns the configuration entity based on the parameters passed in
	/// </summary>
	[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/ace/")]
	[Microsoft.Xrm.Sdk.Client.RequestProxyAttribute("ace_getconfiguration")]
    public class ace_getconfigurationRequest : OrganizationRequest
	{
		/// <summary>
		/// The attribute names are passed as one string rather than an array. The getter returns
		/// null when the key was never set, since the constructor does not seed it.
		/// </summary>
		public  string attributenames
		{
			get
			{
				if (Parameters.Contains("attributenames"))
				{
					return (string)Parameters["attributenames"];
				}
				else
				{
					return null;
				}
			}
			set
			{
				Parameters["attributenames"] = value;
			} 
		}

		public ace_getconfigurationRequest()
		{
			RequestName = "ace_getconfiguration";
		}
	} //ace_getconfigurationRequest
	#endregion
	#region Response

	/// <summary>
	/// 'ace_getconfiguration'.<br />
	/// Returns the configuration entity based on the parameters passed in
	/// </summary>
	[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/ace/")]
	[Microsoft.Xrm.Sdk.Client.ResponseProxyAttribute("ace_getconfiguration")]
	public class ace_getconfigurationResponse : OrganizationResponse
	{
		public  Microsoft.Xrm.Sdk.Entity configuration
		{
			get
			{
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
		
		
		public ace_getconfigurationResponse()
		{
			// The configuration key is stored with a null value, so Results.Contains succeeds and
			// the getter returns that stored null until a value is assigned.
			Results["configuration"] = null;
		} 
		
	} //ace_getconfigurationResponse
	#endregion
}
