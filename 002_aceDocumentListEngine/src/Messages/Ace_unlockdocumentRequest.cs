/*
 * Typed request and response wrappers for the custom message ace_unlockdocument. The request
 * carries one EntityReference, document, in Parameters. The response reports a boolean success
 * from Results.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace ace.DocumentList.Engine.Messages
{
#region Request


	/// <summary>
	/// 'ace_unlockdocument'.<br />
	/// 'ace_unlockdocument' message
	/// </summary>
	[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/ace/")]
	[Microsoft.Xrm.Sdk.Client.RequestProxyAttribute("ace_unlockdocument")]
    [ExcludeFromCodeCoverage]
    public class ace_unlockdocumentRequest : OrganizationRequest
	{
		/// <summary>
		/// The getter returns null when no document key exists. The constructor seeds the key with
		/// null, so it is present right after construction.
		/// </summary>
		public  Microsoft.Xrm.Sdk.EntityReference document
		{
			get
			{
				if (Parameters.Contains("document"))
				{
					return (Microsoft.Xrm.Sdk.EntityReference)Parameters["document"];
				}
				else
				{
					return null;
				}
			}
			set
			{
				Parameters["document"] = value;
			} 
		}

		public ace_unlockdocumentRequest()
		{
			RequestName = "ace_unlockdocument";
			document = null;
		}
	} //ace_unlockdocumentRequest
	#endregion
	#region Response

	/// <summary>
	/// 'ace_unlockdocument'.<br />
	/// 'ace_unlockdocument' message
	/// </summary>
	[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/ace/")]
	[Microsoft.Xrm.Sdk.Client.ResponseProxyAttribute("ace_unlockdocument")]
    [ExcludeFromCodeCoverage]
    public class ace_unlockdocumentResponse : OrganizationResponse
	{
		public  bool success
		{
			get
			{
				if (Results.Contains("success"))
				{
					// The unboxing cast expects a bool under the success key. A null or a value of
					// another type stored there would throw.
					return (bool)Results["success"];
				}
				else
				{
					return false;
				}
			}
		} 
		
		
		public ace_unlockdocumentResponse()
		{
			// Defaulting success to false means a response whose result was never set reads as a
			// failed unlock.
			Results["success"] = false;
		} 
		
	} //ace_unlockdocumentResponse
	#endregion
}
