/*
 * An organization service context that also keeps the service it was built from, so that callers
 * such as aceEntity.SetState can execute requests on that service directly.
 */
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk;

namespace ace.Crm.Engine
{
  /// <summary>
  /// Data Context Wrapper
  /// </summary>
  public class aceDataContext : OrganizationServiceContext
  {
    private IOrganizationService _service;

    public aceDataContext(IOrganizationService service)
      : base(service)
    {
      _service = service;
    }

    public IOrganizationService OrganizationService
    {
      get
      {
        return this._service;
      }
    }
  }
}
