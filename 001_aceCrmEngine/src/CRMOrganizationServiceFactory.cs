/*
 * Builds Microsoft CRM organization service objects through one shared, lazily created factory
 * that delegates to an inner factory chosen once at construction. A configured factory type wins.
 * Otherwise the authentication type reported by the organization endpoint picks the Active
 * Directory, ADFS or online implementation. Every Create overload forwards to that inner factory,
 * and the parameterless forms pass Guid.Empty as the user id. The proxy overloads narrow the
 * result to OrganizationServiceProxy.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using System;
using System.Net;
using System.Net.Security;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Description;
using System.Web.Hosting;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Discovery;
using ace.Crm.Engine.Config;
using ace.Crm.Engine.Helper;
using ace.Crm.Engine.Resources;

namespace ace.Crm.Engine
{
    /// <summary>
    /// A singleton utility class that simplifies the creation of 
    /// OrganizationServiceProxy instances against MS CRM 2011.
    /// </summary>
    public class CRMOrganizationServiceFactory : IOrganizationServiceFactory
    {
        #region Singleton
        /// <summary>
        /// Lock object that guards the lazy creation of _instance in Instance.
        /// </summary>
        private static readonly object _syncObject = new object();
        private static CRMOrganizationServiceFactory _instance;

        /// <summary>
        /// Set once in the constructor and never replaced. Every Create call delegates to it, and a
        /// null value makes them throw NotSupportedException.
        /// </summary>
        private IOrganizationServiceFactory _innerFactory;

        /// <summary>
        /// Initializes a new instance of the Factory class.
        /// </summary>
        static CRMOrganizationServiceFactory()
        {
            try
            {
                // Runs once, the first time the type is touched. ServicePointManager's callback is
                // process-wide, so it governs certificate checks for every ServicePointManager
                // HTTPS connection, not only CRM ones. Any exception while assigning it is
                // swallowed, so type initialization still succeeds.
                ServicePointManager.ServerCertificateValidationCallback =
                    new RemoteCertificateValidationCallback(ValidateServerCertificate);
            }
            catch { }
        }

        public CRMOrganizationServiceFactory()
        {
            var crmEngineConfig = ConfigManager.CurrentConfig;

            // A configured factory type overrides auto-detection. It is built with its
            // parameterless constructor and must implement IOrganizationServiceFactory, or the
            // cast throws InvalidCastException.
            if (crmEngineConfig.OrganizationServiceFactoryType != null)
            {
                _innerFactory = (IOrganizationServiceFactory)Activator.CreateInstance(crmEngineConfig.OrganizationServiceFactoryType);
            }
            else

            switch (ServiceHelper.CreateOrgServiceManagement(crmEngineConfig.CrmConnection.CRMOrganizationService).AuthenticationType)
            {
                // Otherwise the organization endpoint is queried for its authentication type.
                // Active Directory maps to the Windows-credential factory, Federation to the ADFS
                // token factory and OnlineFederation to the online factory. LiveId, None and any
                // other value throw NotSupportedException, so Instance fails too.
                case AuthenticationProviderType.ActiveDirectory:
                    _innerFactory = new OrganizationServiceFactoryDefault();
                    break;
                case AuthenticationProviderType.Federation:
                    _innerFactory = new OrganizationServiceFactoryADFS();
                    break;
                case AuthenticationProviderType.LiveId:
                    throw new NotSupportedException();
                case AuthenticationProviderType.None:
                    throw new NotSupportedException();
                case AuthenticationProviderType.OnlineFederation:
                    _innerFactory = new OrganizationServiceFactoryOnline();
                    break;
                default:
                    throw new NotSupportedException();
            }
        }

        public static CRMOrganizationServiceFactory Instance
        {
            get
            {
                // Double-checked locking. The outer test skips the lock once the instance exists,
                // and the inner test stops two threads that both saw null from each building a
                // factory.
                if (_instance == null)
                {
                    lock (_syncObject)
                    {
                        if (_instance == null)
                        {
                            _instance = new CRMOrganizationServiceFactory();
                        }
                    }
                }
                return _instance;
            }
        }
        #endregion

        /// <summary>
        /// Creates or gets cached OrganizationService with System credentials.
        /// </summary>
        /// <returns>IOrganizationService</returns>
        public IOrganizationService CreateOrganizationService()
        {
            if (_innerFactory == null) throw new NotSupportedException();

            // Guid.Empty is passed as a real value, not null. The ADFS factory resolves it from
            // the current user's UPN, while the default factory assigns it to CallerId unchanged.
            return _innerFactory.CreateOrganizationService(Guid.Empty);
        }

        /// <summary>
        /// Create or gets cached OrganizationService object.
        /// Authentication based on available web.config configuration and HttpContext user.
        /// </summary>
        /// <returns>IOrganizationService</returns>
        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            if (_innerFactory == null) throw new NotSupportedException();

            return _innerFactory.CreateOrganizationService(userId);
        }

        /// <summary>
        /// Create or gets cached OrganizationServiceProxy with System credentials.
        /// </summary>
        public OrganizationServiceProxy CreateOrganizationServiceProxy()
        {
            return CreateOrganizationServiceProxy(Guid.Empty);
        }

        ///<summary>
        /// Create or gets cached OrganizationServiceProxy.
        /// Authentication based on available web.config configuration and HttpContext user.
        ///</summary>
        public OrganizationServiceProxy CreateOrganizationServiceProxy(Guid? userId)
        {
            // Uses as, so the result is null when the inner factory returns an
            // IOrganizationService that is not an OrganizationServiceProxy.
            return CreateOrganizationService(userId) as OrganizationServiceProxy;
        }

        internal static void ResetInnerFactory()
        {
            // Clears only the cached singleton. The next Instance access builds a new factory,
            // re-reading configuration and re-detecting the authentication type. The static
            // certificate callback stays in place.
            _instance = null;
        }

        private static bool ValidateServerCertificate(
            object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Accepts a certificate only when the platform reported no chain, name or availability
            // errors.
            return sslPolicyErrors == SslPolicyErrors.None;
        }
    }
}
