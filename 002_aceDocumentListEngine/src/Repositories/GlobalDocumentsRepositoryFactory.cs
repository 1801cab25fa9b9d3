/*
 * Supplies a single lazily created factory shared by the process. Each call to it builds a
 * GlobalDocumentsRepository for the organization service passed in.
 */
namespace ace.DocumentList.Engine.Repositories
{
    using Microsoft.Xrm.Sdk;
    using System.Diagnostics;

    public class GlobalDocumentsRepositoryFactory : IRepositoryFactory<IGlobalDocumentsRepository>
    {
        #region Fields

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static readonly object _syncObj;
        private static IRepositoryFactory<IGlobalDocumentsRepository> _innerFactory;

        #endregion Fields

        #region Constructors

        static GlobalDocumentsRepositoryFactory()
        {
            _syncObj = new object();
        }

        #endregion Constructors

        #region Properties

        public static IRepositoryFactory<IGlobalDocumentsRepository> Instance
        {
            get
            {
                // This is double-checked locking. Once the factory exists, callers return without
                // taking the lock. The check repeated inside the lock ensures that threads racing
                // on the first access still end up with a single instance.
                if (_innerFactory == null)
                {
                    lock (_syncObj)
                    {
                        if (_innerFactory == null)
                        {
                            _innerFactory = new GlobalDocumentsRepositoryFactory();
                        }
                    }
                }
                return _innerFactory;
            }
        }

        #endregion Properties

        #region Interface Implementations

        /// <summary>
        /// A fresh repository is returned on every call, holding the given service. The factory
        /// itself keeps no reference to it.
        /// </summary>
        public IGlobalDocumentsRepository CreateRepository(IOrganizationService crmService)
        {
            return new GlobalDocumentsRepository(crmService);
        }

        #endregion Interface Implementations
    }
}
