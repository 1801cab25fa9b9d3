/*
 * Builds the Xrm SDK retrieve requests that load one record's folder tree. The requests are a
 * query for the top folders, a query for their direct children, and three aggregate FetchXML
 * counts: documents per top folder, documents per child folder, and grandchild folders per child
 * folder. CreateLoadRootFoldersRequests picks one of five private builders from HasParentFolder,
 * FolderPath and MetadataCache.IsCrm2011, then passes the result to the base helper for expanded
 * folders. CreateLoadAllFoldersRequests fills only a flat folder list and its document counts. The
 * FetchXML templates take the lookup attribute name as {0}, the record id as {1} and, in path
 * variants, the escaped folder name as {2}. No request is executed here.
 */
using ace_folder = ace.DocumentList.Engine.FolderHelper;
using ace_folderState = ace.DocumentList.Engine.FolderHelper.ace_folderEnums.ace_folder_statecode;
using ace.DocumentList.Engine.Helper;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;

namespace ace.DocumentList.Engine.QueryBuilder
{
    /// <summary>
    /// Works on ace_folder rows tied to the current record through the lookup attribute named by
    /// LookupLogicalName. HasParentFolder, FolderPath and LookupLogicalName are read from the base
    /// class each time a Create method runs, so their values at that moment decide which queries
    /// are built.
    /// </summary>
    public class RootFoldersFromEntityQueryBuilder : RootFoldersFromEntityQueryBuilderBase
    {

        /// <summary>
        /// Counts documents in the record's top-level folders. Each document is inner-joined to its
        /// folder, and that folder must carry the record id in lookup {0} and have no parent.
        /// Grouping by folder and statecode gives one row per folder and state: a folder with three
        /// documents in one state and one in another returns two rows, with counts 3 and 1. Folders
        /// without documents return no row.
        /// </summary>
        private const string STR_FETCHXML_DOCCOUNT_ROOTFOLDERS = @"
<fetch distinct='false' no-lock='true' mapping='logical' aggregate='true'>
	<entity name='ace_document'>
		<attribute name='ace_folderid' alias='ace_folderid' groupby='true' />
		<attribute name='statecode' alias='statecode' groupby='true' />
		<attribute name='ace_documentid' alias='ace_document_count' aggregate='count' />
		<link-entity name='ace_folder' to='ace_folderid' from='ace_folderid' link-type='inner' alias='ace_folder1'>
			<filter type='and'>
				<condition attribute='{0}' operator='eq' value='{1}' /> 
				<condition attribute='ace_parentfolderid' operator='null' /> 
			</filter>
		</link-entity>
	</entity>
</fetch>";
        /// <summary>
        /// Counts documents in first-level subfolders. ace_folder1 is the document's folder, and
        /// its parent ace_folder2 must be a top-level folder of the record. The subfolder itself is
        /// not tested against the lookup; it qualifies only through its parent.
        /// </summary>
        private const string STR_FETCHXML_DOCCOUNT_FIRSTSUBFOLDERS = @"
<fetch distinct='false' no-lock='true' mapping='logical' aggregate='true'>
	<entity name='ace_document'>
		<attribute name='ace_folderid' alias='ace_folderid' groupby='true' />
		<attribute name='statecode' alias='statecode' groupby='true' />
		<attribute name='ace_documentid' alias='ace_document_count' aggregate='count' />
		<link-entity name='ace_folder' to='ace_folderid' from='ace_folderid' link-type='inner' alias='ace_folder1'>
			<link-entity name='ace_folder' to='ace_parentfolderid' from='ace_folderid' link-type='inner' alias='ace_folder2'>
				<filter type='and'>
					<condition attribute='{0}' operator='eq' value='{1}' /> 
					<condition attribute='ace_parentfolderid' operator='null' /> 
				</filter>
			</link-entity>
		</link-entity>
	</entity>
</fetch>";
        /// <summary>
        /// Counts second-level folders. The counted folder's parent ace_folder1 must sit directly
        /// under ace_folder2, a top-level folder of the record. Grouping by ace_parentfolderid
        /// gives, for each first-level subfolder, how many children it has. There is no statecode
        /// filter or grouping, so folders in every state are counted.
        /// </summary>
        private const string STR_FETCHXML_FOLDERCOUNT_FIRSTSUBFOLDERS = @"
<fetch distinct='false' no-lock='true' mapping='logical' aggregate='true'>
	<entity name='ace_folder'>
		<attribute name='ace_parentfolderid' alias='ace_parentfolderid' groupby='true' />
		<attribute name='ace_folderid' alias='ace_subfolder_count' aggregate='count' />
		<link-entity name='ace_folder' to='ace_parentfolderid' from='ace_folderid' link-type='inner' alias='ace_folder1'>
			<link-entity name='ace_folder' to='ace_parentfolderid' from='ace_folderid' link-type='inner' alias='ace_folder2'>
				<filter type='and'>
					<condition attribute='{0}' operator='eq' value='{1}' /> 
					<condition attribute='ace_parentfolderid' operator='null' /> 
				</filter>
			</link-entity>
		</link-entity>
	</entity>
</fetch>";

        /// <summary>
        /// Path variant of the top-level document count. The folder treated as top is the one whose
        /// ace_name equals {2} and whose parent is a top-level folder of the record. FolderPath is
        /// matched with eq as a single folder name one level below the top, not split into
        /// segments.
        /// </summary>
        private const string STR_FETCHXML_DOCCOUNT_ROOTFOLDERS_WITHFOLDERPATH = @"
<fetch distinct='false' no-lock='true' mapping='logical' aggregate='true'>
	<entity name='ace_document'>
		<attribute name='ace_folderid' alias='ace_folderid' groupby='true' />
		<attribute name='statecode' alias='statecode' groupby='true' />
		<attribute name='ace_documentid' alias='ace_document_count' aggregate='count' />
		<link-entity name='ace_folder' to='ace_folderid' from='ace_folderid' link-type='inner' alias='ace_folder1'>
			<filter type='and'>
				<condition attribute='ace_name' operator='eq' value='{2}' /> 
			</filter>
			<link-entity name='ace_folder' to='ace_parentfolderid' from='ace_folderid' link-type='inner' alias='ace_folder2'>
				<filter type='and'>
					<condition attribute='{0}' operator='eq' value='{1}' /> 
					<condition attribute='ace_parentfolderid' operator='null' /> 
				</filter>
			</link-entity>
		</link-entity>
	</entity>
</fetch>";

        /// <summary>
        /// Path variant of the first-level document count. The document's folder must have a parent
        /// named {2} (ace_folder2), which in turn must sit under a top-level folder of the record
        /// (ace_folder3).
        /// </summary>
        private const string STR_FETCHXML_DOCCOUNT_FIRSTSUBFOLDERS_WITHFOLDERPATH = @"
<fetch distinct='false' no-lock='true' mapping='logical' aggregate='true'>
	<entity name='ace_document'>
		<attribute name='ace_folderid' alias='ace_folderid' groupby='true' />
		<attribute name='statecode' alias='statecode' groupby='true' />
		<attribute name='ace_documentid' alias='ace_document_count' aggregate='count' />
		<link-entity name='ace_folder' to='ace_folderid' from='ace_folderid' link-type='inner' alias='ace_folder1'>
			<link-entity name='ace_folder' to='ace_parentfolderid' from='ace_folderid' link-type='inner' alias='ace_folder2'>
				<filter type='and'>
					<condition attribute='ace_name' operator='eq' value='{2}' /> 
				</filter>
				<link-entity name='ace_folder' to='ace_parentfolderid' from='ace_folderid' link-type='inner' alias='ace_folder3'>
					<filter type='and'>
						<condition attribute='{0}' operator='eq' value='{1}' /> 
						<condition attribute='ace_parentfolderid' operator='null' /> 
					</filter>
				</link-entity>
			</link-entity>
		</link-entity>
	</entity>
</fetch>";
        /// <summary>
        /// Path variant of the grandchild folder count, one level deeper: counted folder, then its
        /// parent ace_folder1, then ace_folder2 named {2}, then ace_folder3, a top-level folder of
        /// the record. Results are grouped by ace_folder1.
        /// </summary>
        private const string STR_FETCHXML_FOLDERCOUNT_FIRSTSUBFOLDERS_WITHFOLDERPATH = @"
<fetch distinct='false' no-lock='true' mapping='logical' aggregate='true'>
	<entity name='ace_folder'>
		<attribute name='ace_parentfolderid' alias='ace_parentfolderid' groupby='true' />
		<attribute name='ace_folderid' alias='ace_subfolder_count' aggregate='count' />
		<link-entity name='ace_folder' to='ace_parentfolderid' from='ace_folderid' link-type='inner' alias='ace_folder1'>
			<link-entity name='ace_folder' to='ace_parentfolderid' from='ace_folderid' link-type='inner' alias='ace_folder2'>
				<filter type='and'>
					<condition attribute='ace_name' operator='eq' value='{2}' /> 
				</filter>
				<link-entity name='ace_folder' to='ace_parentfolderid' from='ace_folderid' link-type='inner' alias='ace_folder3'>
					<filter type='and'>
						<condition attribute='{0}' operator='eq' value='{1}' /> 
						<condition attribute='ace_parentfolderid' operator='null' /> 
					</filter>
				</link-entity>
			</link-entity>
		</link-entity>
	</entity>
</fetch>";

        /// <summary>
        /// Top-level document count for the parent-folder layout. The document's folder (alias
        /// root) must carry the record id in {0}, and its parent is outer-joined. The folder counts
        /// as top-level when the parent row is absent or has no value in {0}. These null tests sit
        /// in the entity-level filter with entityname so they act on the joined result; placed
        /// inside the outer link they would only limit which parent rows get joined.
        /// </summary>
        private const string STR_FETCHXML_DOCCOUNT_ROOTFOLDERS_FROMCHILD = @"
<fetch distinct='false' no-lock='true' mapping='logical' aggregate='true' >
	<entity name='ace_document'>
		<attribute name='ace_folderid' alias='ace_folderid' groupby='true' />
		<attribute name='statecode' alias='statecode' groupby='true' />
		<attribute name='ace_documentid' alias='ace_document_count' aggregate='count' />
		<link-entity name='ace_folder' from='ace_folderid' to='ace_folderid' link-type='inner' alias='root' >
			<link-entity name='ace_folder' from='ace_folderid' to='ace_parentfolderid' link-type='outer' alias='parent' />
		</link-entity>
		<filter type='and' >
			<condition entityname='root' attribute='{0}' operator='eq' value='{1}' />
			<filter type='or' >
				<condition entityname='parent' attribute='ace_folderid' operator='null' />
				<condition entityname='parent' attribute='{0}' operator='null' />
			</filter>
		</filter>
	</entity>
</fetch>";

        /// <summary>
        /// First-level document count for the parent-folder layout. The document's folder carries
        /// the record id. Its parent (root) must exist with some value in {0}. Root's own parent
        /// must be absent or have {0} empty. The not-null tests on root make that outer join behave
        /// like an inner join for this level.
        /// </summary>
        private const string STR_FETCHXML_DOCCOUNT_FIRSTSUBFOLDERS_FROMCHILD = @"
<fetch distinct='false' no-lock='true' mapping='logical' aggregate='true' >
	<entity name='ace_document'>
		<attribute name='ace_folderid' alias='ace_folderid' groupby='true' />
		<attribute name='statecode' alias='statecode' groupby='true' />
		<attribute name='ace_documentid' alias='ace_document_count' aggregate='count' />
		<link-entity name='ace_folder' to='ace_folderid' from='ace_folderid' link-type='inner' alias='ace_folder' >
			<link-entity name='ace_folder' from='ace_folderid' to='ace_parentfolderid' link-type='outer' alias='root' >
				<link-entity name='ace_folder' from='ace_folderid' to='ace_parentfolderid' link-type='outer' alias='parent' />
			</link-entity>
		</link-entity>
		<filter type='and' >
			<condition entityname='ace_folder' attribute='{0}' operator='eq' value='{1}' />
			<condition entityname='root' attribute='ace_folderid' operator='not-null' />
			<condition entityname='root' attribute='{0}' operator='not-null' />
			<filter type='or' >
				<condition entityname='parent' attribute='ace_folderid' operator='null' />
				<condition entityname='parent' attribute='{0}' operator='null' />
			</filter>
		</filter>
	</entity>
</fetch>";
        /// <summary>
        /// Grandchild folder count for the parent-folder layout. The counted folder's parent
        /// ace_folder1 carries the record id. ace_folder1's parent (root) is inner-joined and must
        /// have {0} set. Root's parent is outer-joined and must be missing or have {0} empty.
        /// Counts are grouped by ace_folder1.
        /// </summary>
        private const string STR_FETCHXML_FOLDERCOUNT_FIRSTSUBFOLDERS_FROMCHILD = @"
<fetch distinct='false' no-lock='true' mapping='logical' aggregate='true' >
	<entity name='ace_folder'>
		<attribute name='ace_parentfolderid' alias='ace_parentfolderid' groupby='true' />
		<attribute name='ace_folderid' alias='ace_subfolder_count' aggregate='count' />
		<link-entity name='ace_folder' to='ace_parentfolderid' from='ace_folderid' link-type='inner' alias='ace_folder1' >
			<link-entity name='ace_folder' from='ace_folderid' to='ace_parentfolderid' link-type='inner' alias='root' >
				<link-entity name='ace_folder' from='ace_folderid' to='ace_parentfolderid' link-type='outer' alias='parent' />
			</link-entity>
		</link-entity>
		<filter type='and' >
			<condition entityname='ace_folder1' attribute='{0}' operator='eq' value='{1}' />
			<condition entityname='root' attribute='ace_folderid' operator='not-null' />
			<condition entityname='root' attribute='{0}' operator='not-null' />
			<filter type='or' >
				<condition entityname='parent' attribute='ace_folderid' operator='null' />
				<condition entityname='parent' attribute='{0}' operator='null' />
			</filter>
		</filter>
	</entity>
</fetch>";

        /// <summary>
        /// Top-level document count used when MetadataCache.IsCrm2011 is true; it uses only inner
        /// joins and link-level filters. The document's folder carries the record id, and its
        /// parent must exist with {0} empty. A folder with no parent at all therefore yields no
        /// rows here, unlike the outer-join template.
        /// </summary>
        private const string STR_FETCHXML_DOCCOUNT_ROOTFOLDERS_FROMCHILD_2011 = @"
<fetch distinct='false' no-lock='true' mapping='logical' aggregate='true'>
	<entity name='ace_document'>
		<attribute name='ace_folderid' alias='ace_folderid' groupby='true' />
		<attribute name='statecode' alias='statecode' groupby='true' />
		<attribute name='ace_documentid' alias='ace_document_count' aggregate='count' />
		<link-entity name='ace_folder' to='ace_folderid' from='ace_folderid' link-type='inner' alias='ace_folder'>
			<filter type='and'>
				<condition attribute='{0}' operator='eq' value='{1}' /> 
			</filter>
			<link-entity name='ace_folder' to='ace_parentfolderid' from='ace_folderid' link-type='inner' alias='ace_folder1'>
				<filter type='and'>
					<condition attribute='{0}' operator='null' /> 
				</filter>
			</link-entity>
		</link-entity>
	</entity>
</fetch>";

        /// <summary>
        /// 2011 first-level document count. ace_folder2, the parent of the document's folder,
        /// carries the record id, and ace_folder3, its parent, must have {0} empty. ace_folder1
        /// itself is not tested against the lookup.
        /// </summary>
        private const string STR_FETCHXML_DOCCOUNT_FIRSTSUBFOLDERS_FROMCHILD_2011 = @"
<fetch distinct='false' no-lock='true' mapping='logical' aggregate='true'>
	<entity name='ace_document'>
		<attribute name='ace_folderid' alias='ace_folderid' groupby='true' />
		<attribute name='statecode' alias='statecode' groupby='true' />
		<attribute name='ace_documentid' alias='ace_document_count' aggregate='count' />
		<link-entity name='ace_folder' to='ace_folderid' from='ace_folderid' link-type='inner' alias='ace_folder1'>
			<link-entity name='ace_folder' to='ace_parentfolderid' from='ace_folderid' link-type='inner' alias='ace_folder2'>
				<filter type='and'>
					<condition attribute='{0}' operator='eq' value='{1}' /> 
				</filter>
				<link-entity name='ace_folder' to='ace_parentfolderid' from='ace_folderid' link-type='inner' alias='ace_folder3'>
					<filter type='and'>
						<condition attribute='{0}' operator='null' /> 
					</filter>
				</link-entity>
			</link-entity>
		</link-entity>
	</entity>
</fetch>";
        /// <summary>
        /// 2011 grandchild folder count. The chain runs from the counted folder to ace_folder1,
        /// then to ace_folder2 (which carries the record id), then to its parent aliased ace_folder
        /// (which must have {0} empty). Rows are grouped by ace_folder1.
        /// </summary>
        private const string STR_FETCHXML_FOLDERCOUNT_FIRSTSUBFOLDERS_FROMCHILD_2011 = @"
<fetch distinct='false' no-lock='true' mapping='logical' aggregate='true'>
	<entity name='ace_folder'>
		<attribute name='ace_parentfolderid' alias='ace_parentfolderid' groupby='true' />
		<attribute name='ace_folderid' alias='ace_subfolder_count' aggregate='count' />
		<link-entity name='ace_folder' to='ace_parentfolderid' from='ace_folderid' link-type='inner' alias='ace_folder1'>
			<link-entity name='ace_folder' to='ace_parentfolderid' from='ace_folderid' link-type='inner' alias='ace_folder2'>
				<filter type='and'>
					<condition attribute='{0}' operator='eq' value='{1}' /> 
				</filter>
				<link-entity name='ace_folder' to='ace_parentfolderid' from='ace_folderid' link-type='inner' alias='ace_folder'>
					<filter type='and'>
						<condition attribute='{0}' operator='null' /> 
					</filter>
				</link-entity>
			</link-entity>
		</link-entity>
	</entity>
</fetch>";

        /// <summary>
        /// Path variant for the parent-folder layout. Counts documents directly in any folder named
        /// {2} that carries the record id, with no check on where that folder sits in the tree.
        /// </summary>
        private const string STR_FETCHXML_DOCCOUNT_ROOTFOLDERS_FROMCHILD_WITHFOLDERPATH = @"
<fetch distinct='false' no-lock='true' mapping='logical' aggregate='true'>
	<entity name='ace_document'>
		<attribute name='ace_folderid' alias='ace_folderid' groupby='true' />
		<attribute name='statecode' alias='statecode' groupby='true' />
		<attribute name='ace_documentid' alias='ace_document_count' aggregate='count' />
		<link-entity name='ace_folder' to='ace_folderid' from='ace_folderid' link-type='inner' alias='ace_folder'>
			<filter type='and'>
				<condition attribute='ace_name' operator='eq' value='{2}' />
				<condition attribute='{0}' operator='eq' value='{1}' /> 
			</filter>
		</link-entity>
	</entity>
</fetch>";

        /// <summary>
        /// Counts documents in folders whose parent is named {2} and carries the record id. The
        /// document's own folder is not tested against the lookup.
        /// </summary>
        private const string STR_FETCHXML_DOCCOUNT_FIRSTSUBFOLDERS_FROMCHILD_WITHFOLDERPATH = @"
<fetch distinct='false' no-lock='true' mapping='logical' aggregate='true'>
	<entity name='ace_document'>
		<attribute name='ace_folderid' alias='ace_folderid' groupby='true' />
		<attribute name='statecode' alias='statecode' groupby='true' />
		<attribute name='ace_documentid' alias='ace_document_count' aggregate='count' />
		<link-entity name='ace_folder' to='ace_folderid' from='ace_folderid' link-type='inner' alias='ace_folder1'>
			<link-entity name='ace_folder' to='ace_parentfolderid' from='ace_folderid' link-type='inner' alias='ace_folder2'>
				<filter type='and'>
					<condition attribute='ace_name' operator='eq' value='{2}' /> 
					<condition attribute='{0}' operator='eq' value='{1}' />
				</filter>
			</link-entity>
		</link-entity>
	</entity>
</fetch>";

        /// <summary>
        /// Counts folders whose parent ace_folder1 sits under a folder named {2} that carries the
        /// record id. Results are grouped by ace_folder1, giving each first-level subfolder its
        /// child count.
        /// </summary>
        private const string STR_FETCHXML_FOLDERCOUNT_FIRSTSUBFOLDERS_FROMCHILD_WITHFOLDERPATH = @"
<fetch distinct='false' no-lock='true' mapping='logical' aggregate='true'>
	<entity name='ace_folder'>
		<attribute name='ace_parentfolderid' alias='ace_parentfolderid' groupby='true' />
		<attribute name='ace_folderid' alias='ace_subfolder_count' aggregate='count' />
		<link-entity name='ace_folder' to='ace_parentfolderid' from='ace_folderid' link-type='inner' alias='ace_folder1'>
			<link-entity name='ace_folder' to='ace_parentfolderid' from='ace_folderid' link-type='inner' alias='ace_folder2'>
				<filter type='and'>
					<condition attribute='ace_name' operator='eq' value='{2}' /> 
					<condition attribute='{0}' operator='eq' value='{1}' /> 
				</filter>
			</link-entity>
		</link-entity>
	</entity>
</fetch>";

        /// <summary>
        /// Counts documents per folder and state for every folder carrying the record id, at any
        /// depth. CreateLoadAllFoldersRequests uses it as its only count.
        /// </summary>
        private const string STR_FETCHXML_DOCCOUNT_FOLDERS = @"
		<fetch distinct='false' no-lock='true' mapping='logical' aggregate='true'>
			<entity name='ace_document'>
				<attribute name='ace_folderid' alias='ace_folderid' groupby='true' />
				<attribute name='statecode' alias='statecode' groupby='true' />
				<attribute name='ace_documentid' alias='ace_document_count' aggregate='count' />
				<link-entity name='ace_folder' to='ace_folderid' from='ace_folderid' link-type='inner' alias='ace_folder1'>
					<filter type='and'>
						<condition attribute='{0}' operator='eq' value='{1}' /> 
					</filter>
				</link-entity>
			</entity>
		</fetch>";


        /// <summary>
        /// The cache is handed to the base class; its IsCrm2011 flag later selects the 2011
        /// builder.
        /// </summary>
        public RootFoldersFromEntityQueryBuilder(MetadataCache metadataCache)
            : base(metadataCache)
        {
        }


        /// <summary>
        /// Chooses the tree layout. With HasParentFolder, a record's top folders are those whose
        /// parent is missing or has an empty lookup; otherwise they are folders with no parent. A
        /// non-empty FolderPath replaces the top with a folder of that name. For example,
        /// HasParentFolder false with FolderPath "Contracts" goes to
        /// GetRootFoldersRequestsWithPath. currentEntity must not be null, because every branch
        /// reads its Id.
        /// </summary>
        public override LoadRootFoldersRequests CreateLoadRootFoldersRequests(
            EntityReference currentEntity,
            bool includeInactive,
            List<Guid> expandedFolderIds,
            String[] additionalAttributes)
        {
            // Every branch below assigns this, so it is set before the expanded-folder step.
            LoadRootFoldersRequests requests = null;

            if (HasParentFolder)
            {
                if (!String.IsNullOrEmpty(FolderPath))
                {
                    requests = GetRootFoldersFromChildRequestsWithPath(currentEntity.Id, includeInactive, additionalAttributes);
                }
                else
                {
                    // The 2011 builder uses no conditions that name link aliases in the top-level
                    // criteria. It expresses the parent tests with inner joins and link criteria
                    // instead, which drops folders that have no parent at all.
                    if (MetadataCache.IsCrm2011)
                        requests = GetRootFoldersFromChildRequests2011(currentEntity.Id, includeInactive, additionalAttributes);
                    else
                        requests = GetRootFoldersFromChildRequests(currentEntity.Id, includeInactive, additionalAttributes);
                }
            }
            else
            {
                if (!String.IsNullOrEmpty(FolderPath))
                {
                    requests = GetRootFoldersRequestsWithPath(currentEntity.Id, includeInactive, additionalAttributes);
                }
                else
                {
                    requests = GetRootFoldersRequests(currentEntity.Id, includeInactive, additionalAttributes);
                }
            }


            // A null or empty list skips this step. The helper receives the requests object built
            // above, so it has to run after the branch.
            if (expandedFolderIds != null && expandedFolderIds.Count > 0)
            {
                AddExpandedFolderIdsQuerys(requests, expandedFolderIds, additionalAttributes);
            }

            return requests;
        }

        /// <summary>
        /// Builds requests for every folder of the record regardless of depth: one document count
        /// over all of them and one folder query. The first-level and grandchild requests are not
        /// assigned here.
        /// </summary>
        public override LoadRootFoldersRequests CreateLoadAllFoldersRequests(
            EntityReference currentEntity,
            bool includeInactive,
            String[] additionalAttributes)
        {

            // Only RootDocCountRequest and RootFoldersRequest are set on this object.
            LoadRootFoldersRequests requests = new LoadRootFoldersRequests();



            // "D" gives 32 hex digits in 8-4-4-4-12 groups, hyphenated and without braces; this is
            // the text placed into {1}.
            string entityIdAsString = currentEntity.Id.ToString("D");

            {
                requests.RootDocCountRequest = new RetrieveMultipleRequest()
                {
                    Query = new FetchExpression(String.Format(RootFoldersFromEntityQueryBuilder.STR_FETCHXML_DOCCOUNT_FOLDERS, LookupLogicalName, entityIdAsString))
                };

                // Returns every folder whose lookup holds the record id, at any depth, ordered by
                // ace_folderId rather than by name. The lookup column is selected alongside id,
                // name, parent and state.
                var folders = new QueryExpression(ace_folder.EntityLogicalName)
                    .Select(
                        ace_folder.Fields.ace_folderId,
                        ace_folder.Fields.ace_name,
                        ace_folder.Fields.ace_ParentFolderId,
                        ace_folder.Fields.StateCode,
                        LookupLogicalName)
                    .Where(
                        LookupLogicalName,
                        ConditionOperator.Equal,
                        currentEntity.Id)
                    .OrderBy(ace_folder.Fields.ace_folderId);

                // Extra columns from additionalAttributes are appended; null or empty adds
                // nothing.
                if (additionalAttributes != null && additionalAttributes.Length > 0)
                {
                    folders.ColumnSet.AddColumns(additionalAttributes);
                }
                // Only folder rows are filtered by state. The document count above has no state
                // filter and groups by statecode instead.
                if (!includeInactive)
                {
                    folders
                    .Where(
                        ace_folder.Fields.StateCode,
                        ConditionOperator.Equal,
                        (int)ace_folderState.Active);
                }

                // Left outer join to ace_favourite on the folder id, so folders without a
                // favourite still return. The EqualUserId condition limits joined favourites to
                // those owned by the calling user. The alias fav prefixes the returned columns,
                // for example fav.ace_name.
                folders.Link(
                    ace_favourite.EntityLogicalName,
                    ace_folder.Fields.ace_folderId,
                    ace_favourite.Fields.ace_folderid,
                    l =>
                    {
                        l.Select(
                            ace_folder.Fields.ace_name)
                        .Join(JoinOperator.LeftOuter)
                        .Where(
                            ace_folder.Fields.ownerid,
                            ConditionOperator.EqualUserId);
                        l.EntityAlias = "fav";
                    });

                // Only wraps the query in a RetrieveMultipleRequest; nothing is sent.
                requests.RootFoldersRequest = folders.AsRetrieveMultipleRequest();
            }
            return requests;
        }





        /// <summary>
        /// Plain layout. Top folders are the record's folders with no parent, and first subfolders
        /// are their direct children. All five requests are filled: three FetchXML counts and two
        /// QueryExpression folder lists.
        /// </summary>
        private LoadRootFoldersRequests GetRootFoldersRequests(
            Guid entityId,
            bool includeInactive,
            params string[] additionalProperties)
        {

            LoadRootFoldersRequests requests = new LoadRootFoldersRequests();

            string entityIdAsString = entityId.ToString("D");

            // Documents per top folder and statecode.
            requests.RootDocCountRequest = new RetrieveMultipleRequest()
            {
                Query = new FetchExpression(String.Format(RootFoldersFromEntityQueryBuilder.STR_FETCHXML_DOCCOUNT_ROOTFOLDERS, LookupLogicalName, entityIdAsString))
            };

            // Documents per first-level subfolder and statecode.
            requests.FirstSubDocCountRequest = new RetrieveMultipleRequest()
            {
                Query = new FetchExpression(String.Format(RootFoldersFromEntityQueryBuilder.STR_FETCHXML_DOCCOUNT_FIRSTSUBFOLDERS, LookupLogicalName, entityIdAsString))
            };

            // Number of child folders under each first-level subfolder.
            requests.SecondSubFolderCountRequest = new RetrieveMultipleRequest()
            {
                Query = new FetchExpression(String.Format(RootFoldersFromEntityQueryBuilder.STR_FETCHXML_FOLDERCOUNT_FIRSTSUBFOLDERS, LookupLogicalName, entityIdAsString))
            };

            // First-level subfolders, ordered by name. Each folder is linked through its id and
            // parent-folder attributes to an ace_folder row that must carry the record id and have
            // no parent. The subfolder row itself is not tested against the lookup.
            var firstSubFolderQuery = new QueryExpression(ace_folder.EntityLogicalName)
                  .Select(
                      ace_folder.Fields.ace_folderId,
                      ace_folder.Fields.ace_name,
                      ace_folder.Fields.ace_ParentFolderId,
                      ace_folder.Fields.StateCode,
                      LookupLogicalName)
                  .OrderBy(ace_folder.Fields.ace_name)
                  .Link(
                        ace_folder.EntityLogicalName,
                        ace_folder.Fields.ace_folderId,
                        ace_folder.Fields.ace_ParentFolderId,
                        l =>
                        {
                            l.Where(
                                LookupLogicalName,
                                ConditionOperator.Equal,
                                entityId)
                            .Where(
                                ace_folder.Fields.ace_ParentFolderId,
                                ConditionOperator.Null);
                        })
                  .Link(
                        ace_favourite.EntityLogicalName,
                        ace_folder.Fields.ace_folderId,
                        ace_favourite.Fields.ace_folderid,
                        l =>
                        {
                            // Same favourite outer join as the other folder lists: the current
                            // user's favourite only, returned under alias fav.
                            l.Select(
                                ace_folder.Fields.ace_name)
                            .Join(JoinOperator.LeftOuter)
                            .Where(
                                ace_folder.Fields.ownerid,
                                ConditionOperator.EqualUserId);
                            l.EntityAlias = "fav";
                        });

            if (additionalProperties != null && additionalProperties.Length > 0)
            {
                firstSubFolderQuery.ColumnSet.AddColumns(additionalProperties);
            }

            // The state filter applies to the subfolder rows only; the linked top folder is not
            // filtered by state.
            if (!includeInactive)
            {
                firstSubFolderQuery.Where(
                    ace_folder.Fields.StateCode,
                    ConditionOperator.Equal,
                    (int)ace_folderState.Active);
            }

            requests.FirstSubFoldersRequest = firstSubFolderQuery.AsRetrieveMultipleRequest();

            // Top folders: the record's folders with no parent, ordered by name, with the current
            // user's favourite outer-joined under alias fav.
            var rootFoldersQuery = new QueryExpression(ace_folder.EntityLogicalName)
                .Select(
                    ace_folder.Fields.ace_folderId,
                    ace_folder.Fields.ace_name,
                    ace_folder.Fields.ace_ParentFolderId,
                    ace_folder.Fields.StateCode,
                    LookupLogicalName
                )
                .Where(
                    LookupLogicalName,
                    ConditionOperator.Equal,
                    entityId
                )
                .Where(
                    ace_folder.Fields.ace_ParentFolderId,
                    ConditionOperator.Null
                )
                .OrderBy(ace_folder.Fields.ace_name)
                .Link(
                    ace_favourite.EntityLogicalName,
                    ace_folder.Fields.ace_folderId,
                    ace_favourite.Fields.ace_folderid,
                    l =>
                    {
                        l.Select(
                            ace_folder.Fields.ace_name)
                        .Join(JoinOperator.LeftOuter)
                        .Where(
                            ace_folder.Fields.ownerid,
                            ConditionOperator.EqualUserId);
                        l.EntityAlias = "fav";
                    });
            // Added columns must exist on ace_folder, since they go onto the primary entity's
            // column set.
            if (additionalProperties != null && additionalProperties.Length > 0)
            {
                rootFoldersQuery.ColumnSet.AddColumns(additionalProperties);
            }
            if (!includeInactive)
            {
                rootFoldersQuery.Where(
                    ace_folder.Fields.StateCode,
                    ConditionOperator.Equal,
                    (int)ace_folderState.Active);
            }

            requests.RootFoldersRequest = rootFoldersQuery.AsRetrieveMultipleRequest();

            // Every request property set here refers to its own query object; none is shared
            // between requests.
            return requests;
        }



        /// <summary>
        /// Path layout without parent folders. The folder named FolderPath that sits directly under
        /// a top-level folder of the record acts as the root, and its children are the first
        /// subfolders. Neither folder query joins favourites.
        /// </summary>
        private LoadRootFoldersRequests GetRootFoldersRequestsWithPath(
            Guid rootObjectId,
            bool includeInactive,
            params string[] additionalProperties)
        {

            LoadRootFoldersRequests requests = new LoadRootFoldersRequests();

            string entityIdAsString = rootObjectId.ToString("D");
            // SecurityElement.Escape replaces <, >, &, " and ' with XML entities. A name such as
            // R&D becomes R&amp;D, and an apostrophe cannot close the single-quoted value
            // attribute. The QueryExpression conditions below take FolderPath unescaped, because
            // they carry values rather than XML text.
            string folderPathAsString = SecurityElement.Escape(FolderPath);

            requests.RootDocCountRequest = new RetrieveMultipleRequest()
            {
                Query = new FetchExpression(String.Format(RootFoldersFromEntityQueryBuilder.STR_FETCHXML_DOCCOUNT_ROOTFOLDERS_WITHFOLDERPATH, LookupLogicalName, entityIdAsString, folderPathAsString))
            };

            requests.FirstSubDocCountRequest = new RetrieveMultipleRequest()
            {
                Query = new FetchExpression(String.Format(RootFoldersFromEntityQueryBuilder.STR_FETCHXML_DOCCOUNT_FIRSTSUBFOLDERS_WITHFOLDERPATH, LookupLogicalName, entityIdAsString, folderPathAsString))
            };

            requests.SecondSubFolderCountRequest = new RetrieveMultipleRequest()
            {
                Query = new FetchExpression(String.Format(RootFoldersFromEntityQueryBuilder.STR_FETCHXML_FOLDERCOUNT_FIRSTSUBFOLDERS_WITHFOLDERPATH, LookupLogicalName, entityIdAsString, folderPathAsString))
            };

            // Unlike the plain builder, this query does not select the lookup column.
            var firstSubFolderQuery = new QueryExpression(ace_folder.EntityLogicalName)
                  .Select(
                      ace_folder.Fields.ace_folderId,
                      ace_folder.Fields.ace_name,
                      ace_folder.Fields.ace_ParentFolderId,
                      ace_folder.Fields.StateCode)
                  .OrderBy(ace_folder.Fields.ace_name);

            if (additionalProperties != null && additionalProperties.Length > 0)
            {
                firstSubFolderQuery.ColumnSet.AddColumns(additionalProperties);
            }

            if (!includeInactive)
            {
                firstSubFolderQuery.Where(
                    ace_folder.Fields.StateCode,
                    ConditionOperator.Equal,
                    (int)ace_folderState.Active);
            }

            // AddLink(entity, from, to) joins the subfolder's ace_ParentFolderId to the linked
            // folder's id, so this link is the subfolder's parent, which must be named FolderPath.
            var namedParentLink = firstSubFolderQuery.AddLink(
                ace_folder.EntityLogicalName,
                ace_folder.Fields.ace_ParentFolderId,
                ace_folder.Fields.ace_folderId);

            namedParentLink.LinkCriteria.AddCondition(
                ace_folder.Fields.ace_name,
                ConditionOperator.Equal,
                FolderPath);

            // Second hop: the named folder's parent must carry the record id and have no parent,
            // which makes it a top-level folder. If several top-level folders each hold a child
            // named FolderPath, all of those children qualify.
            var topLevelFolderLink = namedParentLink.AddLink(
                ace_folder.EntityLogicalName,
                ace_folder.Fields.ace_ParentFolderId,
                ace_folder.Fields.ace_folderId);

            topLevelFolderLink.LinkCriteria.AddCondition(
                LookupLogicalName,
                ConditionOperator.Equal,
                rootObjectId);

            topLevelFolderLink.LinkCriteria.AddCondition(
                ace_folder.Fields.ace_ParentFolderId,
                ConditionOperator.Null);

            requests.FirstSubFoldersRequest = firstSubFolderQuery.AsRetrieveMultipleRequest();


            // Root rows are the folders named FolderPath directly under a top-level folder of the
            // record. No sort order is applied.
            var rootFoldersQuery = new QueryExpression(ace_folder.EntityLogicalName)
                .Select(
                    ace_folder.Fields.ace_folderId,
                    ace_folder.Fields.ace_name,
                    ace_folder.Fields.ace_ParentFolderId,
                    ace_folder.Fields.StateCode
                )
                .Where(
                    ace_folder.Fields.ace_name,
                    ConditionOperator.Equal,
                    FolderPath
                );

            if (additionalProperties != null && additionalProperties.Length > 0)
            {
                rootFoldersQuery.ColumnSet.AddColumns(additionalProperties);
            }

            // Same two conditions as the subfolder query's second hop, applied here one level
            // higher.
            var rootLink = rootFoldersQuery.AddLink(
                ace_folder.EntityLogicalName,
                ace_folder.Fields.ace_ParentFolderId,
                ace_folder.Fields.ace_folderId);

            rootLink.LinkCriteria.AddCondition(
                LookupLogicalName,
                ConditionOperator.Equal,
                rootObjectId);

            rootLink.LinkCriteria.AddCondition(
                ace_folder.Fields.ace_ParentFolderId,
                ConditionOperator.Null);

            // The state filter covers only the named folders, not their top-level parent.
            if (!includeInactive)
            {
                rootFoldersQuery.Where(
                    ace_folder.Fields.StateCode,
                    ConditionOperator.Equal,
                    (int)ace_folderState.Active);
            }
            requests.RootFoldersRequest = rootFoldersQuery.AsRetrieveMultipleRequest();
            return requests;
        }


        /// <summary>
        /// Parent-folder layout on platforms other than 2011. A folder of the record is top-level
        /// when its parent is missing or has an empty lookup, so a folder placed under a folder not
        /// tied through this lookup still appears at the top.
        /// </summary>
        private LoadRootFoldersRequests GetRootFoldersFromChildRequests(
            Guid entityId,
            bool includeInactive,
            params string[] additionalProperties)
        {
            LoadRootFoldersRequests requests = new LoadRootFoldersRequests();

            string entityIdAsString = entityId.ToString("D");

            requests.RootDocCountRequest = new RetrieveMultipleRequest()
            {
                Query = new FetchExpression(String.Format(RootFoldersFromEntityQueryBuilder.STR_FETCHXML_DOCCOUNT_ROOTFOLDERS_FROMCHILD, LookupLogicalName, entityIdAsString))
            };

            requests.FirstSubDocCountRequest = new RetrieveMultipleRequest()
            {
                Query = new FetchExpression(String.Format(RootFoldersFromEntityQueryBuilder.STR_FETCHXML_DOCCOUNT_FIRSTSUBFOLDERS_FROMCHILD, LookupLogicalName, entityIdAsString))
            };

            requests.SecondSubFolderCountRequest = new RetrieveMultipleRequest()
            {
                Query = new FetchExpression(String.Format(RootFoldersFromEntityQueryBuilder.STR_FETCHXML_FOLDERCOUNT_FIRSTSUBFOLDERS_FROMCHILD, LookupLogicalName, entityIdAsString))
            };

            // Subfolder rows must carry the record id themselves; their parent is tested through
            // the links below.
            var firstSubFolderQuery = new QueryExpression(ace_folder.EntityLogicalName)
                .Select(
                    ace_folder.Fields.ace_folderId,
                    ace_folder.Fields.ace_name,
                    ace_folder.Fields.ace_ParentFolderId,
                    ace_folder.Fields.StateCode,
                    LookupLogicalName
                )
                .Where(
                    LookupLogicalName,
                    ConditionOperator.Equal,
                    entityId
                )
                .OrderBy(ace_folder.Fields.ace_name);

            if (additionalProperties != null && additionalProperties.Length > 0)
            {
                firstSubFolderQuery.ColumnSet.AddColumns(additionalProperties);
            }
            // root is the folder's parent and parent is root's parent. Both are left outer joins,
            // so a missing row shows up as nulls that the criteria below can test.
            var rootLink = firstSubFolderQuery.AddLink(ace_folder.EntityLogicalName, ace_folder.Fields.ace_ParentFolderId, ace_folder.Fields.ace_folderId, JoinOperator.LeftOuter);
            rootLink.EntityAlias = "root";
            var parentLink = rootLink.AddLink(ace_folder.EntityLogicalName, ace_folder.Fields.ace_ParentFolderId, ace_folder.Fields.ace_folderId, JoinOperator.LeftOuter);
            parentLink.EntityAlias = "parent";

            // AddFilter nests this OR group inside the default AND criteria. It keeps rows whose
            // grandparent is missing or has an empty lookup.
            var criteriaFilterExpression = firstSubFolderQuery.Criteria.AddFilter(LogicalOperator.Or);
            criteriaFilterExpression.AddCondition(
                parentLink.EntityAlias,
                ace_folder.Fields.ace_folderId,
                ConditionOperator.Null);
            criteriaFilterExpression.AddCondition(
                parentLink.EntityAlias,
                LookupLogicalName,
                ConditionOperator.Null);
            // root must exist and carry the same record id, so the folder is a direct child of a
            // top-level folder. Example: A (record R, no parent) and B (record R, parent A). B
            // matches, with root A and no parent row. A fails because its root is missing.
            firstSubFolderQuery.Criteria.AddCondition(
                    rootLink.EntityAlias,
                    ace_folder.Fields.ace_folderId,
                    ConditionOperator.NotNull);
            firstSubFolderQuery.Criteria.AddCondition(
                    rootLink.EntityAlias,
                    LookupLogicalName,
                    ConditionOperator.Equal,
                    entityId);
            if (!includeInactive)
            {
                firstSubFolderQuery.Where(
                    ace_folder.Fields.StateCode,
                    ConditionOperator.Equal,
                    (int)ace_folderState.Active);
            }

            requests.FirstSubFoldersRequest = firstSubFolderQuery.AsRetrieveMultipleRequest();


            // Top folders: the record's folders, ordered by name, with the parent outer-joined
            // under alias parent.
            var rootFoldersQuery = new QueryExpression(ace_folder.EntityLogicalName)
                .Select(
                    ace_folder.Fields.ace_folderId,
                    ace_folder.Fields.ace_name,
                    ace_folder.Fields.ace_ParentFolderId,
                    ace_folder.Fields.StateCode,
                    LookupLogicalName
                )
                .Where(
                    LookupLogicalName,
                    ConditionOperator.Equal,
                    entityId
                )
                .OrderBy(ace_folder.Fields.ace_name);

            if (additionalProperties != null && additionalProperties.Length > 0)
            {
                rootFoldersQuery.ColumnSet.AddColumns(additionalProperties);
            }

            var rootParentLink = rootFoldersQuery.AddLink(
                ace_folder.EntityLogicalName,
                ace_folder.Fields.ace_ParentFolderId,
                ace_folder.Fields.ace_folderId,
                JoinOperator.LeftOuter);
            rootParentLink.EntityAlias = "parent";

            // Kept when the parent row is missing or the parent's lookup is empty. For example,
            // folder A of record R under a folder P with an empty lookup counts as top-level.
            var rootFoldersFilter = rootFoldersQuery.Criteria.AddFilter(LogicalOperator.Or);
            rootFoldersFilter.AddCondition(rootParentLink.EntityAlias, ace_folder.Fields.ace_folderId, ConditionOperator.Null);
            rootFoldersFilter.AddCondition(rootParentLink.EntityAlias, LookupLogicalName, ConditionOperator.Null);

            if (!includeInactive)
            {
                rootFoldersQuery.Where(
                    ace_folder.Fields.StateCode,
                    ConditionOperator.Equal,
                    (int)ace_folderState.Active);
            }

            requests.RootFoldersRequest = rootFoldersQuery.AsRetrieveMultipleRequest();

            return requests;
        }


        /// <summary>
        /// Same layout as GetRootFoldersFromChildRequests, built only from inner joins and link
        /// criteria. A folder with no parent fails these joins and does not appear. Top and
        /// first-level tests rely on an ancestor whose lookup is empty.
        /// </summary>
        private LoadRootFoldersRequests GetRootFoldersFromChildRequests2011(
            Guid entityId,
            bool includeInactive,
            params string[] additionalProperties)
        {
            LoadRootFoldersRequests requests = new LoadRootFoldersRequests();

            string entityIdAsString = entityId.ToString("D");

            requests.RootDocCountRequest = new RetrieveMultipleRequest()
            {
                Query = new FetchExpression(String.Format(RootFoldersFromEntityQueryBuilder.STR_FETCHXML_DOCCOUNT_ROOTFOLDERS_FROMCHILD_2011, LookupLogicalName, entityIdAsString))
            };

            requests.FirstSubDocCountRequest = new RetrieveMultipleRequest()
            {
                Query = new FetchExpression(String.Format(RootFoldersFromEntityQueryBuilder.STR_FETCHXML_DOCCOUNT_FIRSTSUBFOLDERS_FROMCHILD_2011, LookupLogicalName, entityIdAsString))
            };

            requests.SecondSubFolderCountRequest = new RetrieveMultipleRequest()
            {
                Query = new FetchExpression(String.Format(RootFoldersFromEntityQueryBuilder.STR_FETCHXML_FOLDERCOUNT_FIRSTSUBFOLDERS_FROMCHILD_2011, LookupLogicalName, entityIdAsString))
            };

            var firstSubFolderQuery = new QueryExpression(ace_folder.EntityLogicalName)
                .Select(
                    ace_folder.Fields.ace_folderId,
                    ace_folder.Fields.ace_name,
                    ace_folder.Fields.ace_ParentFolderId,
                    ace_folder.Fields.StateCode,
                    LookupLogicalName
                )
                .Where(
                    LookupLogicalName,
                    ConditionOperator.Equal,
                    entityId
                )
                .OrderBy(ace_folder.Fields.ace_name);

            if (additionalProperties != null && additionalProperties.Length > 0)
            {
                firstSubFolderQuery.ColumnSet.AddColumns(additionalProperties);
            }

            // Two inner hops: first the folder's parent, then the grandparent, which must have an
            // empty lookup. The middle folder is not tested here against the record id.
            firstSubFolderQuery
                .AddLink(ace_folder.EntityLogicalName, ace_folder.Fields.ace_ParentFolderId, ace_folder.Fields.ace_folderId, JoinOperator.Inner)
                .AddLink(ace_folder.EntityLogicalName, ace_folder.Fields.ace_ParentFolderId, ace_folder.Fields.ace_folderId, JoinOperator.Inner)
                .LinkCriteria.AddCondition(LookupLogicalName, ConditionOperator.Null);

            if (!includeInactive)
            {
                firstSubFolderQuery.Where(
                    ace_folder.Fields.StateCode,
                    ConditionOperator.Equal,
                    (int)ace_folderState.Active);
            }

            requests.FirstSubFoldersRequest = firstSubFolderQuery.AsRetrieveMultipleRequest();


            var rootFoldersQuery = new QueryExpression(ace_folder.EntityLogicalName)
                .Select(
                    ace_folder.Fields.ace_folderId,
                    ace_folder.Fields.ace_name,
                    ace_folder.Fields.ace_ParentFolderId,
                    ace_folder.Fields.StateCode,
                    LookupLogicalName
                )
                .Where(
                    LookupLogicalName,
                    ConditionOperator.Equal,
                    entityId
                )
                .OrderBy(ace_folder.Fields.ace_name);

            if (additionalProperties != null && additionalProperties.Length > 0)
            {
                rootFoldersQuery.ColumnSet.AddColumns(additionalProperties);
            }

            // One inner hop to the parent, which must have an empty lookup.
            rootFoldersQuery
                .AddLink(ace_folder.EntityLogicalName, ace_folder.Fields.ace_ParentFolderId, ace_folder.Fields.ace_folderId, JoinOperator.Inner)
                .LinkCriteria.AddCondition(LookupLogicalName, ConditionOperator.Null);

            if (!includeInactive)
            {
                rootFoldersQuery.Where(
                    ace_folder.Fields.StateCode,
                    ConditionOperator.Equal,
                    (int)ace_folderState.Active);
            }

            requests.RootFoldersRequest = rootFoldersQuery.AsRetrieveMultipleRequest();


            return requests;
        }

        /// <summary>
        /// Path layout with parent folders. The root is any folder of the record named FolderPath,
        /// wherever it sits, and the first subfolders are its direct children. No favourite join is
        /// added.
        /// </summary>
        private LoadRootFoldersRequests GetRootFoldersFromChildRequestsWithPath(
            Guid entityId,
            bool includeInactive,
            params string[] additionalProperties)
        {

            LoadRootFoldersRequests requests = new LoadRootFoldersRequests();

            string entityIdAsString = entityId.ToString("D");
            string folderPathAsString = SecurityElement.Escape(FolderPath);

            requests.RootDocCountRequest = new RetrieveMultipleRequest()
            {
                Query = new FetchExpression(String.Format(RootFoldersFromEntityQueryBuilder.STR_FETCHXML_DOCCOUNT_ROOTFOLDERS_FROMCHILD_WITHFOLDERPATH, LookupLogicalName, entityIdAsString, folderPathAsString))
            };

            requests.FirstSubDocCountRequest = new RetrieveMultipleRequest()
            {
                Query = new FetchExpression(String.Format(RootFoldersFromEntityQueryBuilder.STR_FETCHXML_DOCCOUNT_FIRSTSUBFOLDERS_FROMCHILD_WITHFOLDERPATH, LookupLogicalName, entityIdAsString, folderPathAsString))
            };

            requests.SecondSubFolderCountRequest = new RetrieveMultipleRequest()
            {
                Query = new FetchExpression(String.Format(RootFoldersFromEntityQueryBuilder.STR_FETCHXML_FOLDERCOUNT_FIRSTSUBFOLDERS_FROMCHILD_WITHFOLDERPATH, LookupLogicalName, entityIdAsString, folderPathAsString))
            };

            var firstSubFolderQuery = new QueryExpression(ace_folder.EntityLogicalName)
                  .Select(
                      ace_folder.Fields.ace_folderId,
                      ace_folder.Fields.ace_name,
                      ace_folder.Fields.ace_ParentFolderId,
                      ace_folder.Fields.StateCode,
                      LookupLogicalName)
                  .OrderBy(ace_folder.Fields.ace_name);

            if (additionalProperties != null && additionalProperties.Length > 0)
            {
                firstSubFolderQuery.ColumnSet.AddColumns(additionalProperties);
            }

            if (!includeInactive)
            {
                firstSubFolderQuery.Where(
                    ace_folder.Fields.StateCode,
                    ConditionOperator.Equal,
                    (int)ace_folderState.Active);
            }

            // The parent link must be named FolderPath and carry the record id. The subfolder
            // itself is not tested against the lookup.
            var parentLink = firstSubFolderQuery.AddLink(
                ace_folder.EntityLogicalName,
                ace_folder.Fields.ace_ParentFolderId,
                ace_folder.Fields.ace_folderId);

            parentLink.LinkCriteria.AddCondition(
                ace_folder.Fields.ace_name,
                ConditionOperator.Equal,
                FolderPath);

            parentLink.LinkCriteria.AddCondition(
                LookupLogicalName,
                ConditionOperator.Equal,
                entityId);

            requests.FirstSubFoldersRequest = firstSubFolderQuery.AsRetrieveMultipleRequest();

            // Both conditions apply to the primary folder row, so its position in the tree is not
            // checked, and no sort order is applied.
            var rootFoldersQuery = new QueryExpression(ace_folder.EntityLogicalName)
                .Select(
                    ace_folder.Fields.ace_folderId,
                    ace_folder.Fields.ace_name,
                    ace_folder.Fields.ace_ParentFolderId,
                    ace_folder.Fields.StateCode,
                    LookupLogicalName
                )
                .Where(
                    ace_folder.Fields.ace_name,
                    ConditionOperator.Equal,
                    FolderPath
                )
                .Where(
                    LookupLogicalName,
                    ConditionOperator.Equal,
                    entityId
                );

            if (additionalProperties != null && additionalProperties.Length > 0)
            {
                rootFoldersQuery.ColumnSet.AddColumns(additionalProperties);
            }
            if (!includeInactive)
            {
                rootFoldersQuery.Where(
                    ace_folder.Fields.StateCode,
                    ConditionOperator.Equal,
                    (int)ace_folderState.Active);
            }

            requests.RootFoldersRequest = rootFoldersQuery.AsRetrieveMultipleRequest();




            // FirstSubDocCountRequest and SecondSubFolderCountRequest use the escaped name, while
            // the two folder queries use FolderPath as given.
            return requests;
        }

    }
}
