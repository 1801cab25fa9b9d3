/*
 * Typed response for the ace_setfolderstructurereadonly custom API, exposing its processedfolders
 * result as an EntityCollection read from the inherited Results collection.
 */
#pragma warning disable CS1591

namespace ace.DocumentList.Engine.Messages
{
	
	
	/// <summary>
	/// Response message for ace_setfolderstructurereadonly Custom API.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.microsoft.com/xrm/2011/ace/")]
	[Microsoft.Xrm.Sdk.Client.ResponseProxyAttribute("ace_setfolderstructurereadonly")]
	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage()]
	public class ace_setfolderstructurereadonlyResponse : Microsoft.Xrm.Sdk.OrganizationResponse
	{
		public ace_setfolderstructurereadonlyResponse() : 
				base()
		{
			// Seeds the result with an empty collection, so a newly constructed response returns
			// an empty collection rather than null.
			this.Results["processedfolders"] = new Microsoft.Xrm.Sdk.EntityCollection();
		}
		
		public Microsoft.Xrm.Sdk.EntityCollection processedfolders
		{
			get
			{
				if (this.Results.Contains("processedfolders"))
				{
					return ((Microsoft.Xrm.Sdk.EntityCollection)(this.Results["processedfolders"]));
				}
				else
				{
					return default(Microsoft.Xrm.Sdk.EntityCollection);
				}
			}
		}
	}
}
#pragma warning restore CS1591
