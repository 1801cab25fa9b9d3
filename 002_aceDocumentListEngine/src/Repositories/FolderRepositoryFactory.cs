/*
 * Hands out one shared factory that creates a FolderRepository bound to whatever organization
 * service it is given.
 */
namespace ace.DocumentList.Engine.Repositories
{
    using Microsoft.Xrm.Sdk;
    using System.Diagnostics;

    public class FolderRepositoryFactory : IRepositoryFactory<IFolderRepository>
    {
        #region Fields

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static readonly object _syncObj;
        private static IRepositoryFactory<IFolderRepository> _innerFactory;

        #endregion Fields

        #region Constructors

        static FolderRepositoryFactory()
        {
            _syncObj = new object();
        }

        #endregion Constructors

        #region Properties

        public static IRepositoryFactory<IFolderRepository> Instance
        {
            get
            {
                // The first null check skips the lock once the instance exists. The second check,
                // inside the lock, stops two threads that both saw null from each creating a
                // factory.
                if (_innerFactory == null)
                {
                    lock (_syncObj)
                    {
                        if (_innerFactory == null)
                        {
                            _innerFactory = new FolderRepositoryFactory();
                        }
                    }
                }
                return _innerFactory;
            }
        }

        #endregion Properties

        #region Interface Implementations

        /// <summary>
        /// Each call creates a new repository tied to the given service. Nothing is cached, so
        /// repositories for different services never share state.
        /// </summary>
        public IFolderRepository CreateRepository(IOrganizationService crmService)
        {
            return new FolderRepository(crmService);
        }

        #endregion Interface Implementations
    }
}
