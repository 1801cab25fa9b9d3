using System;
using Microsoft.Xrm.Sdk.Query;

namespace ace.Crm.Engine
{
    public static class FilterExtension
    {
        /// <summary>
        /// Add a condition to the query to filter on
        /// </summary>
        /// <param name="filter">FilterExpression</param>
        /// <param name="attribute">Name of the target attribute</param>
        /// <param name="op">The operator in the condition</param>
        /// <param name="values">A single value or set of values to search for.</param>
        /// <returns>FilterExpression</returns>
        public static FilterExpression Where(this FilterExpression filter, string attribute, ConditionOperator op, params object[] values)
        {
            // An empty name is rejected the same way as null.
            if (string.IsNullOrEmpty(attribute))
                throw new ArgumentNullException("attribute");
            filter.AddCondition(new ConditionExpression(attribute, op, values));
            return filter;
        }

        public static FilterExpression WhereNullable<T>(this FilterExpression filter, string attribute, ConditionOperator op, T? value) where T : struct 
        {
            if (string.IsNullOrEmpty(attribute))
                throw new ArgumentNullException("attribute");

            if (value.HasValue)
            {
                // Passes the nullable itself as the single condition value.
                filter.AddCondition(new ConditionExpression(attribute, op, value));
            }
            else
            {
                // A null value becomes an IS NULL test and the given operator is ignored, so Equal
                // with null finds records with no value.
                filter.AddCondition(new ConditionExpression(attribute, ConditionOperator.Null));    
            }
            
            return filter;
        }

        /// <summary>
        /// Add a child filter using a collection of conditions.
        /// </summary>
        /// <param name="filter">FilterExpression</param>
        /// <param name="conditionExpressions">List of ConditionExpressions to add to the child filter.</param>
        /// <param name="logicalOp">
        /// The logical operation used in the child filter.
        /// Setting is based on the <see cref="Microsoft.Xrm.Sdk.Query.LogicalOperator"/> enumeration.Default is And.
        /// </param>
        /// <returns>FilterExpression</returns>
        public static FilterExpression Where(this FilterExpression filter, System.Collections.Generic.IEnumerable<ConditionExpression> conditionExpressions, LogicalOperator logicalOp = LogicalOperator.And)
        {
            // A null or empty condition list adds nothing, so no empty child filter can widen or
            // break the query.
            if (conditionExpressions != null)
            {
                var childFilter = new FilterExpression();
                childFilter.FilterOperator = logicalOp;
                foreach (ConditionExpression condExp in conditionExpressions)
                {
                    childFilter.AddCondition(condExp);
                }
                if (childFilter.Conditions.Count > 0)
                {
                    filter.Filters.Add(childFilter);
                }
            }
            return filter;
        }

        /// <summary>
        /// A null parent is passed back unchanged; a null child is still added to a non-null
        /// parent.
        /// </summary>
        public static FilterExpression Where(this FilterExpression filter, FilterExpression childfilter)
        {
            if (filter != null)
            {
                filter.Filters.Add(childfilter);
            }
            return filter;
        }

        /// <summary>
        /// Add a child filter using a collection of conditions.
        /// </summary>
        /// <param name="filter">FilterExpression</param>
        /// <param name="logicalOp">
        /// The logical operation used in the child filter.
        /// Setting is based on the <see cref="Microsoft.Xrm.Sdk.Query.LogicalOperator"/> enumeration.Default is And.
        /// </param>
        /// <param name="filterAction">The filter action.</param>
        public static FilterExpression Where(this FilterExpression filter, LogicalOperator logicalOp, Action<FilterExpression> filterAction)
        {
            // The child filter is added even if the action left it empty, unlike the
            // condition-list overload.
            if (filterAction != null)
            {
                var childFilter = new FilterExpression(logicalOp);
                filterAction(childFilter);
                filter.Filters.Add(childFilter);
            }
            return filter;
        }

        /// <summary>
        /// Adds a statecode condition to the query.
        /// </summary>
        /// <param name="filter">
        /// Target <see cref="Microsoft.Xrm.Sdk.Query.FilterExpression"/> on which the condition should be added.
        /// </param>
        /// <param name="statecode">
        /// The entity's statecode to add as a condition.
        /// If the entity do not have a statecode, an exception is thrown when the query is executed.
        /// </param>
        /// <returns>
        /// Returns the <see cref="Microsoft.Xrm.Sdk.Query.FilterExpression"/> with the applied statecode condition.
        /// </returns>
        public static FilterExpression WhereState(this FilterExpression filter, int statecode)
        {
            // Single equality test on statecode, e.g. WhereState(0) matches only rows whose
            // statecode is 0.
            filter.Conditions.Add(new ConditionExpression("statecode", ConditionOperator.Equal, statecode));
            return filter;
        }

        /// <summary>
        /// Adds a set statecode conditions to the query.
        /// </summary>
        /// <param name="query">
        /// Target <see cref="Microsoft.Xrm.Sdk.Query.FilterExpression"/> on which the condition should be added.
        /// </param>
        /// <param name="statecodes">
        /// A series of entity statecodes to add as a conditions.
        /// If the entity do not have a statecode, an exception is thrown when the query is executed.
        /// </param>
        /// <returns>
        /// Returns the <see cref="Microsoft.Xrm.Sdk.Query.FilterExpression"/> with the applied statecode condition.
        /// </returns>
        public static FilterExpression WhereStates(this FilterExpression query, params int[] statecodes)
        {
            // Copied into object[] so each code becomes its own In value; passing an int[] as one
            // object would be a single value.
            var values = new object[statecodes.Length];
            for (int i = 0; i < statecodes.Length; i++)
            {
                values[i] = statecodes[i];
            }
            // With no codes this adds an In condition with an empty value list.
            query.Conditions.Add(new ConditionExpression("statecode", ConditionOperator.In, values));
            return query;
        }
    }
}
