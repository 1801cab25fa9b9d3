/*
 * Creates organization service proxies for on-premises Active Directory authentication with
 * Windows credentials. The constructor reads the endpoint metadata and an optional service account
 * from configuration once. Each call builds a new proxy, using either that account or the current
 * default network credentials, and sets CallerId whenever a user id is passed.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using System;
using System.Configuration;
using System.Diagnostics;
using System.Net;
using System.ServiceModel.Description;
using ace.Crm.Engine.Config;
using ace.Crm.Engine.Helper;
using ace.Crm.Engine.Resources;

namespace ace.Crm.Engine
{
    // DEFAULT for local CRM and non-ADFS
    class OrganizationServiceFactoryDefault : IOrganizationServiceFactory
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private IServiceManagement<IOrganizationService> _orgServiceManagement;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _userName;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _password;
        
        public OrganizationServiceFactoryDefault()
        {
            CrmConnectionConfig config = ConfigManager.CurrentConfig.CrmConnection;

            if (string.IsNullOrEmpty(config.CRMOrganizationService))
            {
                throw new ConfigurationErrorsException(Errors.NoOrganizationProxyUrlDefined);
            }

            _orgServiceManagement = ServiceHelper.CreateOrgServiceManagement(config.GetFullCRMOrgServiceUrl());
            
            _userName = config.ServiceUserName;
            _password = config.ServiceUserPassword;
        }

        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            var credentials = new ClientCredentials();
            // A non-empty configured user name selects explicit credentials, and its password is
            // passed along even if empty. Otherwise, the credentials of the current security
            // context are used.
            if (!string.IsNullOrEmpty(_userName))
            {
                credentials.Windows.ClientCredential = new NetworkCredential(_userName, _password);
            }
            else
            {
                credentials.Windows.ClientCredential = CredentialCache.DefaultNetworkCredentials;
            }

            var service = new OrganizationServiceProxy(_orgServiceManagement, credentials);
            // Unlike the ADFS factory, Guid.Empty gets no lookup and is assigned to CallerId as
            // given.
            if (userId.HasValue)
            {
                service.CallerId = userId.Value;
            }

            return service;
        }
    }
}
