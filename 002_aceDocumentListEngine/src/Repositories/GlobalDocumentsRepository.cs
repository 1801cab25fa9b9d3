/*
 * Finds the global documents configuration record for an entity, falling back to a generic record
 * whose ace_entitylogicalname is empty.
 */
namespace ace.DocumentList.Engine.Repositories
{
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using System.Collections.Generic;
    using System.Linq;

    internal class GlobalDocumentsRepository : BaseRepository, IGlobalDocumentsRepository
    {
        public GlobalDocumentsRepository(IOrganizationService crmService)
            : base(crmService)
        {
        }

        public Entity GetGlobalDocumentsConfig(string entityName)
        {
            var attributes = new[] 
            { 
                "ace_name", 
                "ace_globaldocumentsid",
                "ace_entitylogicalname"
            };

            // The null condition is always present, so the generic record matches even when
            // entityName is null or empty. In that case it is the only record that can match.
            var conditions = new List<ConditionExpression>();
            conditions.Add(
                new ConditionExpression("ace_entitylogicalname", ConditionOperator.Null));
            
            if (!string.IsNullOrEmpty(entityName))
                conditions.Add(
                    new ConditionExpression("ace_entitylogicalname", ConditionOperator.Equal, entityName));
            
            // Sorting descending on the logical name puts a specific match ahead of the null-named
            // record, and Top(1) keeps one row. Example: with rows for null and "account", asking
            // for "account" returns the "account" row, and asking for "contact" returns the null
            // row.
            var query = new QueryExpression("ace_globaldocuments")
                .Select(attributes)
                .Where(conditions, LogicalOperator.Or)
                .OrderByDescending("ace_entitylogicalname")
                .Top(1);

            return query.FirstOrDefault(CrmService);
        }
    }
}
