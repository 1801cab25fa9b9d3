/*
 * Context for code hosted as an external web service: it names itself after the first calling
 * method outside this assembly and wraps the system-level service so each call runs under the
 * hosting application's identity. The user-level service is created with Guid.Empty as user id.
 * The wrapper checks on every call that it has not been disposed, impersonates the application
 * identity only for the duration of the forwarded call, and then hands back the inner service's
 * result.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Security.Principal;
using System.ServiceModel;
using System.Web;
using System.Web.Hosting;

namespace ace.Crm.Engine.Context
{
    internal class ExternalServiceContext : ExternalContextBase
    {
        private WindowsImpersonationContext _impersonationContext;
        private string _name;

        public ExternalServiceContext()
        {
            // Frame 1 is the constructor's caller, so the context name is the calling method, for
            // example "Ns.Service.GetData". Inlining of the caller can change which method is
            // found. The context factories of this assembly in between are skipped.
            var method = new StackTrace(1, false).GetFrames().Select(f => f.GetMethod())
                .First(m => m.DeclaringType != null && m.DeclaringType.Assembly != typeof(ExternalServiceContext).Assembly); // caller

            // If no frame belongs to a type outside this assembly, First throws
            // InvalidOperationException and the context cannot be constructed.
            _name = string.Format("{0}.{1}", method.DeclaringType.FullName, method.Name);
        }

        protected override IOrganizationService CreateCrmService()
        {
            // Passes Guid.Empty as user id, unlike the system-level service, which passes null and
            // is wrapped in the impersonating proxy.
            return ServiceFactory.CreateOrganizationService(Guid.Empty);
        }

        protected override IOrganizationService CreateSystemService()
        {
            // The proxy disposes this inner service when the proxy itself is disposed.
            return new ServiceUserProxy(ServiceFactory.CreateOrganizationService(null));
        }

        protected override string GetContextName()
        {
            return _name;
        }

        /// <summary>
        /// Undo restores the earlier identity before the object is released, and the field is
        /// cleared so a second call skips this block.
        /// </summary>
        protected override void OnDisposed()
        {
            if (_impersonationContext != null)
            {
                _impersonationContext.Undo();
                _impersonationContext.Dispose();
                _impersonationContext = null;
            }

            base.OnDisposed();
        }

        /// <summary>
        /// Forwards each IOrganizationService call inside HostingEnvironment.Impersonate(), which
        /// runs it as the hosting application's identity and reverts when the using block ends,
        /// also on an exception. A null inner service means the proxy was disposed, and every
        /// member then throws ObjectDisposedException.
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
                {
                    throw new ObjectDisposedException("ServiceUserProxy");
                }
                using (HostingEnvironment.Impersonate())
                {
                    _innerService.Associate(entityName, entityId, relationship, relatedEntities);
                }
            }

            public Guid Create(Entity entity)
            {
                if (_innerService == null)
                {
                    throw new ObjectDisposedException("ServiceUserProxy");
                }
                using (HostingEnvironment.Impersonate())
                {
                    return _innerService.Create(entity);
                }
            }

            public void Delete(string entityName, Guid id)
            {
                if (_innerService == null)
                {
                    throw new ObjectDisposedException("ServiceUserProxy");
                }
                using (HostingEnvironment.Impersonate())
                {
                    _innerService.Delete(entityName, id);
                }
            }

            public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
            {
                if (_innerService == null)
                {
                    throw new ObjectDisposedException("ServiceUserProxy");
                }
                using (HostingEnvironment.Impersonate())
                {
                    _innerService.Disassociate(entityName, entityId, relationship, relatedEntities);
                }
            }

            public OrganizationResponse Execute(OrganizationRequest request)
            {
                if (_innerService == null)
                {
                    throw new ObjectDisposedException("ServiceUserProxy");
                }
                // The return happens inside the using block, so the identity is reverted after the
                // response is produced and before the caller receives it.
                using (HostingEnvironment.Impersonate())
                {
                    return _innerService.Execute(request);
                }
            }

            public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
            {
                if (_innerService == null)
                {
                    throw new ObjectDisposedException("ServiceUserProxy");
                }
                using (HostingEnvironment.Impersonate())
                {
                    return _innerService.Retrieve(entityName, id, columnSet);
                }
            }

            public EntityCollection RetrieveMultiple(QueryBase query)
            {
                if (_innerService == null)
                {
                    throw new ObjectDisposedException("ServiceUserProxy");
                }
                using (HostingEnvironment.Impersonate())
                {
                    return _innerService.RetrieveMultiple(query);
                }
            }

            public void Update(Entity entity)
            {
                if (_innerService == null)
                {
                    throw new ObjectDisposedException("ServiceUserProxy");
                }
                using (HostingEnvironment.Impersonate())
                {
                    _innerService.Update(entity);
                }
            }

            /// <summary>
            /// Disposes the inner service only when its runtime type implements IDisposable, then
            /// clears it; a second Dispose does nothing, and later calls throw
            /// ObjectDisposedException.
            /// </summary>
            public void Dispose()
            {
                if (_innerService != null)
                {
                    if (Helper.Types.IDisposableType.IsAssignableFrom(_innerService.GetType()))
                    {
                        (_innerService as IDisposable).Dispose();
                    }

                    _innerService = null;
                }
            }
        }
    }
}
