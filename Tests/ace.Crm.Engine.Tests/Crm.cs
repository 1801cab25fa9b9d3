using System;
using System.Linq;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Xunit;

using ace.Stubs.Crm;

// ace.Crm.Engine keeps its factories, configuration provider and log service per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
// The early-bound classes of the tests (records come back as them, as with ProxyTypesBehavior).
[assembly: ProxyTypesAssembly]

namespace ace.Crm.Engine.Tests
{
    /// <summary>
    /// The one CRM server stand-in every test works on (ace.Crm.Engine keeps its plug-in
    /// configuration for the whole process once a plug-in has run), also as CrmServer.Current for
    /// the configured factory.
    /// </summary>
    internal static class Crm
    {
        public static readonly CrmServer Server = Start();

        private static CrmServer Start()
        {
            var server = new CrmServer();
            CrmServer.Current = server;
            return server;
        }

        /// <summary>The ace_contextlog record the run with this correlation id wrote.</summary>
        public static Entity ContextLog(Guid correlationId)
        {
            return Server.GetAll("ace_contextlog").Single(e => e.GetAttributeValue<string>("ace_correlationid") == correlationId.ToString("D"));
        }
    }
}
