/*
 * Resolves and caches, per repository instance, the user that the organization service acts as.
 * One static systemuser query, built once, selects the row matching the calling user, limited to
 * one result. CurrentUserId prefers the CallerId of an OrganizationServiceProxy. If that is not
 * available, it falls back to CurrentUser, which runs the query on first use.
 */
namespace ace.DocumentList.Engine.Repositories
{
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Client;
    using Microsoft.Xrm.Sdk.Query;
    using System;

    internal class UserRepository : BaseRepository, IUserRepository
    {
        #region Fields

        /// <summary>
        /// Shared by every instance and only read after the static constructor builds it.
        /// </summary>
        private static QueryExpression _userQuery;
        private EntityReference _currentUserId;
        private Entity _currentUserEntity;
        #endregion Fields

        #region Constructors

        static UserRepository()
        {
            var query = new QueryExpression("systemuser")
                .Where("systemuserid", ConditionOperator.EqualUserId)
                .Select("systemuserid", "domainname", "fullname");
            query.TopCount = 1;
            _userQuery = query;
        }

        public UserRepository(IOrganizationService crmService)
            : base(crmService)
        {
        }

        #endregion Constructors

        #region Properties

        public EntityReference CurrentUserId
        {
            get
            {
                if (_currentUserId == null)
                {
                    // An "as" cast gives null for any service that is not an
                    // OrganizationServiceProxy, and a proxy with no CallerId set leaves the id
                    // empty. In both cases the lookup falls through to the query below.
                    var id = Guid.Empty;
                    var proxy = CrmService as OrganizationServiceProxy;
                    if (proxy != null)
                        id = proxy.CallerId;
                    // Default to CurrentUser
                    if (id == Guid.Empty)
                        id = CurrentUser.Id;
                    _currentUserId = new EntityReference("systemuser", id);
                }
                return _currentUserId;
            }
        }

        public Entity CurrentUser
        {
            get
            {
                if (_currentUserEntity == null)
                {
                    // The query runs at most once per instance when it succeeds. Later reads
                    // return the cached entity.
                    _currentUserEntity = _userQuery.FirstOrDefault(CrmService);

                    // If no systemuser row comes back, nothing is cached and an exception is
                    // thrown, so a later call runs the query again.
                    if (_currentUserEntity == null)
                    {
                        throw new InvalidOperationException();
                    }
                }
                return _currentUserEntity;
            }
        }

        #endregion Properties
    }
}
