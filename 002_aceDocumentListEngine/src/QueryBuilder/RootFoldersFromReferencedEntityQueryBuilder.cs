using ace_folderState = ace.DocumentList.Engine.FolderHelper.ace_folderEnums.ace_folder_statecode;
using ace.DocumentList.Engine.Helper;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security;

namespace ace.DocumentList.Engine.QueryBuilder
{
	/// <summary>
	/// Root-folder query builder whose folders are matched through a lookup on the current record:
	/// the join condition is folder.LookupLogicalName equal to
	/// currentEntity.ParentEntityLookupLogicalName. For example, if record X holds value P in that
	/// lookup column, only folders whose LookupLogicalName column holds P are loaded.
	/// </summary>
	public class RootFoldersFromReferencedEntityQueryBuilder : RootFoldersFromEntityQueryBuilderBase
	{
		#region FetchXML-Queries

		// STR_FETCHXML_DOCCOUNT_ROOTFOLDERS: get the document count for all root folders, document directly assigned to 
		// the root folders ('ace_document' records linking directly to 'ace_folder' records).
		// relevant parameters: {0} = entityLogicalName, {1} = entityId, {2} = parentEntityLookupLogicalName, {3} = entityLookupLogicalName, {4} = entityPrimaryKey
		// expected results: IList<FolderDocCount>: either IEnumerable<ace_document> or IEnumerable<ace_folder>
		private const string STR_FETCHXML_DOCCOUNT_ROOTFOLDERS = @"
<fetch distinct='false' no-lock='true' mapping='logical' aggregate='true'>
	<entity name='ace_document'>
		<attribute name='ace_folderid' alias='ace_folderid' groupby='true' />
		<attribute name='statecode' alias='statecode' groupby='true' />
		<attribute name='ace_documentid' alias='ace_document_count' aggregate='count' />
		<link-entity name='ace_folder' to='ace_folderid' from='ace_folderid' link-type='inner' alias='ace_folder'>
			<filter type='and'>
				<condition attribute='ace_parentfolderid' operator='null' /> 
			</filter>
			<link-entity name='{0}' to='{3}' from='{2}' link-type='inner' alias='topparent'>
				<filter type='and'>
					<condition attribute='{4}' operator='eq' value='{1}' /> 
				</filter>
			</link-entity>
		</link-entity>
	</entity>
</fetch>";

		// STR_FETCHXML_DOCCOUNT_FIRSTSUBFOLDERS: get the document count for all first-subfolders, document assigned to a 
		// 'ace_folder' which belongs to the 'ace_subfolders' relation of the corresponding root folder.
		// relevant parameters: {0} = entityLogicalName, {1} = entityId, {2} = parentEntityLookupLogicalName, {3} = entityLookupLogicalName, {4} = entityPrimaryKey
		// expected results: IList<FolderDocCount>
		private const string STR_FETCHXML_DOCCOUNT_FIRSTSUBFOLDERS = @"
<fetch distinct='false' no-lock='true' mapping='logical' aggregate='true'>
	<entity name='ace_document'>
		<attribute name='ace_folderid' alias='ace_folderid' groupby='true' />
		<attribute name='statecode' alias='statecode' groupby='true' />
		<attribute name='ace_documentid' alias='ace_document_count' aggregate='count' />
		<link-entity name='ace_folder' to='ace_folderid' from='ace_folderid' link-type='inner' alias='ace_folder1'>
			<link-entity name='ace_folder' to='ace_parentfolderid' from='ace_folderid' link-type='inner' alias='ace_folder2'>
				<filter type='and'>
					<condition attribute='ace_parentfolderid' operator='null' /> 
				</filter>
				<link-entity name='{0}' to='{3}' from='{2}' link-type='inner' alias='topparent'>
					<filter type='and'>
						<condition attribute='{4}' operator='eq' value='{1}' /> 
					</filter>
				</link-entity>
			</link-entity>
		</link-entity>
	</entity>
</fetch>";

		// STR_FETCHXML_FOLDERCOUNT_FIRSTSUBFOLDERS: get the sub folder count for all first-subfolders, which belong to the 
		// 'ace_subfolders' relation of the corresponding root folder.
		// relevant parameters: {0} = entityLogicalName, {1} = entityId, {2} = parentEntityLookupLogicalName, {3} = entityLookupLogicalName, {4} = entityPrimaryKey
		// expected results: IList<FolderDocCount>
		private const string STR_FETCHXML_FOLDERCOUNT_FIRSTSUBFOLDERS = @"
<fetch distinct='false' no-lock='true' mapping='logical' aggregate='true'>
	<entity name='ace_folder'>
		<attribute name='ace_parentfolderid' alias='ace_parentfolderid' groupby='true' />
		<attribute name='ace_folderid' alias='ace_subfolder_count' aggregate='count' />
		<link-entity name='ace_folder' to='ace_parentfolderid' from='ace_folderid' link-type='inner' alias='ace_folder1'>
			<link-entity name='ace_folder' to='ace_parentfolderid' from='ace_folderid' link-type='inner' alias='ace_folder2'>
				<filter type='and'>
					<condition attribute='ace_parentfolderid' operator='null' /> 
				</filter>
				<link-entity name='{0}' to='{3}' from='{2}' link-type='inner' alias='topparent'>
					<filter type='and'>
						<condition attribute='{4}' operator='eq' value='{1}' /> 
					</filter>
				</link-entity>
			</link-entity>
		</link-entity>
	</entity>
</fetch>";

		// STR_FETCHXML_DOCCOUNT_ROOTFOLDERS_WITHFOLDERPATH
		// relevant parameters: {0} = entityLogicalName, {1} = entityId, {2} = parentEntityLookupLogicalName, {3} = entityLookupLogicalName, {4} = folderPath, {5} = entityPrimaryKey
		private const string STR_FETCHXML_DOCCOUNT_ROOTFOLDERS_WITHFOLDERPATH = @"
<fetch distinct='false' no-lock='true' mapping='logical' aggregate='true'>
	<entity name='ace_document'>
		<attribute name='ace_folderid' alias='ace_folderid' groupby='true' />
		<attribute name='statecode' alias='statecode' groupby='true' />
		<attribute name='ace_documentid' alias='ace_document_count' aggregate='count' />
		<link-entity name='ace_folder' to='ace_folderid' from='ace_folderid' link-type='inner' alias='ace_folder1'>
			<filter type='and'>
				<condition attribute='ace_name' operator='eq' value='{4}' /> 
			</filter>
			<link-entity name='{0}' to='{3}' from='{2}' link-type='inner' alias='topparent'>
				<filter type='and'>
					<condition attribute='{5}' operator='eq' value='{1}' /> 
				</filter>
			</link-entity>
		</link-entity>
	</entity>
</fetch>";

		// STR_FETCHXML_DOCCOUNT_FIRSTSUBFOLDERS_WITHFOLDERPATH
		// relevant parameters: {0} = entityLogicalName, {1} = entityId, {2} = parentEntityLookupLogicalName, {3} = entityLookupLogicalName, {4} = folderPath, {5} = entityPrimaryKey
		private const string STR_FETCHXML_DOCCOUNT_FIRSTSUBFOLDERS_WITHFOLDERPATH = @"
<fetch distinct='false' no-lock='true' mapping='logical' aggregate='true'>
	<entity name='ace_document'>
		<attribute name='ace_folderid' alias='ace_folderid' groupby='true' />
		<attribute name='statecode' alias='statecode' groupby='true' />
		<attribute name='ace_documentid' alias='ace_document_count' aggregate='count' />
		<link-entity name='ace_folder' to='ace_folderid' from='ace_folderid' link-type='inner' alias='ace_folder1'>
			<link-entity name='ace_folder' to='ace_parentfolderid' from='ace_folderid' link-type='inner' alias='ace_folder2'>
				<filter type='and'>
					<condition attribute='ace_name' operator='eq' value='{4}' /> 
				</filter>
				<link-entity name='{0}' to='{3}' from='{2}' link-type='inner' alias='topparent'>
					<filter type='and'>
						<condition attribute='{5}' operator='eq' value='{1}' /> 
					</filter>
				</link-entity>
			</link-entity>
		</link-entity>
	</entity>
</fetch>";

		// STR_FETCHXML_FOLDERCOUNT_FIRSTSUBFOLDERS_WITHFOLDERPATH
		// relevant parameters: {0} = entityLogicalName, {1} = entityId, {2} = parentEntityLookupLogicalName, {3} = entityLookupLogicalName, {4} = folderPath, {5} = entityPrimaryKey
		private const string STR_FETCHXML_FOLDERCOUNT_FIRSTSUBFOLDERS_WITHFOLDERPATH = @"
<fetch distinct='false' no-lock='true' mapping='logical' aggregate='true'>
	<entity name='ace_folder'>
		<attribute name='ace_parentfolderid' alias='ace_parentfolderid' groupby='true' />
		<attribute name='ace_folderid' alias='ace_subfolder_count' aggregate='count' />
		<link-entity name='ace_folder' to='ace_parentfolderid' from='ace_folderid' link-type='inner' alias='ace_folder1'>
			<link-entity name='ace_folder' to='ace_parentfolderid' from='ace_folderid' link-type='inner' alias='ace_folder2'>
				<filter type='and'>
					<condition attribute='ace_name' operator='eq' value='{4}' /> 
				</filter>
				<link-entity name='{0}' to='{3}' from='{2}' link-type='inner' alias='topparent'>
					<filter type='and'>
						<condition attribute='{5}' operator='eq' value='{1}' /> 
					</filter>
				</link-entity>
			</link-entity>
		</link-entity>
	</entity>
</fetch>";

		// STR_FETCHXML_DOCCOUNT_ROOTFOLDERS_FROMCHILD_WITHFOLDERPATH
		// relevant parameters: {0} = entityLogicalName, {1} = entityId, {2} = parentEntityLookupLogicalName, {3} = entityLookupLogicalName, {4} = folderPath, {5} = entityPrimaryKey
		private const string STR_FETCHXML_DOCCOUNT_ROOTFOLDERS_FROMCHILD_WITHFOLDERPATH = @"
<fetch distinct='false' no-lock='true' mapping='logical' aggregate='true'>
	<entity name='ace_document'>
		<attribute name='ace_folderid' alias='ace_folderid' groupby='true' />
		<attribute name='statecode' alias='statecode' groupby='true' />
		<attribute name='ace_documentid' alias='ace_document_count' aggregate='count' />
		<link-entity name='ace_folder' to='ace_folderid' from='ace_folderid' link-type='inner' alias='ace_folder'>
			<filter type = 'and'>
				<condition attribute='ace_name' operator='eq' value='{4}' /> 
			</filter>
			<link-entity name='{0}' to='{3}' from='{2}' link-type='inner' alias='topparent'>
				<filter type='and'>
					<condition attribute='{5}' operator='eq' value='{1}' /> 
				</filter>
			</link-entity>
		</link-entity>
	</entity>
</fetch>";

		/// <summary>
		/// Counts documents per folder and state for "root" folders in the from-child sense. A root
		/// here is a folder whose parent folder is missing, or whose parent has no value in the {3}
		/// lookup. Both folder links are outer joins so that a missing parent yields null columns
		/// under the 'parent' alias, which the OR filter then accepts. Parameters match
		/// STR_FETCHXML_DOCCOUNT_ROOTFOLDERS: {4} is the primary key, not a folder path.
		/// </summary>
		private const string STR_FETCHXML_DOCCOUNT_ROOTFOLDERS_FROMCHILD = @"
<fetch distinct='false' no-lock='true' mapping='logical' aggregate='true' >
	<entity name='ace_document' >
		<attribute name='ace_folderid' alias='ace_folderid' groupby='true' />
		<attribute name='statecode' alias='statecode' groupby='true' />
		<attribute name='ace_documentid' alias='ace_document_count' aggregate='count' />
		<filter type='and' >
			<filter type='or' >
				<condition attribute='ace_folderid' operator='null' entityname='parent' />
				<condition attribute='{3}' operator='null' entityname='parent' />
			</filter>
		</filter>
		<link-entity name='ace_folder' to='ace_folderid' from='ace_folderid' link-type='outer' alias='root' >
			<link-entity name='ace_folder' to='ace_parentfolderid' from='ace_folderid' link-type='outer' alias='parent' />
			<link-entity name='{0}' to='{3}' from='{2}' link-type='inner' alias='topparent'>
				<filter type='and' >
					<condition attribute='{4}' operator='eq' value='{1}' />
				</filter>
			</link-entity>
		</link-entity>
	</entity>
</fetch>";

		// STR_FETCHXML_FOLDERCOUNT_FIRSTSUBFOLDERS_FROMCHILD_WITHFOLDERPATH
		// relevant parameters: {0} = entityLogicalName, {1} = entityId, {2} = parentEntityLookupLogicalName, {3} = entityLookupLogicalName, {4} = folderPath, {5} = entityPrimaryKey
		private const string STR_FETCHXML_FOLDERCOUNT_FIRSTSUBFOLDERS_FROMCHILD_WITHFOLDERPATH = @"
<fetch distinct='false' no-lock='true' mapping='logical' aggregate='true'>
	<entity name='ace_folder'>
		<attribute name='ace_parentfolderid' alias='ace_parentfolderid' groupby='true' />
		<attribute name='ace_folderid' alias='ace_subfolder_count' aggregate='count' />
		<link-entity name='ace_folder' to='ace_parentfolderid' from='ace_folderid' link-type='inner' alias='ace_folder1'>
			<link-entity name='ace_folder' to='ace_parentfolderid' from='ace_folderid' link-type='inner' alias='ace_folder2'>
				<filter type = 'and'>
					<condition attribute='ace_name' operator='eq' value='{4}' /> 
				</filter>
				<link-entity name='{0}' to='{3}' from='{2}' link-type='inner' alias='topparent'>
					<filter type='and'>
						<condition attribute='{5}' operator='eq' value='{1}' /> 
					</filter>
				</link-entity>
			</link-entity>
		</link-entity>
	</entity>
</fetch>";

		/// <summary>
		/// Counts documents per folder and state in the children of the folder named {4} (escaped
		/// folder path) that is tied to the record. ace_folder1 is the document's folder, and
		/// ace_folder2 is its parent, which carries both the name filter and the topparent join.
		/// {5} is the entity primary key.
		/// </summary>
		private const string STR_FETCHXML_DOCCOUNT_FIRSTSUBFOLDERS_FROMCHILD_WITHFOLDERPATH = @"
<fetch distinct='false' no-lock='true' mapping='logical' aggregate='true'>
	<entity name='ace_document'>
		<attribute name='ace_folderid' alias='ace_folderid' groupby='true' />
		<attribute name='statecode' alias='statecode' groupby='true' />
		<attribute name='ace_documentid' alias='ace_document_count' aggregate='count' />
		<link-entity name='ace_folder' to='ace_folderid' from='ace_folderid' link-type='inner' alias='ace_folder1'>
			<link-entity name='ace_folder' to='ace_parentfolderid' from='ace_folderid' link-type='inner' alias='ace_folder2'>
				<filter type = 'and'>
					<condition attribute='ace_name' operator='eq' value='{4}' /> 
				</filter>
				<link-entity name='{0}' to='{3}' from='{2}' link-type='inner' alias='topparent'>
					<filter type='and'>
						<condition attribute='{5}' operator='eq' value='{1}' /> 
					</filter>
				</link-entity>
			</link-entity>
		</link-entity>
	</entity>
</fetch>";

		/// <summary>
		/// Counts documents in first subfolders in the from-child sense. ace_folder1 is the
		/// document's folder and 'root' is its parent. The root must exist and carry the {3}
		/// lookup, and the root's own parent ('parent') must be missing or lack that lookup. The
		/// topparent join hangs off 'root', so the lookup that must match the record is the root's,
		/// not the subfolder's.
		/// </summary>
		private const string STR_FETCHXML_DOCCOUNT_FIRSTSUBFOLDERS_FROMCHILD = @"
<fetch distinct='false' no-lock='true' mapping='logical' aggregate='true' >
	<entity name='ace_document' >
		<attribute name='ace_folderid' alias='ace_folderid' groupby='true' />
		<attribute name='statecode' alias='statecode' groupby='true' />
		<attribute name='ace_documentid' alias='ace_document_count' aggregate='count' />
		<filter type='and' >
			<condition attribute='ace_folderid' operator='not-null' entityname='root' />
			<condition entityname='root' attribute='{3}' operator='not-null' />
			<filter type='or' >
				<condition attribute='ace_folderid' operator='null' entityname='parent' />
				<condition attribute='{3}' operator='null' entityname='parent' />
			</filter>
		</filter>
		<link-entity name='ace_folder' to='ace_folderid' from='ace_folderid' link-type='inner' alias='ace_folder1' >
			<link-entity name='ace_folder' to='ace_parentfolderid' from='ace_folderid' link-type='outer' alias='root' >
				<link-entity name='ace_folder' to='ace_parentfolderid' from='ace_folderid' link-type='outer' alias='parent' />
				<link-entity name='{0}' to='{3}' from='{2}' link-type='inner' alias='topparent'>
					<filter type='and' >
						<condition attribute='{4}' operator='eq' value='{1}' />
					</filter>
				</link-entity>
			</link-entity>
		</link-entity>
	</entity>
</fetch>";

		/// <summary>
		/// Counts child folders grouped by ace_parentfolderid, which is the id of a first
		/// subfolder. The counted folder's parent is ace_folder1, ace_folder1's parent is 'root',
		/// and root's parent is 'parent'. The same root/parent filter as the first-subfolder
		/// document count applies. Each row therefore says how many children one first subfolder
		/// has, which fills SecondSubFolderCountRequest.
		/// </summary>
		private const string STR_FETCHXML_FOLDERCOUNT_FIRSTSUBFOLDERS_FROMCHILD = @"
<fetch distinct='false' no-lock='true' mapping='logical' aggregate='true'>
	<entity name='ace_folder'>
		<attribute name='ace_parentfolderid' alias='ace_parentfolderid' groupby='true' />
		<attribute name='ace_folderid' alias='ace_subfolder_count' aggregate='count' />
		<filter type='and' >
			<condition attribute='ace_folderid' operator='not-null' entityname='root' />
			<condition attribute='{3}' operator='not-null' entityname='root' />
			<filter type='or' >
				<condition attribute='ace_folderid' operator='null' entityname='parent' />
				<condition attribute='{3}' operator='null' entityname='parent' />
			</filter>
		</filter>
		<link-entity name='ace_folder' to='ace_parentfolderid' from='ace_folderid' link-type='outer' alias='ace_folder1' >
			<link-entity name='ace_folder' to='ace_parentfolderid' from='ace_folderid' link-type='outer' alias='root' >
				<link-entity name='ace_folder' to='ace_parentfolderid' from='ace_folderid' link-type='outer' alias='parent' />
				<link-entity name='{0}' to='{3}' from='{2}' link-type='inner' alias='topparent'>
					<filter type='and'>
						<condition attribute='{4}' operator='eq' value='{1}' /> 
					</filter>
				</link-entity>
			</link-entity>
		</link-entity>
	</entity>
</fetch>";

		// STR_FETCHXML_DOCCOUNT_ROOTFOLDERS_FROMCHILD_2011
		// relevant parameters: {0} = entityLogicalName, {1} = entityId, {2} = parentEntityLookupLogicalName, {3} = entityLookupLogicalName, {4} = entityPrimaryKey
		private const string STR_FETCHXML_DOCCOUNT_ROOTFOLDERS_FROMCHILD_2011 = @"
<fetch distinct='false' no-lock='true' mapping='logical' aggregate='true'>
	<entity name='ace_document'>
		<attribute name='ace_folderid' alias='ace_folderid' groupby='true' />
		<attribute name='statecode' alias='statecode' groupby='true' />
		<attribute name='ace_documentid' alias='ace_document_count' aggregate='count' />
		<link-entity name='ace_folder' to='ace_folderid' from='ace_folderid' link-type='inner' alias='ace_folder'>
			<link-entity name='ace_folder' to='ace_parentfolderid' from='ace_folderid' alias='ace_folder1'>
				<filter type = 'and'>
					<condition attribute='{3}' operator='null' />
				</filter>
			</link-entity>
			<link-entity name='{0}' to='{3}' from='{2}' link-type='inner' alias='topparent'>
				<filter type='and'>
					<condition attribute='{4}' operator='eq' value='{1}' /> 
				</filter>
			</link-entity>
		</link-entity>
	</entity>
</fetch>";

		// STR_FETCHXML_DOCCOUNT_FIRSTSUBFOLDERS_FROMCHILD_2011
		// relevant parameters: {0} = entityLogicalName, {1} = entityId, {2} = parentEntityLookupLogicalName, {3} = entityLookupLogicalName, {4} = entityPrimaryKey
		private const string STR_FETCHXML_DOCCOUNT_FIRSTSUBFOLDERS_FROMCHILD_2011 = @"
<fetch distinct='false' no-lock='true' mapping='logical' aggregate='true'>
	<entity name='ace_document'>
		<attribute name='ace_folderid' alias='ace_folderid' groupby='true' />
		<attribute name='statecode' alias='statecode' groupby='true' />
		<attribute name='ace_documentid' alias='ace_document_count' aggregate='count' />
		<link-entity name='ace_folder' to='ace_folderid' from='ace_folderid' link-type='inner' alias='ace_folder1'>
			<link-entity name='ace_folder' to='ace_parentfolderid' from='ace_folderid' link-type='inner' alias='ace_folder2'>
				<link-entity name='ace_folder' to='ace_parentfolderid' from='ace_folderid' alias='ace_folder3'>
					<filter type = 'and'>
						<condition attribute='{3}' operator='null' />
					</filter>
				</link-entity>
				<link-entity name='{0}' to='{3}' from='{2}' link-type='inner' alias='topparent'>
					<filter type='and'>
						<condition attribute='{4}' operator='eq' value='{1}' /> 
					</filter>
				</link-entity>
			</link-entity>
		</link-entity>
	</entity>
</fetch>";

		// STR_FETCHXML_FOLDERCOUNT_FIRSTSUBFOLDERS_FROMCHILD_2011
		// relevant parameters: {0} = entityLogicalName, {1} = entityId, {2} = parentEntityLookupLogicalName, {3} = entityLookupLogicalName, {4} = entityPrimaryKey
		private const string STR_FETCHXML_FOLDERCOUNT_FIRSTSUBFOLDERS_FROMCHILD_2011 = @"
<fetch distinct='false' no-lock='true' mapping='logical' aggregate='true'>
	<entity name='ace_folder'>
		<attribute name='ace_parentfolderid' alias='ace_parentfolderid' groupby='true' />
		<attribute name='ace_folderid' alias='ace_subfolder_count' aggregate='count' />
		<link-entity name='ace_folder' to='ace_parentfolderid' from='ace_folderid' link-type='inner' alias='ace_folder1'>
			<link-entity name='ace_folder' to='ace_parentfolderid' from='ace_folderid' link-type='inner' alias='ace_folder2'>
				<link-entity name = 'ace_folder' to='ace_parentfolderid' from='ace_folderid' link-type='inner' alias='ace_folder3'>
					<filter type = 'and'>
						<condition attribute='{3}' operator='null' />
					</filter>
				</link-entity>
				<link-entity name='{0}' to='{3}' from='{2}' link-type='inner' alias='topparent'>
					<filter type='and'>
						<condition attribute='{4}' operator='eq' value='{1}' /> 
					</filter>
				</link-entity>
			</link-entity>
		</link-entity>
	</entity>
</fetch>";

		// STR_FETCHXML_DOCCOUNT_ALLFOLDERS: get the document count for all folders of the current entity
		// relevant parameters: {0} = entityLogicalName, {1} = entityId, {2} = parentEntityLookupLogicalName, {3} = entityLookupLogicalName, {4} = entityPrimaryKey
		// expected results: IList<FolderDocCount>: either IEnumerable<ace_document> or IEnumerable<ace_folder>
		private const string STR_FETCHXML_DOCCOUNT_ALLFOLDERS = @"
<fetch distinct='false' no-lock='true' mapping='logical' aggregate='true'>
	<entity name='ace_document'>
		<attribute name='ace_folderid' alias='ace_folderid' groupby='true' />
		<attribute name='statecode' alias='statecode' groupby='true' />
		<attribute name='ace_documentid' alias='ace_document_count' aggregate='count' />
		<link-entity name='ace_folder' to='ace_folderid' from='ace_folderid' link-type='inner' alias='ace_folder'>
			<link-entity name='{0}' to='{3}' from='{2}' link-type='inner' alias='topparent'>
				<filter type='and'>
					<condition attribute='{4}' operator='eq' value='{1}' /> 
				</filter>
			</link-entity>
		</link-entity>
	</entity>
</fetch>";

		#endregion FetchXML-Queries

		/// <summary>
		/// Logical name of the attribute on the current record's entity that is compared with the
		/// folder's LookupLogicalName column. Every query here needs it as {2} or as the AddLink
		/// target attribute, so it must be set before any Create method runs.
		/// </summary>
		[ExcludeFromCodeCoverage]
		public string ParentEntityLookupLogicalName { get; set; }

		/// <summary>
		/// Only passes the metadata cache to the base class; that cache supplies IsCrm2011 and the
		/// primary-key lookups used below.
		/// </summary>
		public RootFoldersFromReferencedEntityQueryBuilder(MetadataCache metadataCache)
			: base(metadataCache)
		{ }

		/// <summary>
		/// Chooses the builder in this order: a set FolderPath wins over IsCrm2011 when
		/// HasParentFolder is true, and without a parent folder only FolderPath matters. For
		/// example, HasParentFolder true, FolderPath "Docs" and IsCrm2011 true gives the path
		/// variant, not the 2011 one.
		/// </summary>
		public override LoadRootFoldersRequests CreateLoadRootFoldersRequests(EntityReference currentEntity, bool includeInactive, List<Guid> expandedFolderIds, string[] additionalAttributes)
		{
			// Every branch below assigns a new object, so the returned value is never this null.
			LoadRootFoldersRequests requests = null;

			// HasParentFolder selects the from-child query family, whose roots are found by
			// inspecting each folder's parent rather than by a null ace_parentfolderid alone.
			if (HasParentFolder)
			{
				// An empty or null FolderPath skips the path variants; a non-empty one restricts
				// the root to folders whose ace_name equals it.
				if (!String.IsNullOrEmpty(this.FolderPath))
				{
					requests = GetRootFoldersFromChildRequestsWithPath(currentEntity, includeInactive, additionalAttributes);
				}
				else if (MetadataCache.IsCrm2011)
				{
					// The 2011 variant requires a parent folder to exist via inner joins, where
					// the general from-child variant accepts a missing parent through outer joins.
					requests = GetRootFoldersFromChildRequests2011(currentEntity, includeInactive, additionalAttributes);
				}
				else
				{
					requests = GetRootFoldersFromChildRequests(currentEntity, includeInactive, additionalAttributes);
				}
			}
			else 
			{
				// Without a parent folder, roots are plain folders with a null ace_parentfolderid,
				// unless a FolderPath names the root instead.
				if (!string.IsNullOrEmpty(this.FolderPath))
				{
					requests = GetRootFoldersRequestsWithPath(currentEntity, includeInactive, additionalAttributes);
				}
				else
				{
					requests = GetRootFoldersRequests(currentEntity, includeInactive, additionalAttributes);
				}
			}

			// Runs after the branch so the base helper has a built requests object to extend. A
			// null or empty list adds nothing, and the five base requests stay unchanged.
			if (expandedFolderIds != null && expandedFolderIds.Count > 0)
			{
				this.AddExpandedFolderIdsQuerys(requests, expandedFolderIds, additionalAttributes);
			}

			// Callers receive the five requests unexecuted; running them against the organization
			// service is left to the caller.
			return requests;
		}

		/// <summary>
		/// Builds a flat load with no root/subfolder levels: one document-count request covering
		/// every folder tied to the record, and one folder list. Only RootDocCountRequest and
		/// RootFoldersRequest are set here.
		/// </summary>
		public override LoadRootFoldersRequests CreateLoadAllFoldersRequests(EntityReference currentEntity, bool includeInactive, string[] additionalAttributes)
		{
			LoadRootFoldersRequests requests = new LoadRootFoldersRequests();
			// The entity name doubles as the FetchXML topparent entity and as the QueryExpression
			// link target.
			String entityLogicalName = currentEntity.LogicalName;
			// The "D" format gives 32 hex digits in 8-4-4-4-12 groups with hyphens and no braces,
			// which is the text placed into the FetchXML value attribute.
			string entityId = currentEntity.Id.ToString("D");

			// get the primary key attribute of the current entity
			String entityPrimaryKey = GetPrimaryKeyAttribute(entityLogicalName);

			// Aggregates documents by folder and statecode, so each folder gets one row per
			// document state. A folder with 3 documents in one state and 1 in another yields two
			// rows, with counts 3 and 1.
			requests.RootDocCountRequest = new RetrieveMultipleRequest() 
			{
				Query = new FetchExpression(string.Format(STR_FETCHXML_DOCCOUNT_ALLFOLDERS, entityLogicalName, entityId, this.ParentEntityLookupLogicalName, this.LookupLogicalName, entityPrimaryKey))
			};

			// Ordered by createdon rather than ace_name, unlike the root and subfolder lists.
			// ace_parentfolderid is selected so the caller can rebuild the hierarchy from the flat
			// list.
			var query = new QueryExpression("ace_folder")
				.Select("ace_folderid", "ace_name", "ace_parentfolderid", "statecode", this.LookupLogicalName)
				.OrderBy("createdon");

			// Extra columns are appended only when some are given; null and an empty array both
			// keep the base column set.
			if (additionalAttributes != null && additionalAttributes.Length > 0)
			{
				query.ColumnSet.AddColumns(additionalAttributes);
			}

			// statecode is compared with the integer value of the Active enum member, since query
			// conditions take the raw option value.
			if (!includeInactive)
			{
				query.Where("statecode", ConditionOperator.Equal, (int) ace_folderState.Active);
			}

			// The left outer join keeps folders without a favourite. Its ace_name column, read
			// through the "fav" alias, is filled only where a favourite owned by the calling user
			// exists, because EqualUserId resolves to the user running the query.
			query.Link("ace_favourite", "ace_folderid", "ace_folderid", link =>
			{
				// Outer join to the favourites owned by the current user
				link.Join(JoinOperator.LeftOuter).Select("ace_name").Where("ownerid", ConditionOperator.EqualUserId);

				// Alias the favourite link
				link.EntityAlias = "fav";
			});

			// Filter to the expected ace_folder associated to the current entity
			var recordLink = query.AddLink(entityLogicalName, this.LookupLogicalName, this.ParentEntityLookupLogicalName, JoinOperator.Inner);
			// The record is matched by its id as a Guid here, whereas the FetchXML side uses the
			// "D" string form.
			recordLink.LinkCriteria.AddCondition(entityPrimaryKey, ConditionOperator.Equal, currentEntity.Id);

			// No inactive filter is applied to the document count, so includeInactive only narrows
			// the folder list.
			requests.RootFoldersRequest = query.AsRetrieveMultipleRequest();
			return requests;
		}


		/// <summary>
		/// Non-path, no-parent-folder builder: a root is an ace_folder with a null
		/// ace_parentfolderid that is tied to the record, and a first subfolder is any folder whose
		/// parent is such a root. All five requests share the same entity name, id and primary key.
		/// </summary>
		private LoadRootFoldersRequests GetRootFoldersRequests(EntityReference currentEntity, bool includeInactive, params String[] additionalProperties)
		{
			LoadRootFoldersRequests requests = new LoadRootFoldersRequests();

			string entityLogicalName = currentEntity.LogicalName;
			string entityId = currentEntity.Id.ToString("D");


			// get the primary key attribute of the current entity
			string entityPrimaryKey = GetPrimaryKeyAttribute(entityLogicalName);


			// Document counts for folders that have no parent and are tied to the record, one row
			// per folder and document state.
			requests.RootDocCountRequest = new RetrieveMultipleRequest()
			{
				Query = new FetchExpression(string.Format(STR_FETCHXML_DOCCOUNT_ROOTFOLDERS, entityLogicalName, entityId, this.ParentEntityLookupLogicalName, this.LookupLogicalName, entityPrimaryKey))
			};

			// Document counts for folders whose parent is a tied root; the topparent join is on
			// the parent, so the subfolder itself needs no lookup value.
			requests.FirstSubDocCountRequest = new RetrieveMultipleRequest()
			{
				Query = new FetchExpression(string.Format(STR_FETCHXML_DOCCOUNT_FIRSTSUBFOLDERS, entityLogicalName, entityId, this.ParentEntityLookupLogicalName, this.LookupLogicalName, entityPrimaryKey))
			};

			// Child-folder counts grouped by first-subfolder id. The caller can tell from these
			// which first subfolders have children without loading the second level.
			requests.SecondSubFolderCountRequest = new RetrieveMultipleRequest()
			{
				Query = new FetchExpression(string.Format(STR_FETCHXML_FOLDERCOUNT_FIRSTSUBFOLDERS, entityLogicalName, entityId, this.ParentEntityLookupLogicalName, this.LookupLogicalName, entityPrimaryKey))
			};


			// build query to retrieve the 'first-subfolders' of the document sender entity.
			var query = new QueryExpression("ace_folder")
								.Select("ace_folderid", "ace_name", "ace_parentfolderid", "statecode", this.LookupLogicalName)
								.OrderBy("ace_name");

			// params arrays arrive non-null when called with no arguments, but the null check also
			// covers an explicit null.
			if (additionalProperties != null && additionalProperties.Length > 0)
			{
				query.ColumnSet.AddColumns(additionalProperties);
			}

			// AddLink without a join operator is an inner join, so only folders that have a parent
			// row are returned.
			var link = query.AddLink("ace_folder", "ace_parentfolderid", "ace_folderid");
			// The condition sits on the linked parent, making the parent a root with no parent of
			// its own.
			link.LinkCriteria.AddCondition("ace_parentfolderid", ConditionOperator.Null);
			// Nested under the parent link, so it is the root's lookup that must match the record,
			// not the subfolder's.
			var recordLink = link.AddLink(entityLogicalName, this.LookupLogicalName, this.ParentEntityLookupLogicalName, JoinOperator.Inner);
			recordLink.LinkCriteria.AddCondition(entityPrimaryKey, ConditionOperator.Equal, currentEntity.Id);

			// Only the subfolder's own state is filtered; an inactive root still lets its active
			// children through.
			if (!includeInactive)
			{
				query.Where("statecode", ConditionOperator.Equal, (int) ace_folderState.Active);
			}

			// Ordered by ace_name, so subfolders come back alphabetically regardless of creation
			// time.
			requests.FirstSubFoldersRequest = query.AsRetrieveMultipleRequest();


			// build query to retrieve the root folders of the sender entity
			var fquery = new QueryExpression("ace_folder")
								.Select("ace_folderid", "ace_name", "ace_parentfolderid", "statecode", this.LookupLogicalName)
								.OrderBy("ace_name")
								.Where("ace_parentfolderid", ConditionOperator.Null);

			// The same extra columns are added to both folder lists so that roots and subfolders
			// carry matching attributes.
			if (additionalProperties != null && additionalProperties.Length > 0) { fquery.ColumnSet.AddColumns(additionalProperties); }

			// recordLink is reused here for the root query. The first-level query already holds its
			// own link, so reassigning it has no effect on that query.
			recordLink = fquery.AddLink(entityLogicalName, this.LookupLogicalName, this.ParentEntityLookupLogicalName, JoinOperator.Inner);
			// The root must itself carry the lookup value that matches the record's
			// ParentEntityLookupLogicalName.
			recordLink.LinkCriteria.AddCondition(entityPrimaryKey, ConditionOperator.Equal, currentEntity.Id);

			if (!includeInactive)
			{
				fquery.Where("statecode", ConditionOperator.Equal, (int) ace_folderState.Active);
			}

			// The root and first-subfolder lists are separate requests, so a caller can execute
			// them in either order.
			requests.RootFoldersRequest = fquery.AsRetrieveMultipleRequest();
			return requests;
		}


		/// <summary>
		/// Path variant without a parent folder: the folder whose ace_name equals FolderPath and
		/// which is tied to the record takes the place of the roots, and its children are the first
		/// subfolders. No ace_parentfolderid check is made, so a matching folder at any depth
		/// qualifies if it carries the lookup.
		/// </summary>
		private LoadRootFoldersRequests GetRootFoldersRequestsWithPath(EntityReference currentEntity, bool includeInactive, params String[] additionalProperties)
		{
			LoadRootFoldersRequests requests = new LoadRootFoldersRequests();

			string entityLogicalName = currentEntity.LogicalName;
			string entityId = currentEntity.Id.ToString("D");
			string entityPrimaryKey = GetPrimaryKeyAttribute(entityLogicalName);
			// The escaped copy is used only inside the FetchXML strings, where a quote or
			// ampersand in the name would otherwise break the value attribute. The QueryExpression
			// conditions below take the raw FolderPath because the SDK handles their values as
			// data, not as XML text.
			string folderPath = SecurityElement.Escape(this.FolderPath);

			// Uses the six-parameter order, with the folder path at {4} and the primary key moved
			// to {5}.
			requests.RootDocCountRequest = new RetrieveMultipleRequest()
			{
				Query = new FetchExpression(string.Format(STR_FETCHXML_DOCCOUNT_ROOTFOLDERS_WITHFOLDERPATH, entityLogicalName, entityId, this.ParentEntityLookupLogicalName, this.LookupLogicalName, folderPath, entityPrimaryKey))
			};

			requests.FirstSubDocCountRequest = new RetrieveMultipleRequest()
			{
				Query = new FetchExpression(string.Format(STR_FETCHXML_DOCCOUNT_FIRSTSUBFOLDERS_WITHFOLDERPATH, entityLogicalName, entityId, this.ParentEntityLookupLogicalName, this.LookupLogicalName, folderPath, entityPrimaryKey))
			};

			requests.SecondSubFolderCountRequest = new RetrieveMultipleRequest()
			{
				Query = new FetchExpression(string.Format(STR_FETCHXML_FOLDERCOUNT_FIRSTSUBFOLDERS_WITHFOLDERPATH, entityLogicalName, entityId, this.ParentEntityLookupLogicalName, this.LookupLogicalName, folderPath, entityPrimaryKey))
			};

			// build query to retrieve the 'first-subfolders' of the document sender entity.
			var query = new QueryExpression("ace_folder")
								.Select("ace_folderid", "ace_name", "ace_parentfolderid", "statecode", this.LookupLogicalName)
								.OrderBy("ace_name");

			// Extra columns are added only when present, as in the other builders.
			if (additionalProperties != null && additionalProperties.Length > 0)
			{
				query.ColumnSet.AddColumns(additionalProperties);
			}

			// Inner join to the parent folder: the subfolder's parent must be the named folder
			// tied to the record.
			var link = query.AddLink("ace_folder", "ace_parentfolderid", "ace_folderid");
			// Matches ace_name exactly and unescaped. For example, FolderPath "A & B" is compared
			// as "A & B" here, while the FetchXML uses "A &amp; B", which the server decodes back
			// to the same value.
			link.LinkCriteria.AddCondition("ace_name", ConditionOperator.Equal, this.FolderPath);

			var recordLink = link.AddLink(entityLogicalName, this.LookupLogicalName, this.ParentEntityLookupLogicalName, JoinOperator.Inner);
			recordLink.LinkCriteria.AddCondition(entityPrimaryKey, ConditionOperator.Equal, currentEntity.Id);

			if (!includeInactive)
			{
				query.Where("statecode", ConditionOperator.Equal, (int) ace_folderState.Active);
			}

			// The subfolder's state is filtered, but the named parent is matched whatever its
			// state.
			requests.FirstSubFoldersRequest = query.AsRetrieveMultipleRequest();

			// build query to retrieve the root folders of the sender entity
			var fquery = new QueryExpression("ace_folder")
								.Select("ace_folderid", "ace_name", "ace_parentfolderid", "statecode", this.LookupLogicalName)
								.OrderBy("ace_name")
								.Where("ace_name", ConditionOperator.Equal, this.FolderPath);

			if (additionalProperties != null && additionalProperties.Length > 0) { fquery.ColumnSet.AddColumns(additionalProperties); }

			// recordLink is reassigned for the root query; the first-subfolder query keeps its own
			// link object.
			recordLink = fquery.AddLink(entityLogicalName, this.LookupLogicalName, this.ParentEntityLookupLogicalName, JoinOperator.Inner);
			recordLink.LinkCriteria.AddCondition(entityPrimaryKey, ConditionOperator.Equal, currentEntity.Id);

			if (!includeInactive)
			{
				fquery.Where("statecode", ConditionOperator.Equal, (int) ace_folderState.Active);
			}

			// The root list holds every tied folder whose name equals FolderPath, so more than one
			// can be returned if several share the name.
			requests.RootFoldersRequest = fquery.AsRetrieveMultipleRequest();

			return requests;
		}


		/// <summary>
		/// Path variant used when HasParentFolder is true. Its first-subfolder and root
		/// QueryExpressions match those of the no-parent path variant, with the inner join spelled
		/// out explicitly. Only the FetchXML count templates differ: they are the FROMCHILD
		/// templates.
		/// </summary>
		private LoadRootFoldersRequests GetRootFoldersFromChildRequestsWithPath(EntityReference currentEntity, bool includeInactive, params String[] additionalProperties)
		{
			LoadRootFoldersRequests requests = new LoadRootFoldersRequests();

			string entityLogicalName = currentEntity.LogicalName;
			string entityId = currentEntity.Id.ToString("D");
			string entityPrimaryKey = GetPrimaryKeyAttribute(entityLogicalName);
			// Escaped for the XML attribute value, as in the other path builder; the
			// QueryExpression parts below use the raw name.
			string folderPath = SecurityElement.Escape(this.FolderPath);

			requests.RootDocCountRequest = new RetrieveMultipleRequest()
			{
				Query = new FetchExpression(string.Format(STR_FETCHXML_DOCCOUNT_ROOTFOLDERS_FROMCHILD_WITHFOLDERPATH, entityLogicalName, entityId, this.ParentEntityLookupLogicalName, this.LookupLogicalName, folderPath, entityPrimaryKey))
			};

			requests.FirstSubDocCountRequest = new RetrieveMultipleRequest()
			{
				Query = new FetchExpression(string.Format(STR_FETCHXML_DOCCOUNT_FIRSTSUBFOLDERS_FROMCHILD_WITHFOLDERPATH, entityLogicalName, entityId, this.ParentEntityLookupLogicalName, this.LookupLogicalName, folderPath, entityPrimaryKey))
			};

			requests.SecondSubFolderCountRequest = new RetrieveMultipleRequest()
			{
				Query = new FetchExpression(string.Format(STR_FETCHXML_FOLDERCOUNT_FIRSTSUBFOLDERS_FROMCHILD_WITHFOLDERPATH, entityLogicalName, entityId, this.ParentEntityLookupLogicalName, this.LookupLogicalName, folderPath, entityPrimaryKey))
			};

			// First subfolders are folders whose parent is named FolderPath and whose parent
			// carries the lookup that matches the record.
			var query = new QueryExpression("ace_folder")
								.Select("ace_folderid", "ace_name", "ace_parentfolderid", "statecode", this.LookupLogicalName)
								.OrderBy("ace_name");

			if (additionalProperties != null && additionalProperties.Length > 0)
			{
				query.ColumnSet.AddColumns(additionalProperties);
			}

			// An explicit Inner behaves the same as the default AddLink join used in the other
			// path builder.
			var link = query.AddLink("ace_folder", "ace_parentfolderid", "ace_folderid", JoinOperator.Inner);
			link.LinkCriteria.AddCondition("ace_name", ConditionOperator.Equal, this.FolderPath);

			var recordLink = link.AddLink(entityLogicalName, this.LookupLogicalName, this.ParentEntityLookupLogicalName, JoinOperator.Inner);
			recordLink.LinkCriteria.AddCondition(entityPrimaryKey, ConditionOperator.Equal, currentEntity.Id);

			if (!includeInactive)
			{
				query.Where("statecode", ConditionOperator.Equal, (int) ace_folderState.Active);
			}

			// Folder state is filtered only when inactive folders are excluded; the name filter on
			// the parent always applies.
			requests.FirstSubFoldersRequest = query.AsRetrieveMultipleRequest();

			// Roots are tied folders named FolderPath; the parent-based root test of the non-path
			// from-child builder is not used here.
			var fquery = new QueryExpression("ace_folder")
								.Select("ace_folderid", "ace_name", "ace_parentfolderid", "statecode", this.LookupLogicalName)
								.OrderBy("ace_name")
								.Where("ace_name", ConditionOperator.Equal, this.FolderPath);

			if (additionalProperties != null && additionalProperties.Length > 0) { fquery.ColumnSet.AddColumns(additionalProperties); }

			recordLink = fquery.AddLink(entityLogicalName, this.LookupLogicalName, this.ParentEntityLookupLogicalName, JoinOperator.Inner);
			recordLink.LinkCriteria.AddCondition(entityPrimaryKey, ConditionOperator.Equal, currentEntity.Id);

			if (!includeInactive)
			{
				fquery.Where("statecode", ConditionOperator.Equal, (int) ace_folderState.Active);
			}

			requests.RootFoldersRequest = fquery.AsRetrieveMultipleRequest();

			return requests;
		}

		/// <summary>
		/// From-child builder without a path: a root is a tied folder whose parent is missing or
		/// has no lookup value, so a folder below an untied parent still counts as a root. Outer
		/// joins plus an OR filter express "missing or empty" in one query, and the first-subfolder
		/// query repeats the same test one level higher.
		/// </summary>
		private LoadRootFoldersRequests GetRootFoldersFromChildRequests(EntityReference currentEntity, bool includeInactive, params String[] additionalProperties)
		{
			LoadRootFoldersRequests requests = new LoadRootFoldersRequests();

			string entityLogicalName = currentEntity.LogicalName;
			string entityId = currentEntity.Id.ToString("D");
			string entityPrimaryKey = GetPrimaryKeyAttribute(entityLogicalName);

			// Uses the five-parameter FROMCHILD templates, where {4} is the primary key.
			requests.RootDocCountRequest = new RetrieveMultipleRequest()
			{
				Query = new FetchExpression(string.Format(STR_FETCHXML_DOCCOUNT_ROOTFOLDERS_FROMCHILD, entityLogicalName, entityId, this.ParentEntityLookupLogicalName, this.LookupLogicalName, entityPrimaryKey))
			};

			requests.FirstSubDocCountRequest = new RetrieveMultipleRequest()
			{
				Query = new FetchExpression(string.Format(STR_FETCHXML_DOCCOUNT_FIRSTSUBFOLDERS_FROMCHILD, entityLogicalName, entityId, this.ParentEntityLookupLogicalName, this.LookupLogicalName, entityPrimaryKey))
			};

			requests.SecondSubFolderCountRequest = new RetrieveMultipleRequest()
			{
				Query = new FetchExpression(string.Format(STR_FETCHXML_FOLDERCOUNT_FIRSTSUBFOLDERS_FROMCHILD, entityLogicalName, entityId, this.ParentEntityLookupLogicalName, this.LookupLogicalName, entityPrimaryKey))
			};

			// build query to retrieve the 'first-subfolders' of the document sender entity.
			var query = new QueryExpression("ace_folder")
								.Select("ace_folderid", "ace_name", "ace_parentfolderid", "statecode", this.LookupLogicalName)
								.OrderBy("ace_name");
			if (additionalProperties != null && additionalProperties.Length > 0)
			{
				query.ColumnSet.AddColumns(additionalProperties);
			}

			// Outer join to the parent, aliased "root", so that the criteria below can test its
			// columns; the NotNull conditions on root then drop the rows where no parent exists.
			var link = query.AddLink("ace_folder", "ace_parentfolderid", "ace_folderid", JoinOperator.LeftOuter);
			// The alias must match the entity names used in the query criteria; renaming it
			// without updating them breaks the query.
			link.EntityAlias = "root";
			// Grandparent link, also outer, so that a missing grandparent yields nulls that the OR
			// filter below accepts.
			link.AddLink("ace_folder", "ace_parentfolderid", "ace_folderid", JoinOperator.LeftOuter).EntityAlias = "parent";
			// Satisfied when the root's parent is absent or has an empty lookup. This makes the
			// root the top tied folder in its chain.
			var filter = query.Criteria.AddFilter(LogicalOperator.Or);
			filter.AddCondition("parent", "ace_folderid", ConditionOperator.Null);
			filter.AddCondition("parent", this.LookupLogicalName, ConditionOperator.Null);
			// With the NotNull condition on root's lookup, these turn the outer join into a
			// required parent that is itself tied.
			query.Criteria.AddCondition("root", "ace_folderid", ConditionOperator.NotNull);
			query.Criteria.AddCondition("root", this.LookupLogicalName, ConditionOperator.NotNull);

			// Hung off the "root" link, so the record match applies to the parent's lookup and not
			// to the subfolder's.
			var firstlink = link.AddLink(entityLogicalName, this.LookupLogicalName, this.ParentEntityLookupLogicalName, JoinOperator.Inner);
			firstlink.LinkCriteria.AddCondition(entityPrimaryKey, ConditionOperator.Equal, currentEntity.Id);

			if (!includeInactive)
			{
				query.Where("statecode", ConditionOperator.Equal, (int) ace_folderState.Active);
			}

			// The statecode condition applies to the subfolder only; root and grandparent states
			// are not checked.
			requests.FirstSubFoldersRequest = query.AsRetrieveMultipleRequest();

			// build query to retrieve the root folders of the sender entity
			var fquery = new QueryExpression("ace_folder")
								.Select("ace_folderid", "ace_name", "ace_parentfolderid", "statecode", this.LookupLogicalName)
								.OrderBy("ace_name");

			// Extra columns for the root list, added only when present.
			if (additionalProperties != null && additionalProperties.Length > 0)
			{
				fquery.ColumnSet.AddColumns(additionalProperties);
			}

			// Outer join so folders without any parent are kept; the "parent" alias is what the OR
			// filter below refers to.
			fquery.AddLink("ace_folder", "ace_parentfolderid", "ace_folderid", JoinOperator.LeftOuter).EntityAlias = "parent";
			// A folder is a root if its parent is missing or carries no lookup. For example, a
			// chain G → R → S where only R and S hold the lookup makes R the root and S one of its
			// first subfolders.
			var ffilter = fquery.Criteria.AddFilter(LogicalOperator.Or);
			ffilter.AddCondition("parent", "ace_folderid", ConditionOperator.Null);
			ffilter.AddCondition("parent", this.LookupLogicalName, ConditionOperator.Null);

			// The root itself must carry the lookup that matches the record.
			var lastlink = fquery.AddLink(entityLogicalName, this.LookupLogicalName, this.ParentEntityLookupLogicalName, JoinOperator.Inner);
			lastlink.LinkCriteria.AddCondition(entityPrimaryKey, ConditionOperator.Equal, currentEntity.Id);

			if (!includeInactive)
			{
				fquery.Where("statecode", ConditionOperator.Equal, (int) ace_folderState.Active);
			}

			// The resulting roots are those tied folders whose parent is missing or untied.
			requests.RootFoldersRequest = fquery.AsRetrieveMultipleRequest();

			return requests;
		}

		/// <summary>
		/// Variant for MetadataCache.IsCrm2011 in which every parent link is an inner join. A root
		/// here must have an existing parent folder with an empty lookup; a folder with no parent
		/// at all is not returned as a root by these queries.
		/// </summary>
		private LoadRootFoldersRequests GetRootFoldersFromChildRequests2011(EntityReference currentEntity, bool includeInactive, params String[] additionalProperties)
		{
			LoadRootFoldersRequests requests = new LoadRootFoldersRequests();

			String entityLogicalName = currentEntity.LogicalName;
			String entityId = currentEntity.Id.ToString("D");

			// get the primary key attribute of the current entity
			String entityPrimaryKey = GetPrimaryKeyAttribute(entityLogicalName);

			// Root document counts: the document's folder must have a parent (ace_folder1) whose
			// {3} lookup is null.
			requests.RootDocCountRequest = new RetrieveMultipleRequest()
			{
				Query = new FetchExpression(string.Format(STR_FETCHXML_DOCCOUNT_ROOTFOLDERS_FROMCHILD_2011, entityLogicalName, entityId, this.ParentEntityLookupLogicalName, this.LookupLogicalName, entityPrimaryKey))
			};

			// First-subfolder document counts: the document's folder, its parent (the root) and
			// the root's parent with an empty lookup must all exist.
			requests.FirstSubDocCountRequest = new RetrieveMultipleRequest()
			{
				Query = new FetchExpression(string.Format(STR_FETCHXML_DOCCOUNT_FIRSTSUBFOLDERS_FROMCHILD_2011, entityLogicalName, entityId, this.ParentEntityLookupLogicalName, this.LookupLogicalName, entityPrimaryKey))
			};

			// Child-folder counts grouped by first-subfolder id, under the same three-level
			// inner-join chain ending in a great-grandparent with an empty lookup.
			requests.SecondSubFolderCountRequest = new RetrieveMultipleRequest()
			{
				Query = new FetchExpression(string.Format(STR_FETCHXML_FOLDERCOUNT_FIRSTSUBFOLDERS_FROMCHILD_2011, entityLogicalName, entityId, this.ParentEntityLookupLogicalName, this.LookupLogicalName, entityPrimaryKey))
			};

			// build query to retrieve the 'first-subfolders' of the document sender entity.
			var query = new QueryExpression("ace_folder")
								.Select("ace_folderid", "ace_name", "ace_parentfolderid", "statecode", this.LookupLogicalName)
								.OrderBy("ace_name");

			if (additionalProperties != null && additionalProperties.Length > 0)
			{
				query.ColumnSet.AddColumns(additionalProperties);
			}

			// Default inner join: every first subfolder must have a parent, which serves as the
			// root.
			var link = query.AddLink("ace_folder", "ace_parentfolderid", "ace_folderid");
			// Requires the root's own parent to exist and to have no lookup value.
			link.AddLink("ace_folder", "ace_parentfolderid", "ace_folderid").LinkCriteria.AddCondition(this.LookupLogicalName, ConditionOperator.Null);

			// The root (the parent link) must carry the lookup matching the record.
			var firstlink = link.AddLink(entityLogicalName, this.LookupLogicalName, this.ParentEntityLookupLogicalName, JoinOperator.Inner);
			firstlink.LinkCriteria.AddCondition(entityPrimaryKey, ConditionOperator.Equal, currentEntity.Id);

			if (!includeInactive)
			{
				query.Where("statecode", ConditionOperator.Equal, (int) ace_folderState.Active);
			}

			// As in the other builders, only the subfolder's state is filtered.
			requests.FirstSubFoldersRequest = query.AsRetrieveMultipleRequest();

			// build query to retrieve the root folders of the sender entity
			var fquery = new QueryExpression("ace_folder")
								.Select("ace_folderid", "ace_name", "ace_parentfolderid", "statecode", this.LookupLogicalName)
								.OrderBy("ace_name");

			if (additionalProperties != null && additionalProperties.Length > 0) { fquery.ColumnSet.AddColumns(additionalProperties); }

			// Inner join: a root must have a parent folder, and that parent's lookup must be
			// empty.
			fquery.AddLink("ace_folder", "ace_parentfolderid", "ace_folderid").LinkCriteria.AddCondition(this.LookupLogicalName, ConditionOperator.Null);

			// The root itself is matched to the record through its own lookup value.
			var lastlink = fquery.AddLink(entityLogicalName, this.LookupLogicalName, this.ParentEntityLookupLogicalName, JoinOperator.Inner);
			lastlink.LinkCriteria.AddCondition(entityPrimaryKey, ConditionOperator.Equal, currentEntity.Id);

			if (!includeInactive)
			{
				fquery.Where("statecode", ConditionOperator.Equal, (int) ace_folderState.Active);
			}

			// The root list follows the same ordering and state rule as in the other builders.
			requests.RootFoldersRequest = fquery.AsRetrieveMultipleRequest();

			return requests;
		}
	}
}
