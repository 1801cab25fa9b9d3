using Microsoft.Xrm.Sdk;

namespace ace.DocumentList.Engine.Repositories
{
    /// <summary>
    /// The document repository factory that creates instance of <see cref="IDocumentRepository"/>.
    /// </summary>
    public class DocumentRepositoryFactory : IRepositoryFactory<IDocumentRepository>
    {
        private static readonly object _syncObj = new object();

        private static IRepositoryFactory<IDocumentRepository> _innerFactory;

        /// <summary>
        /// Get the singleton factory instance.
        /// </summary>
        public static IRepositoryFactory<IDocumentRepository> Instance
        {
            get
            {
                // Double-checked creation, so only one factory is built even when the first
                // callers race.
                if (_innerFactory == null)
                {
                    lock (_syncObj)
                    {
                        if (_innerFactory == null)
                        {
                            _innerFactory = new DocumentRepositoryFactory();
                        }
                    }
                }

                return _innerFactory;
            }
        }

        /// <summary>
        /// Create instance of <see cref="IDocumentRepository"/>.
        /// </summary>
        public IDocumentRepository CreateRepository(IOrganizationService crmService)
        {
            return new DocumentRepository(crmService);
        }
    }
}
