/*
 * Builds a repository of the type argument around a given organization service.
 */
using Microsoft.Xrm.Sdk;

namespace ace.DocumentList.Engine.Repositories
{
    public interface IRepositoryFactory<TRepository>
    {
        TRepository CreateRepository(IOrganizationService crmService);
    }
}
