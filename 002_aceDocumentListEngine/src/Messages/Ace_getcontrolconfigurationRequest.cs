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
	/// 'ace_getcontrolconfiguration'.<br />
	/// Returns the WebResource that defines the 
	/// customized UI for this entity
	/// In PRO this will also combine related form settings
	/// </summary>
	[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/ace/")]
	[Microsoft.Xrm.Sdk.Client.RequestProxyAttribute("ace_getcontrolconfiguration")]
    public class ace_getcontrolconfigurationRequest : OrganizationRequest
	{
		/// <summary>
		/// Only entitylogicalname gets a null default in the constructor; controlid stays missing
		/// until it is set.
		/// </summary>
		public  string entitylogicalname
		{
			get
			{
				if (Parameters.Contains("entitylogicalname"))
				{
					return (string)Parameters["entitylogicalname"];
				}
				else
				{
					return null;
				}
			}
			set
			{
				Parameters["entitylogicalname"] = value;
			} 
		}

		/// <summary>
		/// Shares its name with the deactivate-folders parameter, but it belongs only to this
		/// message.
		/// </summary>
		public  string controlid
		{
			get
			{
				if (Parameters.Contains("controlid"))
				{
					return (string)Parameters["controlid"];
				}
				else
				{
					return null;
				}
			}
			set
			{
				Parameters["controlid"] = value;
			} 
		}

		public ace_getcontrolconfigurationRequest()
		{
			RequestName = "ace_getcontrolconfiguration";
			// This stores an explicit null entry, so the key is present.
			entitylogicalname = null;
		}
	} //ace_getcontrolconfigurationRequest
	#endregion
	#region Response

	/// <summary>
	/// 'ace_getcontrolconfiguration'.<br />
	/// Returns the WebResource that defines the 
	/// customized UI for this entity
	/// In PRO this will also combine related form settings
	/// </summary>
	[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/ace/")]
	[Microsoft.Xrm.Sdk.Client.ResponseProxyAttribute("ace_getcontrolconfiguration")]
	public class ace_getcontrolconfigurationResponse : OrganizationResponse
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
		
		
		/// <summary>
		/// Starts with an explicit null configuration.
		/// </summary>
		public ace_getcontrolconfigurationResponse()
		{
			Results["configuration"] = null;
		} 
		
	} //ace_getcontrolconfigurationResponse
	#endregion
}
