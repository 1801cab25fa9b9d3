using System;
using Microsoft.Xrm.Sdk;

namespace ace.Crm.Engine
{
	/// <summary>
	/// Defines an action's context interface with CRM API wrapper
	/// </summary>
	public interface IContext : ICrmContext, IDisposable
	{
		/// <summary>Gets the elevated service instance (for stateless actions and workflow activities only)</summary>
		[Obsolete("Use SystemService")]
		IOrganizationService ServiceSystem { get; }

		/// <summary>
		/// Gets the service for the executing user (from plugin execution context)
		/// </summary>
		[Obsolete("Use CrmService")]
		IOrganizationService ServiceUser { get; }

		/// <summary>Gets the current crm execution context</summary>
		IExecutionContext CrmExecutionContext { get; }
			
		/// <summary>Gets the parameter collection with juch like CorrelationId, BusinessUnitId, OrganizationUrl, UserId and so on</summary>
		ParameterCollection SharedVariables { get; }

		/// <summary>returns an instance of <typeparamref name="TContext"/> or <c>null</c> if default context is used.</summary>
		TContext GetOriginalContext<TContext>();
	}
}
