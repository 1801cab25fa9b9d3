/*
 * Builds service management for the organization service at a URL and adds ProxyTypesBehavior, so
 * records come back as early-bound classes. A null or malformed URL throws.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using System;

namespace ace.Crm.Engine.Helper
{
    internal static class ServiceHelper
    {
        public static IServiceManagement<IOrganizationService> CreateOrgServiceManagement(string orgServiceUrl)
        {
            var mgmt = ServiceConfigurationFactory.CreateManagement<IOrganizationService>(new Uri(orgServiceUrl));

            mgmt.CurrentServiceEndpoint.Behaviors.Add(new ProxyTypesBehavior());
            return mgmt;
        }
    }
}
