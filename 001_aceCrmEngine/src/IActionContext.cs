using System;
using Microsoft.Xrm.Sdk;

namespace ace.Crm.Engine
{
	/// <summary>
	/// Defines an action's context interface with CRM API wrapper
	/// </summary>
	public interface IActionContext : IContext, ICrmContext, IDisposable
	{
		/// <summary>
		/// Creates or gets the request for the given execution context
		/// </summary>
		TRequest GetRequest<TRequest>() where TRequest : OrganizationRequest, new();
	}
}
