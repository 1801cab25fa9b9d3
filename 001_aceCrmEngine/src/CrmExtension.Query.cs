using ace.Crm.Engine.Resources;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ace.Crm.Engine
{
    /// <summary>
    /// Fluent helpers over QueryExpression. Nearly every method returns the query it was given, so
    /// a null query passes through unchanged, while a null service or a required name throws.
    /// </summary>
    public static class CrmQueryExtension
    {
        /// <summary>
        /// Adds columns to <see cref="ColumnSet"/>. If <see cref="QueryExpression.ColumnSet" />
        /// is not set, a new column set is created for the specified attribute names.
        /// If it is all columns, nothing changes.
        /// </summary>
        public static QueryExpression AddAttributes(this QueryExpression query, params String[] attributes)
        {
            // A null or empty attribute list leaves the column set as it is. An existing
            // all-columns set is never narrowed by adding names.
            if (query != null && attributes != null && attributes.Length > 0)
            {
                if (query.ColumnSet == null)
                {
                    query.ColumnSet = new ColumnSet(attributes);
                }
                else if (!query.ColumnSet.AllColumns)
                {
                    query.ColumnSet.AddColumns(attributes);
                }
            }
            return query;
        }

        /// <summary>
        /// Sets column set to specified columns. Nothing changes in case no attributes given.
        /// </summary>
        /// <param name="query"></param>
        /// <param name="attributes"></param>
        /// <returns></returns>
        public static QueryExpression Select(this QueryExpression query, params String[] attributes)
        {
            // An empty call keeps the previous column set. It does not clear it.
            if (query != null && attributes != null && attributes.Length > 0)
            {
                query.ColumnSet = new ColumnSet(attributes);
            }
            return query;
        }

        /// <summary>
        /// set query column set to all columns
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public static QueryExpression SelectAll(this QueryExpression query)
        {
            if (query != null)
            {
                query.ColumnSet = new ColumnSet(true);
            }
            return query;
        }

        /// <summary>
        /// set query column set to all columns or given columns.
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public static QueryExpression SelectAll(this QueryExpression query, params String[] attributes)
        {
            // With no names this falls back to all columns, unlike Select, which does nothing when
            // given no names.
            if (query != null)
            {
                if (attributes != null && attributes.Length > 0)
                {
                    query.ColumnSet = new ColumnSet(attributes);
                }
                else
                {
                    query.ColumnSet = new ColumnSet(true);
                }
            }
            return query;
        }

        /// <summary>
        /// Adds condition to default Filter
        /// </summary>
        public static QueryExpression Where(this QueryExpression query, String attribute, ConditionOperator op, params Object[] values)
        {
            // The attribute check runs before the null-query check, so a missing attribute throws
            // even when the query is null.
            if (String.IsNullOrEmpty(attribute))
            {
                throw new ArgumentNullException("attribute");
            }
            if (query != null)
            {
                // Conditions go on the top-level Criteria, so they combine with its existing
                // operator, And unless changed.
                query.Criteria.AddCondition(new ConditionExpression(attribute, op, values));
            }
            return query;
        }

        /// <summary>
        /// Adds condition to default Filter
        /// </summary>
        public static QueryExpression Where(this QueryExpression query, String entity, String attribute, ConditionOperator op, params Object[] values)
        {
            if (String.IsNullOrEmpty(attribute))
            {
                throw new ArgumentNullException("attribute");
            }
            if (String.IsNullOrEmpty(entity))
            {
                throw new ArgumentNullException("entity");
            }
            if (query != null)
            {
                query.Criteria.AddCondition(new ConditionExpression(entity, attribute, op, values));
            }
            return query;
        }

        /// <summary>
        /// Adds condition to query filters, where value is nullable
        /// When value is null IsNull requirement will be applied
        /// </summary>
        public static QueryExpression WhereNullable<T>(this QueryExpression query, String attribute, ConditionOperator op, Nullable<T> value) where T : struct
        {
            if (String.IsNullOrEmpty(attribute))
            {
                throw new ArgumentNullException("attribute");
            }
            if (query != null)
            {
                // With no value the operator is ignored and an IsNull condition is added. For
                // example, WhereNullable("x", GreaterThan, (int?)null) means x is null.
                if (value.HasValue)
                {
                    // The boxing cast makes the condition take one value instead of being read as
                    // a params array.
                    query.Criteria.AddCondition(new ConditionExpression(attribute, op, (Object)value));
                }
                else
                {
                    query.Criteria.AddCondition(new ConditionExpression(attribute, ConditionOperator.Null));
                }
            }
            return query;
        }

        /// <summary>
        /// Adds condition to query filters, where value is nullable
        /// When value is null IsNull requirement will be applied
        /// </summary>
        public static QueryExpression WhereNullable<T>(this QueryExpression query, String entity, String attribute, ConditionOperator op, Nullable<T> value) where T : struct
        {
            if (String.IsNullOrEmpty(attribute))
            {
                throw new ArgumentNullException("attribute");
            }
            if (String.IsNullOrEmpty(entity))
            {
                throw new ArgumentNullException("entity");
            }
            if (query != null)
            {
                if (value.HasValue)
                {
                    query.Criteria.AddCondition(new ConditionExpression(entity, attribute, op, (Object)value));
                }
                else
                {
                    query.Criteria.AddCondition(new ConditionExpression(entity, attribute, ConditionOperator.Null));
                }
            }
            return query;
        }

        /// <summary>
        /// Adds filter by specified <see cref="ConditionExpression" />
        /// </summary>
        public static QueryExpression Where(this QueryExpression query, IEnumerable<ConditionExpression> conditionExpressions, LogicalOperator logicalOp = LogicalOperator.And)
        {
            // Conditions are collected into their own nested filter so that logicalOp applies only
            // among them. A sequence with no conditions adds nothing.
            if (query != null && conditionExpressions != null)
            {
                var filter = new FilterExpression
                {
                    FilterOperator = logicalOp,
                };
                foreach (var conditionExpression in conditionExpressions)
                {
                    filter.AddCondition(conditionExpression);
                }
                if (filter.Conditions.Count > 0)
                {
                    query.Criteria.AddFilter(filter);
                }
            }
            return query;
        }

        /// <summary>
        /// Adds filter
        /// </summary>
        public static QueryExpression Where(this QueryExpression query, FilterExpression filter)
        {
            if (query != null && filter != null)
            {
                query.Criteria.AddFilter(filter);
            }
            return query;
        }

        /// <summary>
        /// Adds filter created by <paramref name="filterAction"/>
        /// </summary>
        /// <param name="query"></param>
        /// <param name="logicalOp"></param>
        /// <param name="filterAction"></param>
        /// <returns></returns>
        public static QueryExpression Where(this QueryExpression query, LogicalOperator logicalOp, Action<FilterExpression> filterAction)
        {
            if (query != null && filterAction != null)
            {
                // The callback fills a new nested filter, and that filter is added even if the
                // callback left it empty.
                var filter = new FilterExpression(logicalOp);
                filterAction(filter);
                query.Criteria.AddFilter(filter);
            }
            return query;
        }

        public static QueryExpression WhereState(this QueryExpression query, Int32 statecode)
        {
            if (query != null)
            {
                query.Criteria.AddCondition(new ConditionExpression("statecode", ConditionOperator.Equal, statecode));
            }
            return query;
        }

        public static QueryExpression WhereStates(this QueryExpression query, params Int32[] statecodes)
        {
            if (query != null)
            {
                // Int32 values are boxed one by one into an Object array so that each code is a
                // separate In value. Passing the Int32 array directly would make it a single
                // value. A null statecodes array throws here.
                Object[] values = new Object[statecodes.Length];
                for (Int32 i = 0; i < statecodes.Length; ++i)
                {
                    values[i] = statecodes[i];
                }
                query.Criteria.AddCondition(new ConditionExpression("statecode", ConditionOperator.In, values));
            }
            return query;
        }

        /// <summary>
        /// Links a query to another entity and provides all nested linked objects back by callback
        /// </summary>
        /// <param name="query"></param>
        /// <param name="entityName"></param>
        /// <param name="fromAttribute"></param>
        /// <param name="toAttribute"></param>
        /// <param name="linked">optional, a callback function where additional settings and configurations on nested link can be done.</param>
        /// <returns></returns>
        public static QueryExpression Link(this QueryExpression query, String entityName, String fromAttribute, String toAttribute, Action<LinkEntity> linked)
        {
            if (query != null)
            {
                // AddLink attaches to the root entity, and the callback receives the new link so
                // that nested links or columns can be set on it.
                var linkEntity = query.AddLink(entityName, fromAttribute, toAttribute);
                if (linked != null)
                {
                    linked(linkEntity);
                }
            }
            return query;
        }

        /// <summary>
        /// Defines how many items should be retrieved per page. This property can not be used with <see cref="Top"/>.
        /// <para>Use page to specify number of page from which retrieving</para>
        /// </summary>
        /// <param name="query"></param>
        /// <param name="pageSize">Count of items on one page</param>
        /// <returns></returns>
        public static QueryExpression PageSize(this QueryExpression query, Int32 pageSize)
        {
            if (query != null)
            {
                // Paging and TopCount exclude each other, so setting a page size drops any Top.
                if (query.TopCount != null)
                {
                    query.TopCount = null;
                }
                query.PageInfo.Count = pageSize;
            }
            return query;
        }

        /// <summary>
        /// Defines which page should be returned. This property can not be used with <see cref="Top"/>
        /// </summary>
        /// <param name="query"></param>
        /// <param name="page">Number of returned page</param>
        /// <returns></returns>
        public static QueryExpression Page(this QueryExpression query, Int32 page)
        {
            if (query != null)
            {
                // Choosing a page also drops any Top, for the same reason.
                if (query.TopCount != null)
                {
                    query.TopCount = null;
                }
                query.PageInfo.PageNumber = page;
            }
            return query;
        }

        /// <summary>
        /// Configures query to retrieve distinct values only
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public static QueryExpression Distinct(this QueryExpression query)
        {
            if (query != null)
            {
                query.Distinct = true;
            }
            return query;
        }

        /// <summary>
        /// Configures query to retrieve <paramref name="distinct"/> results
        /// </summary>
        /// <param name="query"></param>
        /// <param name="distinct"></param>
        /// <returns></returns>
        public static QueryExpression Distinct(this QueryExpression query, bool distinct)
        {
            if (query != null)
            {
                query.Distinct = distinct;
            }
            return query;
        }

        /// <summary>
        /// Sets <see cref="QueryExpression.TopCount"/> and returns the same instance of the query
        /// </summary>
        /// <param name="query">Extended query</param>
        /// <param name="top">Retrieved count of items</param>
        /// <returns>The same instance of extended query</returns>
        public static QueryExpression Top(this QueryExpression query, Int32? top)
        {
            if (query != null && top.HasValue)
            {
                // Zero or a negative value is rejected. A null top leaves the current TopCount
                // unchanged and so cannot clear it.
                if (top.Value <= 0)
                {
                    throw new ArgumentOutOfRangeException("top");
                }
                query.TopCount = top;
            }
            return query;
        }

        /// <summary>
        /// Adds orders per specified attribute
        /// </summary>
        public static QueryExpression OrderBy(this QueryExpression query, String attributeName)
        {
            if (query != null && !String.IsNullOrEmpty(attributeName))
            {
                query.AddOrder(attributeName, OrderType.Ascending);
            }
            return query;
        }

        /// <summary>
        /// Adds orders per specified attribute
        /// </summary>
        public static QueryExpression OrderByDescending(this QueryExpression query, String attributeName)
        {
            if (query != null && !String.IsNullOrEmpty(attributeName))
            {
                query.AddOrder(attributeName, OrderType.Descending);
            }
            return query;
        }

        /// <summary>
        /// Executes request and returns flag indicating whether anything has been found or not.
        /// </summary>
        public static Boolean Any(this QueryExpression query, IOrganizationService service)
        {
            Boolean any = false;
            // The service is checked before the query, so a null service throws even when the
            // query is null.
            if (service == null)
            {
                throw new ArgumentNullException("service");
            }
            if (query != null)
            {
                // Top, paging and columns are overridden so the probe fetches one record with no
                // attributes, then restored. If RetrieveMultiple throws, the restore is skipped
                // and the query keeps the probe settings.
                var tmpTop = query.TopCount;
                query.TopCount = 1;
                var tmpPaging = query.PageInfo;
                query.PageInfo = new PagingInfo();
                var tmpColumnSet = query.ColumnSet;
                query.ColumnSet = new ColumnSet(false);
                var found = service.RetrieveMultiple(query);
                any = found != null && found.Entities != null && found.Entities.Count > 0;
                query.TopCount = tmpTop;
                query.PageInfo = tmpPaging;
                query.ColumnSet = tmpColumnSet;
            }
            return any;
        }

        /// <summary>
        /// Executes request and returns first result of discovered items
        /// </summary>
        /// <returns></returns>
        public static Entity FirstOrDefault(this QueryExpression query, IOrganizationService service)
        {
            if (service == null)
            {
                throw new ArgumentNullException("service");
            }
            Entity first = null;
            if (query != null)
            {
                // Paging is reset so the first record of the whole result is returned, not the
                // first of the current page. The column set is kept. If the call throws, the
                // settings are not restored.
                var tmpTop = query.TopCount;
                var tmpPaging = query.PageInfo;
                query.PageInfo = new PagingInfo();
                query.TopCount = 1;
                var found = service.RetrieveMultiple(query);
                if (found != null && found.Entities != null && found.Entities.Count > 0)
                {
                    first = found.Entities[0];
                }
                query.TopCount = tmpTop;
                query.PageInfo = tmpPaging;
            }
            return first;
        }

        /// <summary>
        /// Executes request and returns first result of discovered items as <typeparamref name="T"/>
        /// </summary>
        /// <returns></returns>
        public static T FirstOrDefault<T>(this QueryExpression query, IOrganizationService service) where T : Entity
        {
            // The cast throws InvalidCastException when the returned entity is not a T. A null
            // result passes through as null.
            return (T)FirstOrDefault(query, service);
        }

        /// <summary>
        /// Executes the request against the Dynamics CRM. If query <see cref="QueryExpression.TopCount"/> is not set
        /// <see cref="PagingInfo.PagingCookie"/> will be updated accordingly.
        /// </summary>
        public static EntityCollection Execute(this QueryExpression query, IOrganizationService service)
        {
            if (service == null)
            {
                throw new ArgumentNullException("service");
            }
            EntityCollection found = null;
            if (query != null)
            {
                found = service.RetrieveMultiple(query);
                // The cookie is stored only for paged queries, so the next call on the same query
                // can continue. The page number is not advanced here.
                if (!query.TopCount.HasValue && query.PageInfo != null)
                {
                    query.PageInfo.PagingCookie = found.PagingCookie;
                }
            }
            return found;
        }

        /// <summary>
        /// Retrieves items per query and base on <see cref="QueryExpression.TopCount"/> and <see cref="PagingInfo"/> settings.
        /// Iteration goes over result pages. For retrieving all result pages use <see cref="IterateAll"/> method.
        /// </summary>
        public static IEnumerable<Entity> Iterate(this QueryExpression query, IOrganizationService service)
        {
            if (service == null)
            {
                throw new ArgumentNullException("service");
            }
            if (query != null)
            {
                // Only one page is fetched. The cookie is saved after the caller has enumerated
                // every item, so stopping early leaves the cookie unchanged.
                var entities = service.RetrieveMultiple(query);
                foreach (var entity in entities.Entities)
                {
                    yield return entity;
                }
                if (query.TopCount == null && query.PageInfo != null)
                {
                    query.PageInfo.PagingCookie = entities.PagingCookie;
                }
            }
        }

        /// <summary>
        /// Retrieves items per query and base on <see cref="QueryExpression.TopCount"/> and <see cref="PagingInfo"/> settings.
        /// Iteration goes over result pages. For retrieving all result pages use <see cref="IterateAll"/> method.
        /// </summary>
        public static IEnumerable<T> Iterate<T>(this QueryExpression query, IOrganizationService service) where T : Entity
        {
            if (service == null)
            {
                throw new ArgumentNullException("service");
            }
            if (query != null)
            {
                var entities = service.RetrieveMultiple(query);
                foreach (var entity in entities.Entities)
                {
                    yield return (T)entity;
                }
                if (query.TopCount == null && query.PageInfo != null)
                {
                    query.PageInfo.PagingCookie = entities.PagingCookie;
                }
            }
        }

        /// <summary>
        /// Iterates all found entities
        /// </summary>
        /// <returns></returns>
        public static IEnumerable<Entity> IterateAll(this QueryExpression query, IOrganizationService service)
        {
            if (service == null)
            {
                throw new ArgumentNullException("service");
            }
            if (query != null)
            {
                // TopCount cannot be combined with paging, so it is rejected, but only when
                // enumeration starts, because this is an iterator.
                if (query.TopCount != null)
                {
                    throw new InvalidOperationException(Errors.NoTopAndIterateAll);
                }
                Boolean next = true;
                Int32 page = Math.Max(query.PageInfo.PageNumber, 1);
                // Pages are requested until MoreRecords is false. The page number advances with
                // every page; without a cookie the next page is asked for by its number alone.
                while (next)
                {
                    var entities = service.RetrieveMultiple(query);
                    foreach (var entity in entities.Entities)
                    {
                        yield return entity;
                    }
                    next = entities.MoreRecords;
                    // The counter starts at the query's start page (page 1 when none is set), so
                    // each request after it asks for the page that follows.
                    query.PageInfo.PagingCookie = entities.PagingCookie;
                    query.PageInfo.PageNumber = ++page;
                }
            }
        }

        /// <summary>
        /// Iterates all found entities
        /// </summary>
        /// <returns></returns>
        public static IEnumerable<T> IterateAll<T>(this QueryExpression query, IOrganizationService service) where T : Entity
        {
            if (service == null)
            {
                throw new ArgumentNullException("service");
            }
            if (query != null)
            {
                if (query.TopCount != null)
                {
                    throw new InvalidOperationException(Errors.NoTopAndIterateAll);
                }
                Boolean next = true;
                Int32 page = Math.Max(query.PageInfo.PageNumber, 1);
                while (next)
                {
                    var entities = service.RetrieveMultiple(query);
                    foreach (var entity in entities.Entities)
                    {
                        yield return (T)entity;
                    }
                    next = entities.MoreRecords;
                    // Same paging rule as the non-generic version: the counter starts at the
                    // query's start page and advances with every page.
                    query.PageInfo.PagingCookie = entities.PagingCookie;
                    query.PageInfo.PageNumber = ++page;
                }
            }
        }

        /// <summary>
        /// Loads entity collection for query and the method creates dictionary out of the retrieved items
        /// </summary>
        /// <typeparam name="TKey"></typeparam>
        /// <typeparam name="T">Type of retrieved entities</typeparam>
        /// <param name="query"></param>
        /// <param name="service"></param>
        /// <param name="keySelector">A function to extract a key from an given instance</param>
        /// <returns>Dictionary where each entity is set per its key</returns>
        public static Dictionary<TKey, List<T>> ToGroupedDictionary<TKey, T>(this QueryExpression query, IOrganizationService service, Func<T, TKey> keySelector) where T : Entity
        {
            if (service == null)
            {
                throw new ArgumentNullException("service");
            }
            if (keySelector == null)
            {
                throw new ArgumentNullException("keySelector");
            }
            Dictionary<TKey, List<T>> dictionary = null;
            if (query != null)
            {
                EntityCollection found = service.RetrieveMultiple(query);
                // Only the current page is grouped. Entities whose key is null are skipped, and
                // entities with equal keys share one list in retrieval order.
                dictionary = new Dictionary<TKey, List<T>>(found.Entities.Count);
                foreach (var entity in found.Entities)
                {
                    var item = (T)entity;
                    TKey key = keySelector(item);
                    if (key != null)
                    {
                        List<T> list = null;
                        if (!dictionary.TryGetValue(key, out list))
                        {
                            list = new List<T>();
                            dictionary[key] = list;
                        }
                        list.Add(item);
                    }
                }
                if (!query.TopCount.HasValue && query.PageInfo != null)
                {
                    query.PageInfo.PagingCookie = found.PagingCookie;
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Loads entity collection for query and the method creates dictionary out of the retrieved items
        /// </summary>
        /// <typeparam name="T">Type of retrieved entities</typeparam>
        /// <param name="query"></param>
        /// <param name="service"></param>
        /// <returns>Dictionary where each entity is set per its identifier</returns>
        public static Dictionary<Guid, T> ToDictionary<T>(this QueryExpression query, IOrganizationService service) where T : Entity
        {
            if (service == null)
            {
                throw new ArgumentNullException("service");
            }
            Dictionary<Guid, T> dictionary = null;
            if (query != null)
            {
                EntityCollection found = service.RetrieveMultiple(query);
                dictionary = new Dictionary<Guid, T>(found.Entities.Count);
                foreach (var entity in found.Entities)
                {
                    // The indexer is used, so a repeated Id overwrites the earlier entry rather
                    // than throwing.
                    dictionary[entity.Id] = (T)entity;
                }
                if (!query.TopCount.HasValue && query.PageInfo != null)
                {
                    query.PageInfo.PagingCookie = found.PagingCookie;
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Loads entity collection for query and the method creates dictionary out of the retrieved items
        /// </summary>
        /// <typeparam name="TKey"></typeparam>
        /// <typeparam name="T">Type of retrieved entities</typeparam>
        /// <param name="query"></param>
        /// <param name="service"></param>
        /// <param name="keySelector">A function to extract a key from an given instance</param>
        /// <returns>Dictionary where each entity is set per its key</returns>
        public static Dictionary<TKey, T> ToDictionary<TKey, T>(this QueryExpression query, IOrganizationService service, Func<T, TKey> keySelector) where T : Entity
        {
            if (service == null)
            {
                throw new ArgumentNullException("service");
            }
            if (keySelector == null)
            {
                throw new ArgumentNullException("keySelector");
            }
            Dictionary<TKey, T> dictionary = null;
            if (query != null)
            {
                EntityCollection found = service.RetrieveMultiple(query);
                dictionary = new Dictionary<TKey, T>(found.Entities.Count);
                foreach (var entity in found.Entities)
                {
                    var item = (T)entity;
                    TKey key = keySelector(item);
                    // A null key drops the entity. A duplicate key keeps the last entity
                    // retrieved.
                    if (key != null)
                    {
                        dictionary[key] = item;
                    }
                }
                if (!query.TopCount.HasValue && query.PageInfo != null)
                {
                    query.PageInfo.PagingCookie = found.PagingCookie;
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Retrieves multiple using current configuration on key
        /// </summary>
        public static List<T> ToList<T>(this QueryExpression query, IOrganizationService service) where T : Entity
        {
            if (service == null)
            {
                throw new ArgumentNullException("service");
            }
            List<T> list = null;
            if (query != null)
            {
                // Returns a single page. Use IterateAll to get every record.
                EntityCollection found = service.RetrieveMultiple(query);
                list = new List<T>(found.Entities.Count);
                foreach (var entity in found.Entities)
                {
                    list.Add((T)entity);
                }
                if (!query.TopCount.HasValue && query.PageInfo != null)
                {
                    query.PageInfo.PagingCookie = found.PagingCookie;
                }
            }
            return list;
        }

        /// <summary>
        /// Wraps <paramref name="query" /> in <see cref="RetrieveMultipleRequest" />
        /// </summary>
        public static RetrieveMultipleRequest AsRetrieveMultipleRequest(this QueryExpression query)
        {
            RetrieveMultipleRequest request = null;
            if (query != null)
            {
                request = new RetrieveMultipleRequest
                {
                    Query = query
                };
            }
            return request;
        }

        /// <summary>
        /// Executes conversion of <paramref name="query"/> into FetchXml by use of <see cref="QueryExpressionToFetchXmlRequest"/>
        /// </summary>
        public static String AsFetchXml(this QueryExpression query, IOrganizationService service)
        {
            // A null query returns null before the service is checked, which is the reverse of the
            // order in the other methods.
            if (query == null)
            {
                return null;
            }
            if (service == null)
            {
                throw new ArgumentNullException("service");
            }
            var request = new QueryExpressionToFetchXmlRequest()
            {
                Query = query,
            };
            // This is a server round trip. The cast throws if the response type is different.
            var response = (QueryExpressionToFetchXmlResponse)service.Execute(request);
            return response.FetchXml;
        }
    }
}
