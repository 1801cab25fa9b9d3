/*
 * Context for code running in an ASP.NET application. The user service comes straight from the
 * factory. The system service is created under the application's process identity through
 * HostingEnvironment.Impersonate and wrapped in ServiceUserProxy, which re-enters that
 * impersonation around every call. The context name is the raw URL of the current request.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Web;
using System.Web.Hosting;
using System.ServiceModel;
using System.ServiceModel.Channels;

using Microsoft.Xrm.Sdk;

using static ace.Crm.Engine.Helper.Types;

namespace ace.Crm.Engine.Context
{
    internal class ExternalWebContext : ExternalContextBase
    {
        #region Standard Channel
        /// <summary>
        /// Each member first throws ObjectDisposedException once Dispose has cleared the inner
        /// service, then forwards the call inside an impersonation scope. That way the call runs as
        /// the process identity rather than the request's caller, and the scope is undone when the
        /// using block ends, even on an exception.
        /// </summary>
        private sealed class ServiceUserProxy : IOrganizationService, IDisposable
        {
            private IOrganizationService _innerService;

            public ServiceUserProxy(IOrganizationService innerService)
            {
                _innerService = innerService;
            }

            public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
            {
                if (_innerService == null)
                    throw new ObjectDisposedException(GetType().Name);

                using (var context = HostingEnvironment.Impersonate())
                {
                    _innerService.Associate(entityName, entityId, relationship, relatedEntities);
                }
            }

            public Guid Create(Entity entity)
            {
                if (_innerService == null)
                    throw new ObjectDisposedException(GetType().Name);

                using (var context = HostingEnvironment.Impersonate())
                {
                    return _innerService.Create(entity);
                }
            }

            public void Delete(string entityName, Guid id)
            {
                if (_innerService == null)
                    throw new ObjectDisposedException(GetType().Name);

                using (var context = HostingEnvironment.Impersonate())
                {
                    _innerService.Delete(entityName, id);
                }
            }

            public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
            {
                if (_innerService == null)
                    throw new ObjectDisposedException(GetType().Name);

                using (var context = HostingEnvironment.Impersonate())
                {
                    _innerService.Disassociate(entityName, entityId, relationship, relatedEntities);
                }
            }

            public OrganizationResponse Execute(OrganizationRequest request)
            {
                if (_innerService == null)
                    throw new ObjectDisposedException(GetType().Name);

                using (var context = HostingEnvironment.Impersonate())
                {
                    // The response is returned from inside the using block, and the impersonation
                    // scope is still disposed as the method leaves.
                    return _innerService.Execute(request);
                }
            }

            public Entity Retrieve(string entityName, Guid id, Microsoft.Xrm.Sdk.Query.ColumnSet columnSet)
            {
                if (_innerService == null)
                    throw new ObjectDisposedException(GetType().Name);

                using (var context = HostingEnvironment.Impersonate())
                {
                    return _innerService.Retrieve(entityName, id, columnSet);
                }
            }

            public EntityCollection RetrieveMultiple(Microsoft.Xrm.Sdk.Query.QueryBase query)
            {
                if (_innerService == null)
                    throw new ObjectDisposedException(GetType().Name);

                using (var context = HostingEnvironment.Impersonate())
                {
                    return _innerService.RetrieveMultiple(query);
                }
            }

            public void Update(Entity entity)
            {
                if (_innerService == null)
                    throw new ObjectDisposedException(GetType().Name);

                using (var context = HostingEnvironment.Impersonate())
                {
                    _innerService.Update(entity);
                }
            }

            /// <summary>
            /// A second call finds the field null and does nothing.
            /// </summary>
            public void Dispose()
            {
                if (_innerService != null)
                {
                    if (IDisposableType.IsAssignableFrom(_innerService.GetType()))
                        ((IDisposable)_innerService).Dispose();
                    _innerService = null;
                }
            }
        }
        #endregion

        public ExternalWebContext()
            : base()
        { }

        /// <summary>
        /// Passes Guid.Empty as the user id; the factory decides which identity that maps to.
        /// </summary>
        protected override IOrganizationService CreateCrmService()
        {
            return ServiceFactory.CreateOrganizationService(Guid.Empty);
        }

        /// <summary>
        /// The inner service is created inside an impersonation scope. The proxy impersonates again
        /// on each call, because the scope here ends when this method returns.
        /// </summary>
        protected override IOrganizationService CreateSystemService()
        {
            using (var context = HostingEnvironment.Impersonate())
            {
                return new ServiceUserProxy(ServiceFactory.CreateOrganizationService(null));
            }
        }

        /// <summary>
        /// Gives an empty string when there is no current HTTP request, for example on a thread not
        /// tied to a request.
        /// </summary>
        protected override string GetContextName()
        {
            if (HttpContext.Current != null && HttpContext.Current.Request != null)
            {
                return HttpContext.Current.Request.RawUrl;
            }
            else
            {
                return "";
            }
        }
    }
}
