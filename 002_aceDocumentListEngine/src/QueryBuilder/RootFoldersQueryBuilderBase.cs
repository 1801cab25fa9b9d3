/*
 * Shared base for query builders that assemble the Xrm SDK requests needed to load root folders,
 * their expanded children and the counts shown beside them. Subclasses implement the two abstract
 * factory methods. They can reuse GetPrimaryKeyAttribute, which consults the injected metadata
 * cache, and AddExpandedFolderIdsQuerys, which fills a LoadRootFoldersRequests with three requests
 * for the expanded folders. The two FetchXML templates are aggregate queries formatted with a run
 * of folder ids, so their in condition receives one value element per id.
 */
using ace.DocumentList.Engine.Helper;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ace.DocumentList.Engine.QueryBuilder
{
    /// <summary>
    /// Bridge class for different QueryBuilders. Used to track common logic.
    /// </summary>
    public abstract class RootFoldersQueryBuilderBase
    {
        /// <summary>
        /// Injected through the constructor and may be null. When it is null,
        /// GetPrimaryKeyAttribute falls back to the name-plus-id rule.
        /// </summary>
        private MetadataCache _metadataCache;

        /// <summary>
        /// Counts subfolders per parent. Grouping by ace_parentfolderid with a count on
        /// ace_folderid gives one row for each expanded folder that has children. The {0}
        /// placeholder sits inside a single value element, so the joined ids expand it into many.
        /// </summary>
        protected const string STR_FETCHXML_FOLDERCOUNT_EXPANDEDFOLDERS = @"
<fetch distinct='false' no-lock='true' mapping='logical' aggregate='true'>
	<entity name='ace_folder'>
		<attribute name='ace_parentfolderid' alias='ace_parentfolderid' groupby='true' />
		<attribute name='ace_folderid' alias='ace_subfolder_count' aggregate='count' />
		<filter type='and'>
			<condition attribute='ace_parentfolderid' operator='in'> 
				<value>{0}</value>
			</condition>
		</filter>
	</entity>
</fetch>";

        /// <summary>
        /// Counts documents per folder and per statecode, so a folder holding both active and
        /// inactive documents yields two rows, one for each state.
        /// </summary>
        protected const string STR_FETCHXML_DOCCOUNT_EXPANDEDFOLDERS = @"
<fetch distinct='false' no-lock='true' mapping='logical' aggregate='true'>
	<entity name='ace_document'>
		<attribute name='ace_folderid' alias='ace_folderid' groupby='true' />
		<attribute name='statecode' alias='statecode' groupby='true' />
		<attribute name='ace_documentid' alias='ace_document_count' aggregate='count' />
		<filter type='and'>
			<condition attribute='ace_folderid' operator='in'> 
				<value>{0}</value>
			</condition>
		</filter>
	</entity>
</fetch>";

        public abstract LoadRootFoldersRequests CreateLoadRootFoldersRequests(EntityReference currentEntity, bool includeInactive, List<Guid> expandedFolderIds, string[] additionalAttributes);

        public abstract LoadRootFoldersRequests CreateLoadAllFoldersRequests(EntityReference currentEntity, bool includeInactive, string[] additionalAttributes);

        protected RootFoldersQueryBuilderBase(MetadataCache metadataCache)
        {
            _metadataCache = metadataCache;
        }

        protected MetadataCache MetadataCache
        {
            get { return _metadataCache; }
        }

        [Obsolete]
        public virtual LoadRootFoldersRequests CreateLoadRootFoldersRequests(EntityReference currentEntity, bool includeInactive, string[] additionalAttributes)
        {
            // Forwards a null expandedFolderIds list, which AddExpandedFolderIdsQuerys treats as
            // nothing to expand.
            return CreateLoadRootFoldersRequests(currentEntity, includeInactive, null, additionalAttributes);
        }

        /// <summary>
        /// If an entity is an activity, the primary key on the table is activityid
        /// </summary>
        /// <param name="entityLogicalName">The logical name of the entity to get the primary key attribute for</param>
        protected string GetPrimaryKeyAttribute(string entityLogicalName)
        {
            // Default rule: the logical name plus id, so account becomes accountid.
            string primaryKeyAttribute = entityLogicalName + "id";

            if (_metadataCache != null)
            {
                Microsoft.Xrm.Sdk.Metadata.EntityMetadata entityMetadata = _metadataCache.GetMetadata(entityLogicalName);

                // Activity tables use activityid instead. Missing metadata, or an IsActivity that
                // is unset or false, keeps the default name-plus-id key.
                if (entityMetadata != null &&
                    entityMetadata.IsActivity.HasValue &&
                    entityMetadata.IsActivity.Value)
                {
                    primaryKeyAttribute = "activityid";
                }
            }

            return primaryKeyAttribute;
        }

        protected virtual void AddExpandedFolderIdsQuerys(LoadRootFoldersRequests requests, List<Guid> expandedFolderIds, params string[] additionalProperties)
        {
            // A null or empty list adds no requests, leaving the three expanded-folder properties
            // of requests as they were.
            if (expandedFolderIds != null && expandedFolderIds.Count > 0)
            {
                // Loads the direct children of every expanded folder in one query, ordered by
                // name. It returns statecode along with the id, name and parent of each child.
                var folderQuery = new QueryExpression("ace_folder")
                    .Select("ace_folderid", "ace_name", "ace_parentfolderid", "statecode")
                    .OrderBy("ace_name")
                    .Where("ace_parentfolderid", ConditionOperator.In, expandedFolderIds.Select(id => (object)id).ToArray());
                if (additionalProperties != null && additionalProperties.Length > 0)
                {
                    // Caller-supplied columns are added on top of the four fixed ones.
                    folderQuery.ColumnSet.AddColumns(additionalProperties);
                }
                requests.ExpandedFolderRequest = folderQuery.AsRetrieveMultipleRequest();

                // Joining with a closing and an opening tag turns ids a and b into
                // a</value><value>b. The template's surrounding value element then completes this
                // into two value elements.
                string joinedIds = string.Join("</value><value>", expandedFolderIds);

                // create count query for the expanded folders
                requests.ExpandedSubFolderCountRequest = new RetrieveMultipleRequest() { Query = new FetchExpression(string.Format(STR_FETCHXML_FOLDERCOUNT_EXPANDEDFOLDERS, joinedIds)) };

                // Uses the same joined ids, so both count queries cover exactly the folders listed
                // in expandedFolderIds.
                requests.ExpandedDocCountRequest = new RetrieveMultipleRequest() { Query = new FetchExpression(string.Format(STR_FETCHXML_DOCCOUNT_EXPANDEDFOLDERS, joinedIds)) };
            }
        }
    }
}
