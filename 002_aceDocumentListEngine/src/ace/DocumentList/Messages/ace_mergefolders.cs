/*
 * Typed wrappers for the ace_mergefolders message. It takes a source and a destination folder
 * reference as Parameters entries and reports a success flag in Results. The request constructor
 * sets both references to null, so both keys exist before the caller assigns them.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using System.Runtime.Serialization;
using System.Diagnostics.CodeAnalysis;

namespace ace.DocumentList.Messages
{
	/// <summary>
	/// ace_mergefolders Request
	/// </summary>
	[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/ace/")]
	[RequestProxyAttribute("ace_mergefolders")]
	[ExcludeFromCodeCoverage]
	public class ace_mergefoldersRequest : OrganizationRequest
	{
		
		public ace_mergefoldersRequest()
		{
            base.RequestName = "ace_mergefolders";
			this.sourcefolder = null;
			this.destinationfolder = null;
		}
		
		///   <summary>
		///   I_sourcefolder
		///   </summary>
		public EntityReference sourcefolder
		{
			get
			{
				if (base.Parameters.Contains("sourcefolder"))
				{
					return ((EntityReference)(base.Parameters["sourcefolder"]));
				}
				else
				{
					return null;
				}
			}
			set
			{
				base.Parameters["sourcefolder"] = value;
			}
		}
		
		///   <summary>
		///   I_destinationfolder
		///   </summary>
		public EntityReference destinationfolder
		{
			get
			{
				if (base.Parameters.Contains("destinationfolder"))
				{
					return ((EntityReference)(base.Parameters["destinationfolder"]));
				}
				else
				{
					return null;
				}
			}
			set
			{
				base.Parameters["destinationfolder"] = value;
			}
		}
	}

	/// <summary>
	/// ace_mergefolders Response
	/// </summary>
	[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/ace/")]
	[ResponseProxyAttribute("ace_mergefolders")]
    public class ace_mergefoldersResponse : OrganizationResponse
	{
		
		public ace_mergefoldersResponse()
		{
			// The false default means a fresh response reads as not successful until Results is
			// filled.
			base.Results["success"] = false;
		}
		
		///   <summary>
		///   O_success
		///   </summary>
		public System.Nullable<bool> success
		{
			get
			{
				if (base.Results.Contains("success"))
				{
					// A stored value that is not a bool makes this cast throw.
					return ((System.Nullable<bool>)(base.Results["success"]));
				}
				else
				{
					// A missing key also yields false rather than null, so the property is null
					// only when Results holds an explicit null.
					return new System.Nullable<bool>(false);
				}
			}
		}
	}
}
