/*
 * Fluent wrapper around a QueryExpression for one entity type: each builder method changes the
 * single inner query and returns the same instance, so calls chain and their order matters only
 * where a later call replaces an earlier setting, such as the column set. Terminal methods run the
 * query through the organization service given at construction, for one page, for every page, or
 * through extension helpers that build lists and dictionaries. The entity's logical name is worked
 * out once per entity type, from its attribute or from a fresh instance.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace ace.Crm.Engine.Query
{
    public class Query<TEntity> where TEntity : Entity, new()
    {
        /// <summary>
        /// Resolved once per closed generic type by the static constructor and shared by all
        /// instances of that type; it can be null.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static readonly string _entityLogicalName;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private QueryExpression _innerQuery;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private IOrganizationService _crmService;

        /// <summary>
        /// If reading the attribute or creating TEntity throws here, every later use of this Query
        /// type throws TypeInitializationException.
        /// </summary>
        static Query()
        {
            _entityLogicalName = GetEntityLogicalName();
        }

        public Query(IOrganizationService crmService)
            : this(crmService, _entityLogicalName)
        {
        }

        /// <summary>
        /// Takes any logical name, so a subclass can query an entity other than TEntity's own; a
        /// null service is rejected before anything is built.
        /// </summary>
        protected Query(IOrganizationService crmService, string entityLogicalName)
        {
            if (crmService == null)
            {
                throw new ArgumentNullException("crmService");
            }

            _crmService = crmService;
            _innerQuery = new QueryExpression(entityLogicalName);
        }

        public static string EntityLogicalName
        {
            get
            {
                return _entityLogicalName;
            }
        }

        internal QueryExpression InnerQuery
        {
            get
            {
                return _innerQuery;
            }
        }

        /// <summary>
        /// Adds to the columns already chosen, while Select and SelectAll replace the whole column
        /// set.
        /// </summary>
        public Query<TEntity> AddAttributes(params string[] attributes)
        {
            _innerQuery.AddAttributes(attributes);
            return this;
        }

        public Query<TEntity> Select(params string[] attributes)
        {
            _innerQuery.ColumnSet = new ColumnSet(attributes);
            return this;
        }

        public Query<TEntity> SelectAll()
        {
            _innerQuery.ColumnSet = new ColumnSet(true);
            return this;
        }

        /// <summary>
        /// Null or no attributes selects every column; any names select just those, so
        /// SelectAll("name") reads one column.
        /// </summary>
        public Query<TEntity> SelectAll(params string[] attributes)
        {
            if (attributes == null || attributes.Length == 0)
            {
                _innerQuery.ColumnSet = new ColumnSet(true);
            }
            else
            {
                _innerQuery.ColumnSet = new ColumnSet(attributes);
            }
            return this;
        }

        public Query<TEntity> Where(string attribute, ConditionOperator op, params object[] values)
        {
            _innerQuery.Where(attribute, op, values);
            return this;
        }

        public Query<TEntity> Where(string entity, string attribute, ConditionOperator op, params object[] values)
        {
            _innerQuery.Where(entity, attribute, op, values);
            return this;
        }

        public Query<TEntity> WhereNullable<T>(string attribute, ConditionOperator op, T? value) where T : struct
        {
            _innerQuery.WhereNullable<T>(attribute, op, value);
            return this;
        }

        public Query<TEntity> WhereNullable<T>(string entity, string attribute, ConditionOperator op, T? value) where T : struct
        {
            _innerQuery.WhereNullable<T>(entity, attribute, op, value);
            return this;
        }

        public Query<TEntity> Where(IEnumerable<ConditionExpression> conditionExpressions, LogicalOperator logicalOp = LogicalOperator.And)
        {
            _innerQuery.Where(conditionExpressions, logicalOp);
            return this;
        }

        public Query<TEntity> Where(FilterExpression filter)
        {
            _innerQuery.Where(filter);
            return this;
        }

        public Query<TEntity> Where(LogicalOperator logicalOp, Action<FilterExpression> filterAction)
        {
            _innerQuery.Where(logicalOp, filterAction);
            return this;
        }

        public Query<TEntity> WhereState(int statecode)
        {
            _innerQuery.WhereState(statecode);
            return this;
        }

        public Query<TEntity> WhereStates(params int[] statecodes)
        {
            _innerQuery.WhereStates(statecodes);
            return this;
        }

        public Query<TEntity> Link(string entityName, string fromAttribute, string toAttribute, Action<LinkEntity> linked)
        {
            _innerQuery.Link(entityName, fromAttribute, toAttribute, linked);
            return this;
        }

        public Query<TEntity> PageSize(int pageSize)
        {
            _innerQuery.PageSize(pageSize);
            return this;
        }

        public Query<TEntity> Page(int page)
        {
            _innerQuery.Page(page);
            return this;
        }

        public Query<TEntity> Distinct()
        {
            _innerQuery.Distinct = true;
            return this;
        }

        /// <summary>
        /// Distinct() and Distinct(true) are the same; Distinct(false) switches it back off.
        /// </summary>
        public Query<TEntity> Distinct(bool distinct)
        {
            _innerQuery.Distinct = distinct;
            return this;
        }

        public Query<TEntity> Top(int? top)
        {
            _innerQuery.Top(top);
            return this;
        }

        public Query<TEntity> OrderBy(string attributeName)
        {
            _innerQuery.OrderBy(attributeName);
            return this;
        }

        public Query<TEntity> OrderByDescending(string attributeName)
        {
            _innerQuery.OrderByDescending(attributeName);
            return this;
        }

        public Query<TEntity> NoLock()
        {
            _innerQuery.NoLock = true;
            return this;
        }

        public bool Any()
        {
            return _innerQuery.Any(_crmService);
        }

        /// <summary>
        /// Retrieves one record by id from the query's entity; of the query only its entity name
        /// and columns are used, while conditions, links, ordering and paging are ignored.
        /// </summary>
        public TEntity GetById(Guid id, params string[] attributes)
        {
            ColumnSet columnSet = null;

            // With no explicit attributes, a null or empty column set counts as all columns, so a
            // query that never called Select still returns every column.
            if (attributes == null || attributes.Length == 0)
            {
                if (_innerQuery.ColumnSet == null || _innerQuery.ColumnSet.AllColumns || _innerQuery.ColumnSet.Columns.Count == 0)
                {
                    columnSet = new ColumnSet(true);
                }
                else
                {
                    columnSet = _innerQuery.ColumnSet;
                }
            }
            else
            {
                // Explicit attributes come first, then query columns that differ from them
                // ignoring case: with attributes "name" and query columns "Name" and "accountid",
                // the result is name, accountid.
                columnSet = new ColumnSet(attributes);
                if (_innerQuery.ColumnSet != null && _innerQuery.ColumnSet.Columns != null && _innerQuery.ColumnSet.Columns.Count > 0)
                {
                    var columnNameSet = new HashSet<string>(attributes, StringComparer.OrdinalIgnoreCase);

                    foreach (var column in _innerQuery.ColumnSet.Columns)
                    {
                        if (columnNameSet.Add(column))
                        {
                            columnSet.AddColumn(column);
                        }
                    }
                }
            }

            // The cast throws InvalidCastException if the service returns a record whose runtime
            // type is not TEntity.
            return (TEntity)_crmService.Retrieve(_innerQuery.EntityName, id, columnSet);
        }

        /// <summary>
        /// Returns one page, as chosen by the query's paging info; MoreRecords on the result tells
        /// whether more exist.
        /// </summary>
        public EntityCollection Execute()
        {
            return _crmService.RetrieveMultiple(_innerQuery);
        }

        public TEntity FirstOrDefault()
        {
            return _innerQuery.FirstOrDefault<TEntity>(_crmService);
        }

        /// <summary>
        /// Iterator: nothing runs until enumeration starts, and only the single page from Execute
        /// is yielded; IterateAll follows later pages.
        /// </summary>
        public IEnumerable<TEntity> Iterate()
        {
            EntityCollection records = Execute();

            foreach (Entity record in records.Entities)
            {
                yield return (TEntity)record;
            }
        }

        /// <summary>
        /// Lazy like Iterate but walks every page; it changes the inner query's paging info as it
        /// goes, leaving the query set to the page after the last one read.
        /// </summary>
        public IEnumerable<TEntity> IterateAll()
        {
            bool repeat = true;
            // The first request uses the query's own page number; a number of 0 or below counts as
            // 1 for the next step, so PageNumber 0 is followed by 2 and PageNumber 3 by 4.
            int page = Math.Max(_innerQuery.PageInfo.PageNumber, 1);

            while (repeat)
            {
                EntityCollection records = Execute();

                foreach (Entity record in records.Entities)
                {
                    yield return (TEntity)record;
                }

                // The loop ends after the page on which the platform reports no more records; each
                // following request carries the cookie from the page before.
                repeat = records.MoreRecords;
                // The page number advances with every page; without a cookie the next page is
                // asked for by its number alone.
                _innerQuery.PageInfo.PagingCookie = records.PagingCookie;
                _innerQuery.PageInfo.PageNumber = ++page;

                // MSDN:
                //    Results are returned in pages. If 5,000 rows are returned, the 5,000 rows are split into 50 pages, each page containing up to 100 rows. The paging cookie is an XML element that represents the state of these 50 pages. To retrieve the next page, resubmit the query, including this paging cookie so that the platform can retrieve the next/prev page.
                // See: https://msdn.microsoft.com/en-us/library/microsoft.xrm.sdk.messages.retrievemultiplerequest.pagingcookie.aspx
            }
        }

        public Dictionary<TKey, List<TEntity>> ToGroupedDictionary<TKey>(Func<TEntity, TKey> keySelector)
        {
            return _innerQuery.ToGroupedDictionary<TKey, TEntity>(_crmService, keySelector);
        }

        public Dictionary<Guid, TEntity> ToDictionary()
        {
            return _innerQuery.ToDictionary<TEntity>(_crmService);
        }

        public Dictionary<TKey, TEntity> ToDictionary<TKey>(Func<TEntity, TKey> keySelector)
        {
            return _innerQuery.ToDictionary<TKey, TEntity>(_crmService, keySelector);
        }

        public List<TEntity> ToList()
        {
            return _innerQuery.ToList<TEntity>(_crmService);
        }

        /// <summary>
        /// Builds the request without running it, since no service is involved, so it can be
        /// batched or sent later.
        /// </summary>
        public RetrieveMultipleRequest AsRetrieveMultipleRequest()
        {
            return _innerQuery.AsRetrieveMultipleRequest();
        }

        public string AsFetchXml()
        {
            return _innerQuery.AsFetchXml(_crmService);
        }

        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "attributes", Justification = "Needed for CRM Entity Generator that generates Query class for each entity used in solution, which actually calls entity constructor.")]
        private static string GetEntityLogicalName()
        {
            string logicalName = null;
            // Using reflection for .Net 4.0 builds.
            EntityLogicalNameAttribute[] attributes = (EntityLogicalNameAttribute[])typeof(TEntity)
                .GetCustomAttributes(typeof(EntityLogicalNameAttribute), true);

            // The first EntityLogicalNameAttribute with a non-empty name wins; inherited
            // attributes count too, as the lookup passes true.
            if (attributes != null && attributes.Length > 0)
            {
                EntityLogicalNameAttribute att = attributes[0];

                if (att != null && !string.IsNullOrEmpty(att.LogicalName))
                {
                    logicalName = att.LogicalName;
                }
            }

            // Fallback when no attribute names the entity; the new instance's LogicalName is used,
            // and it may itself be null.
            if (logicalName == null)
            {
                // Create entity instance to be able to get entity logical name value from DataCollection. To avoid messing with namespaces, e.g. when using duplicate CRM enities from different namespaces.
                logicalName = new TEntity().LogicalName;
            }

            return logicalName;
        }
    }
}
