/*
 * Typed request and response wrappers for the custom organization message
 * ace_createfolderstructure, built on the Xrm SDK's OrganizationRequest and OrganizationResponse.
 * The request keeps its one input, referencedentity, in the inherited Parameters collection. The
 * response reads createdfolders from the inherited Results collection. Each property name is also
 * its dictionary key, so renaming a key breaks the link to the message the server expects.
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
	/// 'ace_createfolderstructure'.<br />
	/// Recursively go through the CreateFolderSettings and create the related folders
	/// </summary>
	[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/ace/")]
	[Microsoft.Xrm.Sdk.Client.RequestProxyAttribute("ace_createfolderstructure")]
    [ExcludeFromCodeCoverage]
    public class ace_createfolderstructureRequest : OrganizationRequest
	{
		/// <summary>
		/// The getter returns null when the key is absent instead of throwing, so an unset
		/// parameter and an explicit null read the same.
		/// </summary>
		public  Microsoft.Xrm.Sdk.EntityReference referencedentity
		{
			get
			{
				if (Parameters.Contains("referencedentity"))
				{
					return (Microsoft.Xrm.Sdk.EntityReference)Parameters["referencedentity"];
				}
				else
				{
					return null;
				}
			}
			set
			{
				Parameters["referencedentity"] = value;
			} 
		}

		public ace_createfolderstructureRequest()
		{
			// RequestName must match the message name the server knows. The next line seeds
			// referencedentity with null so the key exists in Parameters from the start.
			RequestName = "ace_createfolderstructure";
			referencedentity = null;
		}
	} //ace_createfolderstructureRequest
	#endregion
	#region Response

	/// <summary>
	/// 'ace_createfolderstructure'.<br />
	/// Recursively go through the CreateFolderSettings and create the related folders
	/// </summary>
	[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/ace/")]
	[Microsoft.Xrm.Sdk.Client.ResponseProxyAttribute("ace_createfolderstructure")]
    [ExcludeFromCodeCoverage]
    public class ace_createfolderstructureResponse : OrganizationResponse
	{
		public  Microsoft.Xrm.Sdk.EntityCollection createdfolders
		{
			get
			{
				if (Results.Contains("createdfolders"))
				{
					return (Microsoft.Xrm.Sdk.EntityCollection)Results["createdfolders"];
				}
				else
				{
					return null;
				}
			}
		} 
		
		
		public ace_createfolderstructureResponse()
		{
			// Seeding an empty EntityCollection means createdfolders returns an empty collection,
			// not null, until the server's results replace it.
			Results["createdfolders"] = new Microsoft.Xrm.Sdk.EntityCollection();
		} 
		
	} //ace_createfolderstructureResponse
	#endregion
}
