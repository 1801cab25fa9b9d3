using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace ace.Crm.Engine.Query
{
    /// <summary>
    /// Queries an entity and returns an Entity instance
    /// </summary>
    public class EntityQuery : Query<Entity>
    {
        /// <summary>
        /// The logical name is kept here as well as passed to the base, so it can be read back
        /// through LogicalName.
        /// </summary>
        private string _entityLogicalName;

        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="crmService"></param>
        /// <param name="entityLogicalName"></param>
        public EntityQuery(IOrganizationService crmService, string entityLogicalName)
            : base(crmService, entityLogicalName)
        {
            _entityLogicalName = entityLogicalName;
        }

        /// <summary>
        /// Logical name of the entity
        /// </summary>
        public string LogicalName
        {
            get
            {
                return _entityLogicalName;
            }
        }
    }
}
