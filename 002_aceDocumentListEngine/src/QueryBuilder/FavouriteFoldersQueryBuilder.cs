/*
 * Builds the unexecuted CRM retrieve requests that show the calling user's favourite folders as
 * the roots of a folder tree. Aggregate FetchXML queries count documents per folder and state for
 * the favourite folders and their direct subfolders, and count the folders one level further down.
 * Query expressions return the favourite folders and their direct subfolders, sorted by name. The
 * caller receives them in a LoadRootFoldersRequests and runs them itself. Loading all folders is
 * not supported for favourites.
 */
using ace_folderState = ace.DocumentList.Engine.FolderHelper.ace_folderEnums.ace_folder_statecode;
namespace ace.DocumentList.Engine.QueryBuilder
{
    using ace.DocumentList.Engine.Helper;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Query;
    using System;
    using System.Collections.Generic;

    public class FavouriteFoldersQueryBuilder : RootFoldersFromEntityQueryBuilderBase
    {
        #region Constructors and Destructors

        /// <summary>
        /// Holds no state of its own and passes the metadata cache straight to the base class.
        /// </summary>
        public FavouriteFoldersQueryBuilder(MetadataCache metadataCache)
            : base(metadataCache)
        {
        }

        #endregion Constructors and Destructors

        #region Overrides

        /// <summary>
        /// The current entity is ignored, because favourites depend only on the calling user's
        /// ace_favourite records and not on the record being viewed.
        /// </summary>
        public override LoadRootFoldersRequests CreateLoadRootFoldersRequests(EntityReference currentEntity, bool includeInactive, List<Guid> expandedFolderIds, string[] additionalAttributes)
        {
            return GetRootFoldersRequests(includeInactive, expandedFolderIds, additionalAttributes);
        }

        /// <summary>
        /// Favourites only have a root view, so asking for the full tree throws
        /// NotSupportedException.
        /// </summary>
        public override LoadRootFoldersRequests CreateLoadAllFoldersRequests(EntityReference currentEntity, bool includeInactive, string[] additionalAttributes)
        {
            throw new NotSupportedException();
        }

        #endregion Overrides

        #region Methods

        private LoadRootFoldersRequests GetRootFoldersRequests(bool includeInactive, List<Guid> expandedFolderIds, string[] additionalProperties)
        {
            var requests = new LoadRootFoldersRequests();
            // Counts documents per folder and statecode, keeping only folders that have an
            // ace_favourite row owned by the calling user. Statecode is a group key, so one folder
            // can give two rows, one for active and one for inactive documents. None of the count
            // queries here take includeInactive into account.
            const string STR_FETCHXML_DOCCOUNT_ROOTFOLDERS = @"
<fetch distinct='false' no-lock='true' mapping='logical' aggregate='true'>
	<entity name='ace_document'>
		<attribute name='ace_folderid' alias='ace_folderid' groupby='true' />
		<attribute name='statecode' alias='statecode' groupby='true' />
		<attribute name='ace_documentid' alias='ace_document_count' aggregate='count' />
		<link-entity name='ace_favourite' to='ace_folderid' from='ace_folderid' link-type='inner'>
			<filter type='and'>
				<condition attribute='ownerid' operator='eq-userid' /> 
			</filter>
		</link-entity>
	</entity>
</fetch>";

            requests.RootDocCountRequest = new RetrieveMultipleRequest()
            {
                Query = new FetchExpression(STR_FETCHXML_DOCCOUNT_ROOTFOLDERS)
            };

            // Joins each document's folder (ace_folder1) to a favourite on that folder's parent.
            // This counts the documents inside the direct subfolders of favourites, grouped per
            // subfolder and state.
            const string STR_FETCHXML_DOCCOUNT_FIRSTSUBFOLDERS = @"
<fetch distinct='false' no-lock='true' mapping='logical' aggregate='true'>
	<entity name='ace_document'>
		<attribute name='ace_folderid' alias='ace_folderid' groupby='true' />
		<attribute name='statecode' alias='statecode' groupby='true' />
		<attribute name='ace_documentid' alias='ace_document_count' aggregate='count' />
		<link-entity name='ace_folder' to='ace_folderid' from='ace_folderid' link-type='inner' alias='ace_folder1'>
			<link-entity name='ace_favourite' to='ace_parentfolderid' from='ace_folderid' link-type='inner' alias='ace_folder2'>
				<filter type='and'>
					<condition attribute='ownerid' operator='eq-userid' /> 
				</filter>
			</link-entity>
		</link-entity>
	</entity>
</fetch>";
            requests.FirstSubDocCountRequest = new RetrieveMultipleRequest()
            {
                Query = new FetchExpression(STR_FETCHXML_DOCCOUNT_FIRSTSUBFOLDERS)
            };

            // Counts folders grouped by their parent, where that parent's own parent is a
            // favourite. For favourite F with subfolder P holding three folders, one row comes
            // back with parent P and count 3. This tells the tree whether each first-level
            // subfolder can be expanded.
            const string STR_FETCHXML_FOLDERCOUNT_FIRSTSUBFOLDERS = @"
<fetch distinct='false' no-lock='true' mapping='logical' aggregate='true'>
	<entity name='ace_folder'>
		<attribute name='ace_parentfolderid' alias='ace_parentfolderid' groupby='true' />
		<attribute name='ace_folderid' alias='ace_subfolder_count' aggregate='count' />
		<link-entity name='ace_folder' to='ace_parentfolderid' from='ace_folderid' link-type='inner' alias='ace_folder1'>
			<link-entity name='ace_favourite' to='ace_parentfolderid' from='ace_folderid' link-type='inner' alias='ace_folder2'>
				<filter type='and'>
					<condition attribute='ownerid' operator='eq-userid' /> 
				</filter>
			</link-entity>
		</link-entity>
	</entity>
</fetch>";
            requests.SecondSubFolderCountRequest = new RetrieveMultipleRequest()
            {
                Query = new FetchExpression(STR_FETCHXML_FOLDERCOUNT_FIRSTSUBFOLDERS)
            };

            // Create the first query to return direct subfolders of a favourite folder
            var rootSubFolderQuery = new QueryExpression("ace_folder")
                .Select("ace_folderid", 
                        "ace_name", 
                        "ace_parentfolderid", 
                        "statecode")
                .OrderBy("ace_name")
                .Link("ace_favourite", 
                    "ace_folderid", 
                    "ace_parentfolderid", 
                    l => 
                    {
                        // The inner join keeps only folders whose parent is a favourite of the
                        // calling user.
                        l.Join(JoinOperator.Inner).Where("ownerid", ConditionOperator.EqualUserId);
                    })
                .Link("ace_favourite",
                    "ace_folderid", 
                    "ace_folderid", 
                    l =>         
                    {
                        // A left outer join, so subfolders that are not favourites still appear.
                        // The linked columns come back under the "fav." alias, and fav.ace_name is
                        // empty when the subfolder itself is not a favourite.
                        l.Join(JoinOperator.LeftOuter)
                            .Select("ace_name")
                            .Where("ownerid", ConditionOperator.EqualUserId);
                        l.EntityAlias = "fav";
                    });
            // Extra columns go only on the folder entity's column set, not on the linked
            // favourite.
            if (additionalProperties != null && additionalProperties.Length > 0)
                rootSubFolderQuery.ColumnSet.AddColumns(additionalProperties);
            // The state filter applies to the folder rows only; the aggregate count requests built
            // above are not filtered.
            if (!includeInactive)
                rootSubFolderQuery.Where("statecode", ConditionOperator.Equal, (int)ace_folderState.Active);
            requests.FirstSubFoldersRequest = rootSubFolderQuery.AsRetrieveMultipleRequest();

            // Create the second query to return root favourite folders
            var favouriteQuery = new QueryExpression("ace_folder")
                .Select("ace_folderid", 
                        "ace_name",
                        "ace_parentfolderid", 
                        "statecode")
                .OrderBy("ace_name")
                    .Link("ace_favourite",
                        "ace_folderid",
                        "ace_folderid", 
                        l =>         
                        {
                            // Here the join is inner, so only folders the calling user has
                            // favourited are returned. The alias is the same "fav" as in the
                            // subfolder query, so callers read the favourite name under the same
                            // key.
                            l.Join(JoinOperator.Inner)
                                .Select("ace_name")
                                .Where("ownerid", ConditionOperator.EqualUserId);
                            l.EntityAlias = "fav";
                        });
            if (additionalProperties != null && additionalProperties.Length > 0)
                favouriteQuery.ColumnSet.AddColumns(additionalProperties);
            if (!includeInactive)
                favouriteQuery.Where("statecode", ConditionOperator.Equal, (int)ace_folderState.Active);
            requests.RootFoldersRequest = favouriteQuery.AsRetrieveMultipleRequest();

            // Expanded-folder requests are added only when at least one id is given. Otherwise
            // nothing in this method sets the Expanded properties, and they stay null.
            if (expandedFolderIds != null && expandedFolderIds.Count > 0)
                AddExpandedFolderIdsQuerys(requests, expandedFolderIds, additionalProperties);

            return requests;
        }

        #endregion Methods
    }
}
