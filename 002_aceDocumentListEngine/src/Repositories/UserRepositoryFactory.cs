/*
 * Exposes one process-wide factory, created on first access, that builds a UserRepository for a
 * given organization service.
 */
namespace ace.DocumentList.Engine.Repositories
{
    using Microsoft.Xrm.Sdk;
    using System.Diagnostics;

    public class UserRepositoryFactory : IRepositoryFactory<IUserRepository>
    {
        #region Fields

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static readonly object _syncObj;
        private static IRepositoryFactory<IUserRepository> _innerFactory;

        #endregion Fields

        #region Constructors

        static UserRepositoryFactory()
        {
            _syncObj = new object();
        }

        #endregion Constructors

        #region Properties

        public static IRepositoryFactory<IUserRepository> Instance
        {
            get
            {
                // The outer check avoids locking on every read. The inner check, under the lock,
                // keeps concurrent first callers from creating separate instances.
                if (_innerFactory == null)
                {
                    lock (_syncObj)
                    {
                        if (_innerFactory == null)
                        {
                            _innerFactory = new UserRepositoryFactory();
                        }
                    }
                }
                return _innerFactory;
            }
        }

        #endregion Properties

        #region Interface Implementations

        /// <summary>
        /// A new repository is made for each call, so its cached user applies only to the service
        /// passed here.
        /// </summary>
        public IUserRepository CreateRepository(IOrganizationService crmService)
        {
            return new UserRepository(crmService);
        }

        #endregion Interface Implementations
    }
}
