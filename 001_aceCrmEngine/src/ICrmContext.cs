using System;
using Microsoft.Xrm.Sdk;

namespace ace.Crm.Engine
{
	/// <summary>
	/// Defines an action's context interface with CRM API wrapper
	/// </summary>
	public interface ICrmContext : IDisposable
	{
        /// <summary>Event raised when current context is disposing</summary>
        event EventHandler Disposing;

        /// <summary>Event raised when current context is disposed</summary>
        event EventHandler Disposed;

		/// <summary>Gets the IOrgnizationServiceFactory in current context</summary>
		IOrganizationServiceFactory ServiceFactory { get; }

		/// <summary>Gets the service for the executing user (from plugin execution context)</summary>
		IOrganizationService CrmService { get; }

		/// <summary>Gets the elevated service instance (for stateless actions and workflow activities only)</summary>
		IOrganizationService SystemService { get; }

		/// <summary>Access to crm service</summary>
		ICrmTracingService Tracer { get; }

		/// <summary>Gets a configuration entity of given type</summary>
		T GetConfigurationEntity<T>() where T : Entity, new();

		/// <summary>Gets a configuration of given logical name</summary>
		Entity GetConfigurationEntity(string entityLogicalName);
	}
}
