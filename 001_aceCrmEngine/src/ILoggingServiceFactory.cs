/*
 * Creates the logging service that CRMLog.LoggingService caches lazily.
 */
using Microsoft.Xrm.Sdk;

namespace ace.Crm.Engine
{
  public interface ILoggingServiceFactory
  {
    ILoggingService CreateLoggingService();
  }
}
