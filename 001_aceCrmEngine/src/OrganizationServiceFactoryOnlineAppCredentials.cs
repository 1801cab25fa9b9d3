/*
 * Builds organization service clients that authenticate as an application with a client id and
 * secret read from the current connection configuration. The constructor validates that
 * configuration and keeps only the scheme and host of the service address.
 * CreateOrganizationService resolves the caller's principal name, reuses or acquires a bearer
 * token cached in instance fields, and returns a new web proxy client carrying that token. A
 * userId of Guid.Empty makes it impersonate the system user found by that principal name, while
 * any other value is used as the caller id as it is.
 */
using ace.Crm.Engine.Resources;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.WebServiceClient;
using System;
using System.Configuration;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.ServiceModel.Description;
using System.Threading;

namespace ace.Crm.Engine
{

    using ace.Crm.Engine.Config;

    /// <summary>
    /// 
    /// Microsoft.Xrm.Sdk.Client.OrganizationServiceFactory can not be used with application user on OLCRM365
    /// 
    /// </summary>
    public class OrganizationServiceFactoryOnlineAppCredentials : IOrganizationServiceFactory
    {
        /// <summary>
        /// Expiry and token together form the cache checked on each CreateOrganizationService call.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private DateTimeOffset _tokenExpires;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _token;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _organizationUrl;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _clientId;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _secret;


        public OrganizationServiceFactoryOnlineAppCredentials()
        {

            CrmTracer.TMI("Init: OrganizationServiceFactoryOnlineAppCredentials");

            // Each required setting must be non-empty, otherwise construction fails with
            // ConfigurationErrorsException.
            CrmConnectionConfig connectionConfig = ConfigManager.CurrentConfig.CrmConnection;
            if (string.IsNullOrEmpty(connectionConfig.CRMOrganizationService))
            {
                throw new ConfigurationErrorsException(Errors.NoOrganizationProxyUrlDefined);
            }
            if (string.IsNullOrEmpty(connectionConfig.ServiceUserName))
            {
                throw new ConfigurationErrorsException(Errors.NoServiceUserNameDefined);
            }
            if (string.IsNullOrEmpty(connectionConfig.ServiceUserPassword))
            {
                throw new ConfigurationErrorsException(Errors.NoServiceUserNameDefined);
            }


            var crmOrgUrl = new Uri(connectionConfig.CRMOrganizationService);
            // Path, query and any explicit port are dropped, so the same base serves as token
            // resource and as root for the endpoints built later.
            _organizationUrl = string.Format("{0}://{1}", crmOrgUrl.Scheme, crmOrgUrl.Host);
            // The service user name and password settings serve as the application's client id and
            // secret.
            _clientId = connectionConfig.ServiceUserName;
            _secret = connectionConfig.ServiceUserPassword;
        }

        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            var upn = string.Empty;
            OrganizationWebProxyClient client;


            // The principal name comes first from a UPN claim; the directory's current user
            // principal is asked only when no such claim exists.
            if (!TryGetClaimFromClaimsPrinzipal(out upn))
            {
                // In either branch a failed directory lookup is only traced as a warning, leaving
                // upn null.
                if (Thread.CurrentPrincipal is WindowsPrincipal && Thread.CurrentPrincipal.Identity.IsAuthenticated)
                {
                    try
                    {
                        if (UserPrincipal.Current != null)
                        {
                            upn = UserPrincipal.Current.UserPrincipalName;
                        }
                    }
                    catch (Exception ex)
                    {
                        CrmTracer.TMW("Unable to get UserPrinzipalName: {0}", ex.Message);
                    }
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
                    catch (Exception ex)
                    {
                        CrmTracer.TMW("Unable to get UserPrinzipalName: {0}", ex.Message);
                    }
                }
            }



            // A token is requested only when none is cached or the cached expiry has passed;
            // otherwise the cached token is reused.
            if (string.IsNullOrEmpty(_token) || _tokenExpires < DateTimeOffset.UtcNow)
            {
                CrmTracer.TMV("UPN: {0}", upn);

                try
                {
                    var uri = new Uri(_organizationUrl + "/api/data");
                    // The authority is read from the Web API endpoint's authentication challenge,
                    // and removing the authorize segment leaves the base the authentication
                    // context expects.
                    var parameter = AuthenticationParameters.CreateFromUrlAsync(uri);
                    var authority = parameter.Result.Authority.Replace("oauth2/authorize", "");

                    var credentials = new ClientCredential(_clientId, _secret);
                    AuthenticationContext authentication = new AuthenticationContext(authority);
                    var authResult = authentication.AcquireTokenAsync(_organizationUrl, credentials);
                    // Result blocks until the token arrives; a failure is traced and rethrown,
                    // leaving the cache as it was.
                    var result = authResult.Result;

                    _tokenExpires = result.ExpiresOn;
                    _token = result.AccessToken;
                    CrmTracer.TMV("token acquired, expires: {0}", _tokenExpires);
                }
                catch (Exception ex)
                {
                    CrmTracer.TMX(ex);
                    throw;
                }
            }

            // The true argument enables strong types on the client.
            client = new OrganizationWebProxyClient(new Uri(_organizationUrl + "/xrmservices/2011/Organization.svc/web?SdkClientVersion=8.2"), true);
            client.HeaderToken = _token;

            // Without a userId the client acts as the application user itself.
            if (userId.HasValue)
            {
                if (Guid.Empty.Equals(userId.Value))
                {
                    //   impersonate by upn via query
                    if (string.IsNullOrEmpty(upn))
                        throw new ApplicationException(Errors.NoUPNfound);
                    // Matches system users in the calling user's business unit whose domain name
                    // equals the principal name, fetching only the id. It runs through the client
                    // before CallerId is set, so it runs as the application user, and no match
                    // throws.
                    var systemUserQuery = new QueryExpression("systemuser");
                    systemUserQuery
                        .Where("businessunitid", ConditionOperator.EqualBusinessId)
                        .Where("domainname", ConditionOperator.Equal, upn)
                        .Select("systemuserid");

                    var systemUser = systemUserQuery.FirstOrDefault(client);
                    if (systemUser == null)
                        throw new ApplicationException(string.Format(Errors.UserNotFound, upn));

                    client.CallerId = systemUser.Id;
                }
                else
                {
                    client.CallerId = userId.Value;
                }
            }



            return client;
        }

        /// <summary>
        /// Returns true with the claim value only when a current claims principal exists and has a
        /// non-empty UPN claim; otherwise upn is null and the result false.
        /// </summary>
        private bool TryGetClaimFromClaimsPrinzipal(out string upn)
        {
            var result = false;
            upn = null;
            var claimsPrincipal = ClaimsPrincipal.Current;
            if(claimsPrincipal != null)
            {
                var upnClaim = claimsPrincipal.FindFirst(System.Security.Claims.ClaimTypes.Upn);
                if(upnClaim != null && !string.IsNullOrEmpty(upnClaim.Value))
                {
                    upn = upnClaim.Value;
                    result = true;
                }
            }
            return result;

        }
    }
}
