/*
 * Reads ace_document records from the CRM organization service using query expressions that are
 * mostly built by one shared helper. Most lookups pass a callback to Iterate, which hands it to
 * GetDocumentQueryInternal. That helper applies the caller's conditions and then adds a left outer
 * join to active lock information, so each returned entity also carries lockInfo-aliased columns.
 * IterateByFolderIds builds its own query and so has no lock join. IterateBySimilarNames runs one
 * query for a set of requested names, matches the results back to them and tags each match with a
 * proposed next name.
 */
using ace_document = ace.DocumentList.Engine.DocumentHelper;
using System;
using System.Collections.Generic;
using System.Linq;
using ace.DocumentList.Engine.Helper;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace ace.DocumentList.Engine.Repositories
{
    internal sealed class DocumentRepository : BaseRepository, IDocumentRepository
    {
        public DocumentRepository(IOrganizationService crmService) : base(crmService)
        {
        }

        /// <summary>
        /// Filters on the primary key ace_documentid and takes the first row of the shared query,
        /// so the result includes the lockInfo join columns like the iterating methods.
        /// </summary>
        public Entity GetById(Guid id, params string[] attributes)
        {
            return GetDocumentQueryInternal(filter => filter.Where("ace_documentid", ConditionOperator.Equal, id), attributes)
                .FirstOrDefault(CrmService);
        }

        /// <summary>
        /// Because this is an iterator method, the null check and query building run only when
        /// enumeration starts, not when Iterate is called, so the lock cut-off time is also taken
        /// at that moment.
        /// </summary>
        public IEnumerable<Entity> Iterate(Action<QueryExpression> filterCreator, params string[] attributes)
        {
            if (filterCreator == null)
            {
                throw new ArgumentNullException(nameof(filterCreator));
            }

            var query = GetDocumentQueryInternal(filterCreator, attributes);
            foreach (var entity in query.IterateAll(CrmService))
            {
                yield return entity;
            }
        }

        /// <summary>
        /// A null stateEnum adds no state condition, so both active and inactive documents in the
        /// folder are returned. True restricts the results to Active and false to Inactive.
        /// </summary>
        public IEnumerable<Entity> IterateByFolderId(Guid folderId, bool? stateEnum, params string[] attributes)
        {
            return Iterate(query =>
            {
                query.Where("ace_folderid", ConditionOperator.Equal, folderId);
                if (stateEnum != null)
                {
                    if (stateEnum.Value)
                    {
                        query.Where("statecode", ConditionOperator.Equal, (int)ace_document.ace_documentEnums.ace_document_statecode.Active);
                    }
                    else
                    {
                        query.Where("statecode", ConditionOperator.Equal, (int)ace_document.ace_documentEnums.ace_document_statecode.Inactive);
                    }
                }
            }, attributes);
        }

        /// <summary>
        /// Only active documents are returned; an empty id list returns nothing without calling
        /// the server, since an In condition needs at least one value.
        /// </summary>
        public IEnumerable<Entity> IterateByFolderIds(IEnumerable<Guid> folderIds, params string[] attributes)
        {
            // folderIds is enumerated once and boxed to object because the In condition takes an
            // object array. A null folderIds throws when enumeration begins.
            object[] ids = folderIds.Select(id => (object)id).ToArray();
            if (ids.Length == 0)
            {
                yield break;
            }

            // Select an entity or entities where folderid is in input folderid.
            var query =
                new QueryExpression("ace_document")
                    .Select(attributes)
                    .Where("ace_folderid", ConditionOperator.In, ids)
                    .Where("statecode", ConditionOperator.Equal, (int)ace_document.ace_documentEnums.ace_document_statecode.Active);

            // This query does not go through GetDocumentQueryInternal, so these results carry no
            // lockInfo columns.
            foreach (var entity in query.IterateAll(CrmService))
            {
                yield return entity;
            }
        }

        /// <summary>
        /// Null or empty names short-circuit to an empty array without any query. Only ace_name,
        /// ace_documentid and statecode are requested, plus the lock columns that the shared query
        /// adds.
        /// </summary>
        public IEnumerable<Entity> IterateByNames(Guid folderId, params string[] names)
        {
            if (names == null || names.Length == 0)
            {
                return new Entity[0];
            }

            // Both conditions go into the same root criteria, so a document must be in the folder
            // and also carry one of the given names.
            return Iterate(query => query
                .Where("ace_folderid", ConditionOperator.Equal, folderId)
                .Where("ace_name", ConditionOperator.In, names.Select(n => (object)n).ToArray()),
                "ace_name",
                "ace_documentid",
                "statecode");
        }

        public IEnumerable<Entity> IterateByNames(Guid folderId, IEnumerable<string> names, params string[] additionalAttributes)
        {
            // As in the params overload, an In condition needs at least one value.
            if (names == null || !names.Any())
            {
                return new Entity[0];
            }

            // The three key attributes are always included. Extra attributes are merged into a
            // case-insensitive set, so passing "ACE_NAME" again does not duplicate a column.
            string[] attributes = null;
            if (additionalAttributes != null && additionalAttributes.Length > 0)
            {
                var attributeSet = new HashSet<string>(additionalAttributes, StringComparer.OrdinalIgnoreCase);
                attributeSet.UnionWith(new[]
                {
                    "ace_name",
                    "ace_documentid",
                    "statecode"
                });
                attributes = attributeSet.ToArray();
            }
            else
            {
                attributes = new[]
                {
                    "ace_name",
                    "ace_documentid",
                    "statecode"
                };
            }

            return Iterate(query => query
                .Where("ace_folderid", ConditionOperator.Equal, folderId)
                .Where("ace_name", ConditionOperator.In, names.Select(n => (object)n).ToArray()), attributes);
        }

        /// <summary>
        /// A null names sequence yields nothing. Requested names are grouped by the string
        /// GetSimilarFilterName returns, and each distinct string becomes one Like condition OR-ed
        /// into a single query over the folder.
        /// </summary>
        public IEnumerable<Entity> IterateBySimilarNames(Guid folderId, IEnumerable<string> names, params string[] additionalAttributes)
        {
            if (names != null)
            {
                // Compute the similar name filter.
                string[] attributes = null;
                if (additionalAttributes != null && additionalAttributes.Length > 0)
                {
                    var attributeSet = new HashSet<string>(additionalAttributes, StringComparer.OrdinalIgnoreCase);
                    attributeSet.UnionWith(new[]
                    {
                        "ace_name",
                        "ace_documentid",
                        "statecode"
                    });
                    attributes = attributeSet.ToArray();
                }
                else
                {
                    attributes = new[]
                    {
                        "ace_name",
                        "ace_documentid",
                        "statecode"
                    };
                }

                // namesMapByFilter records which requested names fall under each filter string,
                // and maxNumberMap keeps one MaxNumber per filter string, fed with
                // GetSequentialNumber of both requested and found names.
                var namesMapByFilter = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
                var nameFilter = new FilterExpression(LogicalOperator.Or);
                var maxNumberMap = new Dictionary<string, MaxNumber>(StringComparer.OrdinalIgnoreCase);
                // Names are processed in sorted order. Because each group's set ignores case, a
                // requested name that repeats with different casing is kept only once.
                foreach (var name in names.OrderBy(name => name))
                {
                    var filterName = name.GetSimilarFilterName();
                    var namesInFilter = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    if (!namesMapByFilter.TryGetValue(filterName, out namesInFilter))
                    {
                        nameFilter.Conditions.Add(new ConditionExpression("ace_name", ConditionOperator.Like, filterName));
                        namesInFilter = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        namesMapByFilter[filterName] = namesInFilter;
                    }

                    namesInFilter.Add(name);

                    // Computer the max number in this filter in case the same name is returned from query.
                    MaxNumber maxNumberInFilter = null;
                    if (!maxNumberMap.TryGetValue(filterName, out maxNumberInFilter))
                    {
                        maxNumberInFilter = new MaxNumber();
                        maxNumberMap[filterName] = maxNumberInFilter;
                    }

                    maxNumberInFilter.Update(name.GetSequentialNumber());
                }

                // Returned entities are grouped by the same filter string and then by name,
                // ignoring case. If two records share a name, the later one in the result replaces
                // the earlier one.
                var resultEntityMap = new Dictionary<string, Dictionary<string, Entity>>(namesMapByFilter.Count, StringComparer.OrdinalIgnoreCase);
                foreach (var entity in Iterate(query =>
                    {
                        query.Where("ace_folderid", ConditionOperator.Equal, folderId);
                        query.Criteria.AddFilter(nameFilter);
                        query.OrderBy("ace_name");
                    }, attributes))
                {
                    var name = entity.GetAttributeValue<string>("ace_name");
                    var filterName = name.GetSimilarFilterName();
                    Dictionary<string, Entity> nameEntityMap = null;
                    if (!resultEntityMap.TryGetValue(filterName, out nameEntityMap))
                    {
                        nameEntityMap = new Dictionary<string, Entity>(StringComparer.OrdinalIgnoreCase);
                        resultEntityMap[filterName] = nameEntityMap;
                    }
                    nameEntityMap[name] = entity;

                    // Computer the max number in this filter.
                    MaxNumber maxNumberInFilter = null;
                    if (!maxNumberMap.TryGetValue(filterName, out maxNumberInFilter))
                    {
                        maxNumberInFilter = new MaxNumber();
                        maxNumberMap[filterName] = maxNumberInFilter;
                    }

                    // Found names raise the maximum too, so the proposed numbers cannot collide
                    // with names already in the folder.
                    maxNumberInFilter.Update(name.GetSequentialNumber());
                }

                // Only requested names that exist in the folder are yielded. Returned records
                // whose names were not requested still count toward the maximum but are not
                // returned.
                foreach (var requestedNamesByFilter in namesMapByFilter)
                {
                    Dictionary<string, Entity> entityMap = null;
                    if (resultEntityMap.TryGetValue(requestedNamesByFilter.Key, out entityMap))
                    {
                        foreach (var name in requestedNamesByFilter.Value)
                        {
                            Entity entity = null;
                            if (entityMap.TryGetValue(name, out entity))
                            {
                                var maxNumberInFilter = maxNumberMap[requestedNamesByFilter.Key];
                                // Value is raised before each use, so matches in one group get
                                // distinct numbers. For example, if Value is 3 after both loops
                                // and two requested names in that group were found, they receive 4
                                // and 5.
                                maxNumberInFilter.Value++;
                                // The proposed name is stored only as an extra attribute on the
                                // in-memory entity. Nothing is written back to the server here.
                                entity.Attributes["dummy.nextName"] = name.UpdateSequentialNumber(maxNumberInFilter.Value);

                                yield return entity;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The select list comes from attributes. filterCreator runs before the lock link is added,
        /// so caller conditions go into the root criteria and the callback never sees the link.
        /// </summary>
        private static QueryExpression GetDocumentQueryInternal(Action<QueryExpression> filterCreator, params string[] attributes)
        {
            var query = new QueryExpression(ace_document.EntityLogicalName)
                .SelectAll(attributes);

            filterCreator(query);

            // A left outer join keeps documents that have no matching lock. The link criteria
            // decide only which lock rows are joined; they do not filter out documents.
            var lockedInfoLink = query.AddLink("ace_lockinfo", "ace_documentid", "ace_documentid", JoinOperator.LeftOuter);
            lockedInfoLink.EntityAlias = "lockInfo";
            lockedInfoLink.Columns =
                new ColumnSet("ace_lockinfoid", "ace_lockedbyid", "ace_lockedsince", "ace_lockeduntil");
            lockedInfoLink.LinkCriteria.AddCondition("statecode", ConditionOperator.Equal, (int)LockInfo.ace_lockinfoEnums.ace_lockinfo_statecode.Active);

            // A lock row is joined when it has no end time, or when its end is at or after the UTC
            // time at which the query is built. For example, a lock that ended one minute earlier
            // is not joined.
            var linkCriteriaFilter = lockedInfoLink.LinkCriteria.AddFilter(LogicalOperator.Or);
            linkCriteriaFilter.AddCondition("ace_lockeduntil", ConditionOperator.Null);
            linkCriteriaFilter.AddCondition("ace_lockeduntil", ConditionOperator.GreaterEqual, DateTime.UtcNow);

            return query;
        }
    }
}
