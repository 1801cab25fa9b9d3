/*
 * Typed request and response wrappers for the custom message ace_getdefaultstoreconfiguration. The
 * request takes no inputs and only sets its RequestName. The response exposes one Entity result,
 * configuration, through the inherited Results collection.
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
	/// 'ace_getdefaultstoreconfiguration'.<br />
	/// 
	/// </summary>
	[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/ace/")]
	[Microsoft.Xrm.Sdk.Client.RequestProxyAttribute("ace_getdefaultstoreconfiguration")]
    public class ace_getdefaultstoreconfigurationRequest : OrganizationRequest
	{
		public ace_getdefaultstoreconfigurationRequest()
		{
			// The request carries no parameters, so the request name is the only thing that
			// identifies this message to the server.
			RequestName = "ace_getdefaultstoreconfiguration";
		}
	} //ace_getdefaultstoreconfigurationRequest
	#endregion
	#region Response

	/// <summary>
	/// 'ace_getdefaultstoreconfiguration'.<br />
	/// 
	/// </summary>
	[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/ace/")]
	[Microsoft.Xrm.Sdk.Client.ResponseProxyAttribute("ace_getdefaultstoreconfiguration")]
	public class ace_getdefaultstoreconfigurationResponse : OrganizationResponse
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
		
		
		public ace_getdefaultstoreconfigurationResponse()
		{
			// Pre-seeding the key with null keeps Results.Contains true, so the getter and the
			// server-filled value share one key.
			Results["configuration"] = null;
		} 
		
	} //ace_getdefaultstoreconfigurationResponse
	#endregion
}
