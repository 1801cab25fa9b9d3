/*
 * Typed request and response wrappers for the custom message ace_getstoreconfigurations. The
 * request takes no parameters, and its response carries a collection of Entity records named
 * configurations. The response property is read-only, so the collection can only be replaced
 * through the Results dictionary itself.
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
	/// 'ace_getstoreconfigurations'.<br />
	/// 
	/// </summary>
	[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/ace/")]
	[Microsoft.Xrm.Sdk.Client.RequestProxyAttribute("ace_getstoreconfigurations")]
    public class ace_getstoreconfigurationsRequest : OrganizationRequest
	{
		public ace_getstoreconfigurationsRequest()
		{
			RequestName = "ace_getstoreconfigurations";
		}
	} //ace_getstoreconfigurationsRequest
	#endregion
	#region Response

	/// <summary>
	/// 'ace_getstoreconfigurations'.<br />
	/// 
	/// </summary>
	[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/ace/")]
	[Microsoft.Xrm.Sdk.Client.ResponseProxyAttribute("ace_getstoreconfigurations")]
	public class ace_getstoreconfigurationsResponse : OrganizationResponse
	{
		public  Microsoft.Xrm.Sdk.EntityCollection configurations
		{
			get
			{
				if (Results.Contains("configurations"))
				{
					return (Microsoft.Xrm.Sdk.EntityCollection)Results["configurations"];
				}
				else
				{
					return null;
				}
			}
		} 
		
		
		public ace_getstoreconfigurationsResponse()
		{
			// Starting with an empty EntityCollection means configurations returns an empty list
			// rather than null when nothing has been filled in.
			Results["configurations"] = new Microsoft.Xrm.Sdk.EntityCollection();
		} 
		
	} //ace_getstoreconfigurationsResponse
	#endregion
}
