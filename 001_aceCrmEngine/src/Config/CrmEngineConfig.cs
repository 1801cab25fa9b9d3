using System;
using ace.Crm.Engine.Resources;
using Microsoft.Xrm.Sdk;

namespace ace.Crm.Engine.Config
{
	/// <summary>
	/// Configuration of the crm engine
	/// </summary>
	public class CrmEngineConfig
	{
		private Type _organizationServiceFactoryType;

		/// <summary>Instantiates a default engine configuration</summary>
		public CrmEngineConfig()
		{
			_organizationServiceFactoryType = null;
			CrmConnection = new CrmConnectionConfig();
		}

		/// <summary>Gets or sets the type of the organization service factory</summary>
		public Type OrganizationServiceFactoryType
		{
			get { return _organizationServiceFactoryType; }
			set
			{
				if (value != _organizationServiceFactoryType)
				{
					// Null is accepted to clear the factory type; any other type must implement
					// IOrganizationServiceFactory.
					if (value != null && !typeof(IOrganizationServiceFactory).IsAssignableFrom(value))
					{
						throw new ArgumentException(String.Format(Errors.TypeDoesNotImplementInterface, value.Name, "IOrganizationServiceFactory"));
					}

					_organizationServiceFactoryType = value;
					// Runs only when the value actually changes, so a factory built from the old
					// type is dropped.
					CRMOrganizationServiceFactory.ResetInnerFactory();
				}
			}
		}

		/// <summary>Gets or sets the CRM connection settings</summary>
		public CrmConnectionConfig CrmConnection { get; set; }
	}
}
