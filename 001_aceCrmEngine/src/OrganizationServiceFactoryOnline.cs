/*
 * Builds authenticated Dynamics CRM organization service proxies from the configured connection.
 * The constructor checks the organization URL, discovery URL and service user name, then creates
 * both service management objects once. Each CreateOrganizationService call authenticates the
 * fixed service account through the discovery service and wraps the returned token in a new proxy.
 * It can then set CallerId so that requests run as another user. That user is either the given id
 * or, for Guid.Empty, a systemuser found by the current user's UPN. The UPN is read from claims
 * first and from the Windows account second.
 */
using ace.Crm.Engine.Config;
using ace.Crm.Engine.Helper;
using ace.Crm.Engine.Query;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Discovery;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Configuration;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;

namespace ace.Crm.Engine
{
    internal class OrganizationServiceFactoryOnline : IOrganizationServiceFactory
    {
        /// <summary>
        /// These attributes keep the management objects and credentials out of debugger variable
        /// windows.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private IServiceManagement<IOrganizationService> _orgServiceManagement;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private IServiceManagement<IDiscoveryService> _discServiceManagement;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private String _userName;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private String _password;

        /// <summary>
        /// Each missing required setting stops construction with a ConfigurationErrorsException, so
        /// an instance never holds unset URLs or an unset user name.
        /// </summary>
        public OrganizationServiceFactoryOnline()
        {
            CrmConnectionConfig connectionConfig = ConfigManager.CurrentConfig.CrmConnection;

            if (String.IsNullOrEmpty(connectionConfig.CRMOrganizationService))
            {
                throw new ConfigurationErrorsException(Resources.Errors.NoOrganizationProxyUrlDefined);
            }

            if (String.IsNullOrEmpty(connectionConfig.CRMDiscoveryService))
            {
                throw new ConfigurationErrorsException(Resources.Errors.NoDiscoveryProxyUrlDefined);
            }

            if (String.IsNullOrEmpty(connectionConfig.ServiceUserName))
            {
                throw new ConfigurationErrorsException(Resources.Errors.NoServiceUserNameDefined);
            }

            _orgServiceManagement = ServiceHelper.CreateOrgServiceManagement(connectionConfig.GetFullCRMOrgServiceUrl());
            _discServiceManagement = ServiceConfigurationFactory.CreateManagement<IDiscoveryService>(new
                              Uri(connectionConfig.GetFullCRMDiscoveryServiceUrl()));

            _userName = connectionConfig.ServiceUserName;
            _password = connectionConfig.ServiceUserPassword;
        }

        /// <summary>
        /// The value of userId picks the identity. Null gives a proxy acting as the service
        /// account. Guid.Empty resolves the current user by UPN and sets CallerId to that user. Any
        /// other id becomes CallerId directly. For example, passing Guid.Empty while the UPN claim
        /// holds a user's name makes the method query systemuser for that name before returning.
        /// </summary>
        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            String upn = null;

            // The UPN is looked up even when userId is null, but then it is only traced and
            // otherwise left unused.
            if (!TryGetClaimFromClaimsPrinzipal(out upn))
            {
                if (Thread.CurrentPrincipal is System.Security.Principal.WindowsPrincipal)
                {
                    //WindowsEinstellung: Indentität des anmeldenden Benutzers verwenden
                    upn = UserPrincipal.Current.UserPrincipalName;
                }
                else
                {
                    try
                    {
                        if (UserPrincipal.Current != null)
                        {
                            upn = UserPrincipal.Current.UserPrincipalName;
                        }
                    }
                    catch (Exception exc)
                    {
                        CrmTracer.TMW("Unable to get UserPrinzipalName: {0}", exc.Message);
                    }
                }
                    
            }

            CrmTracer.TMV("UPN: {0}", upn);

            OrganizationServiceProxy proxy = null;

            // The service account's own credentials are always the ones authenticated. The UPN is
            // attached only when a caller is requested.
            AuthenticationCredentials authCredentials = new AuthenticationCredentials();
            authCredentials.ClientCredentials = new ClientCredentials();
            authCredentials.ClientCredentials.UserName.UserName = _userName;
            authCredentials.ClientCredentials.UserName.Password = _password;

            if(userId.HasValue)
            {
                authCredentials.UserPrincipalName = upn;
            }

            AuthenticationCredentials authCredentialsResponse = _discServiceManagement.Authenticate(authCredentials);

            // Both a null response and a missing token are reported as UserNotFound.
            if (authCredentialsResponse == null)
            {
                throw new ApplicationException(Resources.Errors.UserNotFound);
            }

            var securityToken = authCredentialsResponse.SecurityTokenResponse;

            if (securityToken == null || securityToken.Token == null)
            {
                throw new ApplicationException(Resources.Errors.UserNotFound);
            }
            proxy = new OrganizationServiceProxy(_orgServiceManagement, securityToken);

            if (userId.HasValue)
            {
                if (Guid.Empty.Equals(userId.Value))
                {
                    //UPN abfragen
                    if (String.IsNullOrEmpty(upn))
                    {
                        throw new ApplicationException(Resources.Errors.NoUPNfound);
                    }

                    // Only users with a business unit whose domainname equals the UPN match, and
                    // only the id is read from the first match.
                    EntityQuery queryUsers = new EntityQuery(proxy, "systemuser");
                    queryUsers.Where("businessunitid", ConditionOperator.NotNull);
                    queryUsers.Where("domainname", ConditionOperator.Equal, upn);
                    queryUsers.Select("systemuserid");
                    Entity systemUser = queryUsers.FirstOrDefault();
                    if (systemUser == null)
                    {
                        throw new ApplicationException(Resources.Errors.UserNotFound);
                    }
                    proxy.CallerId = systemUser.Id;
                }
                else //CallerId festlegen soweit gewünscht
                {
                    proxy.CallerId = userId.Value;
                }
            }

            return proxy;
        }

        /// <summary>
        /// Returns false, with upn null, when there is no current claims principal, no UPN claim,
        /// or an empty claim value.
        /// </summary>
        private Boolean TryGetClaimFromClaimsPrinzipal(out String upn)
        {
            Boolean upnFound = false;
            upn = null;

            if (System.Security.Claims.ClaimsPrincipal.Current != null)
            {
                var upnClaim = System.Security.Claims.ClaimsPrincipal.Current.FindFirst(System.Security.Claims.ClaimTypes.Upn);

                if(upnClaim != null && !string.IsNullOrEmpty(upnClaim.Value))
                {
                    upn = upnClaim.Value;
                    upnFound = true;
                }
            }
            return upnFound;
        }
    }
}
