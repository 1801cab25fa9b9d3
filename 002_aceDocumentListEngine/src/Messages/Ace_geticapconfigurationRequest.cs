/*
 * Typed request and response wrappers for the custom message ace_geticapconfiguration. The request
 * has no parameters. The response carries a single Entity named configuration in Results, which a
 * caller reads after executing the request.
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
	/// 'ace_geticapconfiguration'.<br />
	/// Gets the ICAP configuration for this solution.
	/// </summary>
	[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/ace/")]
	[Microsoft.Xrm.Sdk.Client.RequestProxyAttribute("ace_geticapconfiguration")]
    public class ace_geticapconfigurationRequest : OrganizationRequest
	{
		public ace_geticapconfigurationRequest()
		{
			// This name alone ties the parameterless request to its server-side message.
			RequestName = "ace_geticapconfiguration";
		}
	} //ace_geticapconfigurationRequest
	#endregion
	#region Response

	/// <summary>
	/// 'ace_geticapconfiguration'.<br />
	/// Gets the ICAP configuration for this solution.
	/// </summary>
	[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/ace/")]
	[Microsoft.Xrm.Sdk.Client.ResponseProxyAttribute("ace_geticapconfiguration")]
	public class ace_geticapconfigurationResponse : OrganizationResponse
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
			// The setter writes straight into Results under the configuration key, replacing
			// whatever the constructor stored.
			set
			{
				Results["configuration"] = value;
			} 
		}
		
		
		public ace_geticapconfigurationResponse()
		{
			// Seeding null means a response that was never filled reports a null configuration
			// rather than a missing key.
			Results["configuration"] = null;
		} 
		
	} //ace_geticapconfigurationResponse
	#endregion
}
