/*
 * Typed request and response wrappers for the custom message ace_getstoreconfigurationbyfolderid.
 * The request takes the folder identifier as a string, folderid, in Parameters. The response hands
 * back one Entity, configuration, from Results.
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
	/// 'ace_getstoreconfigurationbyfolderid'.<br />
	/// 
	/// </summary>
	[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/ace/")]
	[Microsoft.Xrm.Sdk.Client.RequestProxyAttribute("ace_getstoreconfigurationbyfolderid")]
    public class ace_getstoreconfigurationbyfolderidRequest : OrganizationRequest
	{
		/// <summary>
		/// The constructor does not seed this key, unlike the documentid variant, so it is absent
		/// from Parameters until a caller sets it.
		/// </summary>
		public  string folderid
		{
			get
			{
				if (Parameters.Contains("folderid"))
				{
					return (string)Parameters["folderid"];
				}
				else
				{
					return null;
				}
			}
			set
			{
				Parameters["folderid"] = value;
			} 
		}

		public ace_getstoreconfigurationbyfolderidRequest()
		{
			RequestName = "ace_getstoreconfigurationbyfolderid";
		}
	} //ace_getstoreconfigurationbyfolderidRequest
	#endregion
	#region Response

	/// <summary>
	/// 'ace_getstoreconfigurationbyfolderid'.<br />
	/// 
	/// </summary>
	[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/ace/")]
	[Microsoft.Xrm.Sdk.Client.ResponseProxyAttribute("ace_getstoreconfigurationbyfolderid")]
	public class ace_getstoreconfigurationbyfolderidResponse : OrganizationResponse
	{
		/// <summary>
		/// The getter and setter share the configuration key. With no seeding constructor, the
		/// getter returns null until the key is set.
		/// </summary>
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
	} //ace_getstoreconfigurationbyfolderidResponse
	#endregion
}
