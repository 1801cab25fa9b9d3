/*
 * Typed wrappers for the ace_getinitializingobjects message. The request carries a record
 * reference and a control id as entries in the Parameters dictionary under those exact key names.
 * The response exposes a folder collection and a configuration entity read from Results. Callers
 * set the request properties and pass the request to an organization service Execute call.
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
	/// ace_getinitializingobjects Request
	/// </summary>
	[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/ace/")]
	[RequestProxyAttribute("ace_getinitializingobjects")]
	[ExcludeFromCodeCoverage]
	public class ace_getinitializingobjectsRequest : OrganizationRequest
	{
		
		public ace_getinitializingobjectsRequest()
		{
            // Execution is routed by this string, not by the class, so it must stay equal to the
            // name in RequestProxyAttribute.
            base.RequestName = "ace_getinitializingobjects";
			// These assignments go through the setters, so both keys exist from construction with
			// null values even if the caller never sets them.
			this.controlid = null;
			this.referencedentity = null;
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
					// A stored value of any other type makes this cast throw InvalidCastException
					// rather than return null.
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
	/// ace_getinitializingobjects Response
	/// </summary>
	[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/ace/")]
	[ResponseProxyAttribute("ace_getinitializingobjects")]
    public class ace_getinitializingobjectsResponse : OrganizationResponse
	{
		
		public ace_getinitializingobjectsResponse()
		{
			// Starts as an empty collection, so a new instance reports zero folders instead of
			// null; with no setter, folders only ever shows what Results holds.
			base.Results["folders"] = new EntityCollection();
			this.controlconfig = null;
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
		
		///   <summary>
		///   O_controlconfig
		///   </summary>
		public Entity controlconfig
		{
			get
			{
				if (base.Results.Contains("controlconfig"))
				{
					return ((Entity)(base.Results["controlconfig"]));
				}
				else
				{
					return null;
				}
			}
			set
			{
				base.Results["controlconfig"] = value;
			}
		}
	}
}
