/*
 * Typed wrappers for the ace_getrootfolders message. The request carries a lookup logical name, a
 * record reference and a control id as Parameters entries, and the response returns a folder
 * collection from Results. Each property maps to exactly one dictionary key, so changing a key
 * string changes what is sent or read, not just a C# name.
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
	/// ace_getrootfolders Request
	/// </summary>
	[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/ace/")]
	[RequestProxyAttribute("ace_getrootfolders")]
	[ExcludeFromCodeCoverage]
	public class ace_getrootfoldersRequest : OrganizationRequest
	{
		
		public ace_getrootfoldersRequest()
		{
            // Execution is routed by this string, which matches the name in RequestProxyAttribute.
            base.RequestName = "ace_getrootfolders";
			// The null assignments create all three keys with null values, so Contains is true
			// from construction. Each getter's null branch is then reached only if a key is later
			// removed.
			this.lookuplogicalname = null;
			this.referencedentity = null;
			this.controlid = null;
		}
		
		///   <summary>
		///   I_lookuplogicalname
		///   </summary>
		public string lookuplogicalname
		{
			get
			{
				if (base.Parameters.Contains("lookuplogicalname"))
				{
					// If the stored value is not a string, this cast throws InvalidCastException.
					return ((string)(base.Parameters["lookuplogicalname"]));
				}
				else
				{
					return null;
				}
			}
			set
			{
				base.Parameters["lookuplogicalname"] = value;
			}
		}
		
		///   <summary>
		///   I_referencedentity
		///   </summary>
		public EntityReference referencedentity
		{
			get
			{
				if (base.Parameters.Contains("referencedentity"))
				{
					return ((EntityReference)(base.Parameters["referencedentity"]));
				}
				else
				{
					return null;
				}
			}
			set
			{
				base.Parameters["referencedentity"] = value;
			}
		}
		
		///   <summary>
		///   I_controlid
		///   </summary>
		public string controlid
		{
			get
			{
				if (base.Parameters.Contains("controlid"))
				{
					return ((string)(base.Parameters["controlid"]));
				}
				else
				{
					return null;
				}
			}
			set
			{
				base.Parameters["controlid"] = value;
			}
		}
	}

	/// <summary>
	/// ace_getrootfolders Response
	/// </summary>
	[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/ace/")]
	[ResponseProxyAttribute("ace_getrootfolders")]
    public class ace_getrootfoldersResponse : OrganizationResponse
	{
		
		public ace_getrootfoldersResponse()
		{
			// A new instance reports an empty collection rather than null; the getter has no
			// counterpart setter.
			base.Results["folders"] = new EntityCollection();
		}
		
		///   <summary>
		///   O_folders
		///   </summary>
		public EntityCollection folders
		{
			get
			{
				if (base.Results.Contains("folders"))
				{
					return ((EntityCollection)(base.Results["folders"]));
				}
				else
				{
					return null;
				}
			}
		}
	}
}
