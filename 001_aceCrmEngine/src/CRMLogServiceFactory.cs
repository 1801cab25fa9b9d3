/*
 * Default factory for CRMLog that builds a CRMLogWriter over
 * CRMOrganizationServiceFactory.Instance, so log records are written through that factory's
 * organization services.
 */
using System.Security.Principal;

using Microsoft.Xrm.Sdk;

using Microsoft.Xrm.Sdk.Query;
using System.ServiceModel;
using System.Security;
using System.Web.Services.Protocols;

namespace ace.Crm.Engine
{
  internal sealed class CRMLogServiceFactory : ILoggingServiceFactory
  {
    public ILoggingService CreateLoggingService()
    {
      return new CRMLogWriter(CRMOrganizationServiceFactory.Instance);
    }
  }
}
