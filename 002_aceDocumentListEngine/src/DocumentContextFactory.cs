/*
 * Hands callers an IDocumentContext bound to the given organization service, passing the service
 * through without checking it.
 */
namespace ace.DocumentList.Engine
{
    using Microsoft.Xrm.Sdk;

    public static class DocumentContextFactory
    {
        public static IDocumentContext CreateDocumentContext(IOrganizationService crmService)
        {
            return new DocumentContext(crmService);
        }
    }
}
