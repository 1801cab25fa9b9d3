/*
 * Fluent helpers for building a LinkEntity in a Dynamics CRM query. Each helper changes the passed
 * link in place and returns that same link, so calls can be chained. The helpers set its columns,
 * conditions, nested links and join type.
 */
using Microsoft.Xrm.Sdk.Query;

namespace ace.Crm.Engine
{
    public static class LinkEntityExtension
    {
        /// <summary>
        /// Adds columns to whatever is already selected. A null or empty list leaves the link
        /// unchanged.
        /// </summary>
        public static LinkEntity AddAttributes(this LinkEntity linkedEntity, params string[] attributes)
        {
            if (attributes != null && attributes.Length > 0)
            {
                if(linkedEntity.Columns == null)
                {
                    linkedEntity.Columns = new ColumnSet(attributes);
                }
                else
                {
                    // When all columns are already selected, the extra names are skipped because
                    // they are already included.
                    if (!linkedEntity.Columns.AllColumns)
                    {
                        linkedEntity.Columns.AddColumns(attributes);
                    }    
                }
            }

            return linkedEntity;
        }

        /// <summary>
        /// Replaces any earlier column choice, including an all-columns selection. A null or empty
        /// list keeps the current columns.
        /// </summary>
        public static LinkEntity Select(this LinkEntity linkedEntity, params string[] attributes)
        {
            if (attributes != null && attributes.Length > 0)
            {
                linkedEntity.Columns = new ColumnSet(attributes);
            }

            return linkedEntity;
        }

        public static LinkEntity SelectAll(this LinkEntity linkedEntity)
        {
            linkedEntity.Columns = new ColumnSet(true);
            return linkedEntity;
        }

        /// <summary>
        /// With names given, this behaves like Select. With none given, all columns are selected.
        /// </summary>
        public static LinkEntity SelectAll(this LinkEntity linkedEntity, params string[] attributes)
        {
            if (attributes != null && attributes.Length > 0)
            {
                linkedEntity.Columns = new ColumnSet(attributes);
            }
            else
            {
                linkedEntity.Columns = new ColumnSet(true);
            }
            
            return linkedEntity;
        }

        /// <summary>
        /// The condition joins the link's top-level criteria, so it is combined with the operator
        /// of that filter.
        /// </summary>
        public static LinkEntity Where(this LinkEntity linkedEntity, string attribute, ConditionOperator op, params object[] values)
        {
            linkedEntity.LinkCriteria.AddCondition(new ConditionExpression(attribute, op, values));
            return linkedEntity;
        }

        /// <summary>
        /// Wraps the conditions in a child filter so that logicalOp applies only among them. For
        /// example, two conditions with Or become (a OR b), which is then combined with the other
        /// link criteria.
        /// </summary>
        public static LinkEntity Where(this LinkEntity linkedEntity, System.Collections.Generic.IEnumerable<ConditionExpression> conditionExpressions, LogicalOperator logicalOp = LogicalOperator.And)
        {
            FilterExpression filter = new FilterExpression();
            filter.FilterOperator = logicalOp;

            foreach (var conditionExpression in conditionExpressions)
            {
                filter.AddCondition(conditionExpression);
            }

            linkedEntity.LinkCriteria.AddFilter(filter);
            return linkedEntity;
        }

        /// <summary>
        /// Returns the outer link rather than the new child, so chaining continues on the parent.
        /// The child is configured through the callback, which runs before this method returns.
        /// </summary>
        public static LinkEntity Link(this LinkEntity linkedEntity, string entityName, string fromAttribute, string toAttribute, System.Action<LinkEntity> linked)
        {
            var linkEntity = linkedEntity.AddLink(entityName, fromAttribute, toAttribute);

            linked(linkEntity);

            return linkedEntity;
        }

        /// <summary>
        /// Sets how this link joins its parent, for example inner or outer.
        /// </summary>
        public static LinkEntity Join(this LinkEntity linkedEntity, JoinOperator join)
        {
            linkedEntity.JoinOperator = join;
            return linkedEntity;
        }
    }
}
