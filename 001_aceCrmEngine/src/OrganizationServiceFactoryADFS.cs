/*
 * Builds organization service proxies that authenticate with a security token obtained from the
 * CRM discovery endpoint. The constructor reads both endpoints and an optional service account
 * from configuration once. Each call resolves the caller's UPN and authenticates, using either the
 * configured account or default network credentials under hosting impersonation. It then wraps the
 * token in a new proxy. A Guid.Empty user id is resolved to a CRM user through the discovery
 * service and set as CallerId; any other id is set directly, and null leaves CallerId unset.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Discovery;
using System;
using System.Configuration;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.ServiceModel.Description;
using System.Threading;
using System.Web.Hosting;
using ace.Crm.Engine.Config;
using ace.Crm.Engine.Helper;
using ace.Crm.Engine.Resources;
using System.IdentityModel.Claims;

namespace ace.Crm.Engine
{
    /// <summary>
    /// A utility class to handle CRM connections with 
    /// ADFS Authentication. It impersonate(1) the user in HttpContext, 
    /// retreives his userPrincpalName and returns an OrganizationServiceProxy 
    /// with a securitytoken for the user.
    /// </summary>
    /// <remarks>1: At the moment, this is not implemented!</remarks>
    class OrganizationServiceFactoryADFS : IOrganizationServiceFactory
    {
        /// <summary>
        /// Organization endpoint metadata, created once and shared by every proxy this factory
        /// builds.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private IServiceManagement<IOrganizationService> _orgServiceManagement;
        /// <summary>
        /// Discovery endpoint metadata. It is used to obtain each security token and, for
        /// Guid.Empty callers, to map a UPN to a user id.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private IServiceManagement<IDiscoveryService> _discServiceManagement;

        /// <summary>
        /// When empty, authentication falls back to default network credentials instead of a
        /// configured account.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _userName;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _password;

        public OrganizationServiceFactoryADFS()
        {
            var config = ConfigManager.CurrentConfig.CrmConnection;

            // Check if config values is set
            if (string.IsNullOrEmpty(config.CRMOrganizationService))
            {
                // Both URLs are required because tokens come from the discovery service, not the
                // organization service.
                throw new ConfigurationErrorsException(Errors.NoOrganizationProxyUrlDefined);
            }
            else if (string.IsNullOrEmpty(config.CRMDiscoveryService))
            {
                throw new ConfigurationErrorsException(Errors.NoDiscoveryProxyUrlDefined);
            }

            _orgServiceManagement = ServiceHelper.CreateOrgServiceManagement(config.GetFullCRMOrgServiceUrl());

            _discServiceManagement = ServiceConfigurationFactory.CreateManagement<IDiscoveryService>(new Uri(config.GetFullCRMDiscoveryServiceUrl()));

            _userName = config.ServiceUserName;
            _password = config.ServiceUserPassword;
        }

        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            // Determine the userPrincipalName
            // This will be used to verify account within CRM
            string userPrincipalName = null;
            // The UPN feeds the service-account credentials and the Guid.Empty caller lookup. If
            // neither branch matches the current principal, it stays null.
            if (Thread.CurrentPrincipal is System.Security.Claims.ClaimsPrincipal)
            {
                userPrincipalName = UserPrincipal.Current.UserPrincipalName;
            }
            else if (Thread.CurrentPrincipal is ClaimsPrincipal)
            {
                userPrincipalName =
                    (from c in ((ClaimsPrincipal)Thread.CurrentPrincipal).Identities.First().Claims
                     where c.Type == System.IdentityModel.Claims.ClaimTypes.Upn
                     select c.Value).FirstOrDefault();
            }

            // Logs the resolved UPN, which may be null, before any authentication attempt.
            CrmTracer.TMV("UPN: {0}", userPrincipalName);

            OrganizationServiceProxy service = null;
            SecurityTokenResponse response = null;

            // With a configured account, its user name and password are sent along with the
            // caller's UPN to obtain the token.
            if (!string.IsNullOrEmpty(_userName))
            {
                // Authenticate credentials provided in config
                var authCredentials = new AuthenticationCredentials();
                authCredentials.ClientCredentials = new ClientCredentials();
                authCredentials.ClientCredentials.UserName.UserName = this._userName;
                authCredentials.ClientCredentials.UserName.Password = this._password;
                authCredentials.UserPrincipalName = userPrincipalName;

                // Retrive security token from Discovery Service
                response = _discServiceManagement.Authenticate(authCredentials).SecurityTokenResponse;
            }
            else
            {
                // Impersonate(1) the user and use his identity through ADFS
                // footnote (1): this is not implemented
                using (HostingEnvironment.Impersonate())
                {
                    // Authenticate using ADFS
                    var authCredentials = new AuthenticationCredentials();
                    // Inside the impersonation scope, the default network credentials are those of
                    // the application identity, so the token is issued for that account, not for
                    // the web user.
                    authCredentials.ClientCredentials = new ClientCredentials();
                    authCredentials.ClientCredentials.Windows.ClientCredential = CredentialCache.DefaultNetworkCredentials;

                    // Retrive security token from Discovery Service
                    response = _discServiceManagement.Authenticate(authCredentials).SecurityTokenResponse;
                }
            }

            // Either path must produce a token; without one, no proxy is built.
            if (response == null || response.Token == null) { throw new ApplicationException(Errors.UserNotFound); }
            service = new OrganizationServiceProxy(_orgServiceManagement, response);

            // Check if userId was given in the method, if not try to use the
            // UserPrincipalName to map CallerId to
            if (userId.HasValue)
            {
                // Guid.Empty means resolve the caller. This needs a UPN, plus the organization id,
                // which WhoAmI returns for the token's own identity.
                if (Guid.Empty.Equals(userId.Value))
                {
                    if (string.IsNullOrEmpty(userPrincipalName))
                    {
                        throw new ApplicationException(Errors.NoUPNfound);
                    }
                    else
                    {
                        var whoAmIResponse = (WhoAmIResponse)service.Execute(new WhoAmIRequest());
                        var request = new RetrieveUserIdByExternalIdRequest
                        {
                            ExternalId = "C:" + userPrincipalName,
                            OrganizationId = whoAmIResponse.OrganizationId,
                        };

                        // A separate discovery proxy reuses the same token for the lookup and is
                        // disposed afterwards. The organization proxy that is returned stays open
                        // and belongs to the caller.
                        using (var discoveryClient = new DiscoveryServiceProxy(_discServiceManagement, response))
                        {
                            var userIdResponse = (RetrieveUserIdByExternalIdResponse)discoveryClient.Execute(request);
                            // A null response or an empty id means the UPN is not known to that
                            // organization, so no proxy is returned.
                            if (userIdResponse == null || Guid.Empty.Equals(userIdResponse.UserId))
                            {
                                throw new ApplicationException(string.Format(Errors.UserNotFound, userPrincipalName));
                            }
                            else
                            {
                                // Requests then run on behalf of the resolved user while still
                                // authenticated with the token's identity.
                                service.CallerId = userIdResponse.UserId;
                            }
                        }
                    }
                }
                else
                {
                    // Any non-empty id is used as CallerId directly, with no lookup.
                    service.CallerId = userId.Value;
                }
            }

            // With a null userId, CallerId stays unset and requests run as the token's own
            // identity.
            return service;
        }
    }
}
