/*
 * Fetches one global-documents configuration entity for a given entity name.
 */
using Microsoft.Xrm.Sdk;

namespace ace.DocumentList.Engine.Repositories
{
    public interface IGlobalDocumentsRepository
    {
        Entity GetGlobalDocumentsConfig(string entityName);
    }
}
