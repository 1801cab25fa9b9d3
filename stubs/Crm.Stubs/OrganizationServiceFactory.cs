// Stand-in for the CRM server's IOrganizationServiceFactory: the one the pipeline hands plug-ins and
// workflow activities, and the type ace.Crm.Engine's configuration section can name
// (OrganizationServiceFactory TypeName="ace.Stubs.Crm.OrganizationServiceFactory, Crm.Stubs").
using System;
using Microsoft.Xrm.Sdk;

namespace ace.Stubs.Crm
{
    /// <summary>
    /// Creates organization services on a CrmServer: a null user id gives the SYSTEM user,
    /// Guid.Empty the user of the execution context (or the server's calling user), any other id
    /// that user.
    /// </summary>
    public class OrganizationServiceFactory : IOrganizationServiceFactory
    {
        private readonly CrmServer _server;
        private readonly IExecutionContext _context;

        /// <summary>
        /// Works on whatever CrmServer.Current is at each call (used when the configuration names
        /// this type; ace.Crm.Engine keeps that factory for the whole process).
        /// </summary>
        public OrganizationServiceFactory()
        {
        }

        public OrganizationServiceFactory(CrmServer server, IExecutionContext context = null)
        {
            _server = server;
            _context = context;
        }

        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            var server = _server ?? CrmServer.Current;
            var user = !userId.HasValue ? server.SystemUserId
                : userId.Value != Guid.Empty ? userId.Value
                : _context != null ? _context.UserId
                : server.CallingUserId;
            return new OrganizationService(server, user);
        }
    }
}
