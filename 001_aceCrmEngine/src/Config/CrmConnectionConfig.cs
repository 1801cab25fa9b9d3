using System;
using System.Xml.Serialization;

namespace ace.Crm.Engine.Config
{
	/// <summary>
	/// Configuration settings for connecting to the CRM application.
	/// </summary>
	[Serializable]
	[XmlRoot("CrmConnection")]
	public sealed class CrmConnectionConfig
	{
		/// <summary>
		/// CRM WebService url (when set Discovery-URL is null)
		/// </summary>
		public string CRMOrganizationService { get; set; }

		/// <summary>
		/// CRM Discovery WebService url (when set Servie-URL is null)
		/// </summary>
		public string CRMDiscoveryService { get; set; }

		/// <summary>CRM Service user name for ADFS usage</summary>
		public string ServiceUserName { get; set; }
		/// <summary>CRM Service user password for ADFS usage</summary>
		public string ServiceUserPassword { get; set; }

		/// <summary>
		/// Gets the full url to the CRM organization webservice:
		/// - ensures that the string ends with "/XRMServices/2011/Organization.svc"
		/// </summary>
		/// <returns>the full url to the CRM service (based on <see cref="CRMOrganizationService"/>)</returns>
		public string GetFullCRMOrgServiceUrl()
		{
			return EnsureService(CRMOrganizationService, "/XRMServices/2011/Organization.svc");
		}

		/// <summary>
		/// Gets the full url to the CRM discovery webservice:
		/// - ensures that the string ends with "/XRMServices/2011/Discovery.svc"
		/// </summary>
		/// <returns>the full url to the CRM service (based on <see cref="CRMDiscoveryService"/>)</returns>
		public string GetFullCRMDiscoveryServiceUrl()
		{
			return EnsureService(CRMDiscoveryService, "/XRMServices/2011/Discovery.svc");
		}

		private string EnsureService(string baseUrl, string servicePath)
		{
			string retURL = null;
			// Null or empty input returns null.
			if (!String.IsNullOrEmpty(baseUrl))
			{
				// Already complete, such as ".../XRMServices/2011/Organization.svc", is returned
				// unchanged.
				if (baseUrl.EndsWith(servicePath, StringComparison.OrdinalIgnoreCase))
				{
					retURL = baseUrl;
				}
				else
				{
					retURL = baseUrl.TrimEnd('/') + "/" + servicePath.TrimStart('/');
				}
			}

			return retURL;
		}
	}
}
