/*
 * Typed request for the ace_setfolderstructurereadonly custom API. Each property reads and writes
 * the entry of the same name in the inherited Parameters collection, and the getter returns null
 * when that entry is absent. The constructor sets RequestName and stores explicit null entries for
 * lookuplogicalname and referencedentity, so those two parameters are always present, while
 * controlid and startingfolder are present only once they have been set.
 */
#pragma warning disable CS1591

namespace ace.DocumentList.Engine.Messages
{
	
	
	/// <summary>
	/// Request message for ace_setfolderstructurereadonly Custom API.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.microsoft.com/xrm/2011/ace/")]
	[Microsoft.Xrm.Sdk.Client.RequestProxyAttribute("ace_setfolderstructurereadonly")]
	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage()]
	public class ace_setfolderstructurereadonlyRequest : Microsoft.Xrm.Sdk.OrganizationRequest
	{
		public string lookuplogicalname
		{
			get
			{
				if (this.Parameters.Contains("lookuplogicalname"))
				{
					return ((string)(this.Parameters["lookuplogicalname"]));
				}
				else
				{
					return default(string);
				}
			}
			set
			{
				this.Parameters["lookuplogicalname"] = value;
			}
		}
		
		public string controlid
		{
			get
			{
				if (this.Parameters.Contains("controlid"))
				{
					return ((string)(this.Parameters["controlid"]));
				}
				else
				{
					return default(string);
				}
			}
			set
			{
				this.Parameters["controlid"] = value;
			}
		}
		
		public Microsoft.Xrm.Sdk.EntityReference referencedentity
		{
			get
			{
				if (this.Parameters.Contains("referencedentity"))
				{
					return ((Microsoft.Xrm.Sdk.EntityReference)(this.Parameters["referencedentity"]));
				}
				else
				{
					return default(Microsoft.Xrm.Sdk.EntityReference);
				}
			}
			set
			{
				this.Parameters["referencedentity"] = value;
			}
		}
		
		public Microsoft.Xrm.Sdk.EntityReference startingfolder
		{
			get
			{
				if (this.Parameters.Contains("startingfolder"))
				{
					return ((Microsoft.Xrm.Sdk.EntityReference)(this.Parameters["startingfolder"]));
				}
				else
				{
					return default(Microsoft.Xrm.Sdk.EntityReference);
				}
			}
			set
			{
				this.Parameters["startingfolder"] = value;
			}
		}
		
		public ace_setfolderstructurereadonlyRequest()
		{
			// Must equal the name given in RequestProxyAttribute, since the service resolves the
			// message by this name.
			this.RequestName = "ace_setfolderstructurereadonly";
			this.lookuplogicalname = null;
			this.referencedentity = null;
		}
	}
}
#pragma warning restore CS1591
