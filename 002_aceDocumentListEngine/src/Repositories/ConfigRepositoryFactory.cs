/*
 * Provides one lazily created ConfigRepositoryFactory through Instance. CreateRepository makes a
 * fresh ConfigRepository on every call, so no repository is shared between services.
 */
namespace ace.DocumentList.Engine.Repositories
{
    using Microsoft.Xrm.Sdk;
    using System.Diagnostics;

    /// <summary>
    /// Hands out configuration repositories through one shared factory instance; each
    /// CreateRepository call builds a new repository bound to the given service.
    /// </summary>
    public class ConfigRepositoryFactory : IRepositoryFactory<IConfigRepository>
    {
        #region Fields

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static readonly object _syncObj;
        private static IRepositoryFactory<IConfigRepository> _innerFactory;

        #endregion Fields

        #region Constructors

        static ConfigRepositoryFactory()
        {
            _syncObj = new object();
        }

        #endregion Constructors

        #region Properties

        public static IRepositoryFactory<IConfigRepository> Instance
        {
            get
            {
                // The second check inside the lock stops two threads that both saw null from
                // creating two factories.
                if (_innerFactory == null)
                {
                    lock (_syncObj)
                    {
                        if (_innerFactory == null)
                        {
                            _innerFactory = new ConfigRepositoryFactory();
                        }
                    }
                }
                return _innerFactory;
            }
        }

        #endregion Properties

        #region Interface Implementations

        public IConfigRepository CreateRepository(IOrganizationService crmService)
        {
            return new ConfigRepository(crmService);
        }

        #endregion Interface Implementations
    }
}
