/*
 * Typed request and response wrappers for the custom message
 * ace_getstoreconfigurationbydocumentid. The request passes the document identifier as a string,
 * documentid, rather than as a Guid or EntityReference. The response returns one Entity named
 * configuration through Results.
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
	/// 'ace_getstoreconfigurationbydocumentid'.<br />
	/// 
	/// </summary>
	[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/ace/")]
	[Microsoft.Xrm.Sdk.Client.RequestProxyAttribute("ace_getstoreconfigurationbydocumentid")]
    public class ace_getstoreconfigurationbydocumentidRequest : OrganizationRequest
	{
		/// <summary>
		/// The identifier is stored as a string, so a caller holding a Guid must format it before
		/// assigning it.
		/// </summary>
		public  string documentid
		{
			get
			{
				if (Parameters.Contains("documentid"))
				{
					return (string)Parameters["documentid"];
				}
				else
				{
					return null;
				}
			}
			set
			{
				Parameters["documentid"] = value;
			} 
		}

		public ace_getstoreconfigurationbydocumentidRequest()
		{
			RequestName = "ace_getstoreconfigurationbydocumentid";
			// Writes to Parameters directly rather than through the property setter. The effect is
			// the same: a documentid key holding null.
			Parameters["documentid"] = null;
		}
	} //ace_getstoreconfigurationbydocumentidRequest
	#endregion
	#region Response

	/// <summary>
	/// 'ace_getstoreconfigurationbydocumentid'.<br />
	/// 
	/// </summary>
	[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/ace/")]
	[Microsoft.Xrm.Sdk.Client.ResponseProxyAttribute("ace_getstoreconfigurationbydocumentid")]
	public class ace_getstoreconfigurationbydocumentidResponse : OrganizationResponse
	{
		public  Microsoft.Xrm.Sdk.Entity configuration
		{
			get
			{
				// No constructor seeds this key, so configuration is null until the result is
				// written.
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
	} //ace_getstoreconfigurationbydocumentidResponse
	#endregion
}
