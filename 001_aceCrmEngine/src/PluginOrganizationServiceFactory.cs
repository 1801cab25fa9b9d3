/*
 * Passes proxy creation on to a shared factory held in a static field.
 */
using Microsoft.Xrm.Sdk;
using System;

namespace ace.Crm.Engine
{
    public class PluginOrganizationServiceFactory : IOrganizationServiceFactory
    {
        /// <summary>
        /// Other code in the assembly must assign this before first use. Otherwise the call throws
        /// NullReferenceException.
        /// </summary>
        internal static IOrganizationServiceFactory _serviceFactory;

        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            return _serviceFactory.CreateOrganizationService(userId);
        }
    }
}
