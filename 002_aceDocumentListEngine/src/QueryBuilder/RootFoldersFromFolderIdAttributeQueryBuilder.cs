/*
 * Builds, without executing, the RetrieveMultiple requests that load the folder tree for one
 * record whose lookup column (RootFolderIdAttributeLogicalName) points at its root folder.
 * CreateLoadRootFoldersRequests fills one LoadRootFoldersRequests with three aggregate FetchXML
 * counts and two folder queries. RootFolderIdAttributeLogicalName must be set before that call,
 * because every request joins on it. Loading all folders is not supported by this builder.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using ace.DocumentList.Engine.Helper;
using ace.DocumentList.Messages;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace ace.DocumentList.Engine.QueryBuilder {
	public class RootFoldersFromFolderIdAttributeQueryBuilder : RootFoldersQueryBuilderBase {
		public RootFoldersFromFolderIdAttributeQueryBuilder(MetadataCache metadataCache)
			: base(metadataCache) { }

		/// <summary>
		/// Lookup column on the current entity that holds the root folder id; it fills placeholder
		/// {3} in the FetchXML templates and is the join target in both QueryExpressions.
		/// </summary>
		[ExcludeFromCodeCoverage]
		public String RootFolderIdAttributeLogicalName { get; set; }

		public override LoadRootFoldersRequests CreateLoadRootFoldersRequests(EntityReference currentEntity, Boolean includeInactive, List<Guid> expandedFolderIds, String[] additionalAttributes) {
			var result = new LoadRootFoldersRequests();

			//create requests for document count
			//fetch document count on current entity and/or sub parent folders
			var currentEntityLogicalName = currentEntity.LogicalName;
			// The "D" format yields the hyphenated form without braces, which is inserted as
			// placeholder {2}, the filter value in the FetchXML conditions.
			var currentEntityId = currentEntity.Id.ToString("D");
			// Resolved through the metadata cache; fills placeholder {1} and is the filter column
			// on the current-entity link in both folder queries.
			var currentEntityPrimaryKeyAttr = base.GetPrimaryKeyAttribute(currentEntityLogicalName);

			// Counts documents that sit directly in the root folder, grouped by folder and
			// statecode. includeInactive is not applied to any count, so each state comes back as
			// its own row.
			result.RootDocCountRequest = new RetrieveMultipleRequest {
				Query = new FetchExpression(
					String.Format(STR_FETCHXML_DOCCOUNT,
					currentEntityLogicalName,
					currentEntityPrimaryKeyAttr,
					currentEntityId,
					RootFolderIdAttributeLogicalName
				))
			};

			// Counts documents in the root folder's direct subfolders, giving one row per
			// subfolder and document state.
			result.FirstSubDocCountRequest = new RetrieveMultipleRequest {
				Query = new FetchExpression(
					String.Format(STR_FETCHXML_DOCCOUNT_FIRSTSUBFOLDERS,
					currentEntityLogicalName,
					currentEntityPrimaryKeyAttr,
					currentEntityId,
					RootFolderIdAttributeLogicalName
				))
			};

			//fetch sub parent folder count
			result.SecondSubFolderCountRequest = new RetrieveMultipleRequest {
				Query = new FetchExpression(
					String.Format(STR_FETCHXML_FOLDERCOUNT_FIRSTSUBFOLDERS,
					currentEntityLogicalName,
					currentEntityPrimaryKeyAttr,
					currentEntityId,
					RootFolderIdAttributeLogicalName
				))
			};

			//create request for sub parent folders
			var firstSubFolderQuery = new QueryExpression(FolderHelper.EntityLogicalName)
				.Select(
					FolderHelper.AttrNames.ace_folderid,
					FolderHelper.AttrNames.ace_name,
					FolderHelper.AttrNames.ace_parentfolderid,
					FolderHelper.AttrNames.statecode
				)
				.OrderBy(FolderHelper.AttrNames.ace_name);

			// Extra columns are appended only when some are given, after the four base columns.
			if (additionalAttributes != null && additionalAttributes.Length > 0) {
				firstSubFolderQuery.ColumnSet.AddColumns(additionalAttributes);
			}

			// Join chain: child folder's ace_parentfolderid to the parent folder's id, then the
			// parent's id to the current record's lookup column. Filtering that record by primary
			// key leaves only the root's direct subfolders.
			firstSubFolderQuery.AddLink(FolderHelper.EntityLogicalName, FolderHelper.AttrNames.ace_parentfolderid, FolderHelper.AttrNames.ace_folderid)
				.AddLink(currentEntity.LogicalName, FolderHelper.AttrNames.ace_folderid, RootFolderIdAttributeLogicalName).LinkCriteria.AddCondition(
					currentEntityPrimaryKeyAttr,
					ConditionOperator.Equal,
					new Object[] { currentEntity.Id });

			if (!includeInactive) {
				// The active-state condition is placed on the child folders only; the linked
				// parent folder is not filtered by state.
				firstSubFolderQuery.Where(FolderHelper.AttrNames.statecode, ConditionOperator.Equal, (Int32)FolderHelper.ace_folderEnums.ace_folder_statecode.Active);
			}

			result.FirstSubFoldersRequest = firstSubFolderQuery.AsRetrieveMultipleRequest();

			//create request for root folders
			var rootFoldersQuery = new QueryExpression(FolderHelper.EntityLogicalName)
				.Select(
					FolderHelper.AttrNames.ace_folderid,
					FolderHelper.AttrNames.ace_name,
					FolderHelper.AttrNames.ace_parentfolderid,
					FolderHelper.AttrNames.statecode
				)
				.OrderBy(FolderHelper.AttrNames.ace_name);

			if (additionalAttributes != null && additionalAttributes.Length > 0) {
				rootFoldersQuery.ColumnSet.AddColumns(additionalAttributes);
			}

			// A single join of folder id to the lookup column, filtered to one record, returns at
			// most the one folder that record points to.
			rootFoldersQuery.AddLink(currentEntity.LogicalName, FolderHelper.AttrNames.ace_folderid, RootFolderIdAttributeLogicalName)
				.LinkCriteria.AddCondition(
					currentEntityPrimaryKeyAttr,
					ConditionOperator.Equal,
					new Object[] { currentEntity.Id });

			if (!includeInactive) {
				rootFoldersQuery.Where(FolderHelper.AttrNames.statecode, ConditionOperator.Equal, (Int32)FolderHelper.ace_folderEnums.ace_folder_statecode.Active);
			}

			result.RootFoldersRequest = rootFoldersQuery.AsRetrieveMultipleRequest();

			//return
			return result;
		}

		/// <summary>
		/// Only root-level loading is supported here; this call always throws
		/// NotSupportedException.
		/// </summary>
		public override LoadRootFoldersRequests CreateLoadAllFoldersRequests(EntityReference currentEntity, Boolean includeInactive, String[] additionalAttributes) {
			throw new NotSupportedException();
		}

		/// <summary>
		/// Placeholders: {0} is the entity logical name, {1} its primary key, {2} the record id and
		/// {3} the lookup column. The inner join drops documents outside the referenced folder.
		/// </summary>
		private static readonly String STR_FETCHXML_DOCCOUNT = @"
<fetch distinct='false' no-lock='true' mapping='logical' aggregate='true'>
	<entity name='ace_document'>
		<attribute name='ace_folderid' alias='ace_folderid' groupby='true' />
		<attribute name='statecode' alias='statecode' groupby='true' />
		<attribute name='ace_documentid' alias='ace_document_count' aggregate='count' />
		<link-entity name='{0}' to='ace_folderid' from='{3}' link-type='inner' alias='regardingobject'>
			<filter type='and'>
				<condition attribute='{1}' operator='eq' value='{2}' /> 
			</filter>
		</link-entity>
	</entity>
</fetch>";

		private static readonly String STR_FETCHXML_DOCCOUNT_FIRSTSUBFOLDERS = @"
<fetch distinct='false' no-lock='true' mapping='logical' aggregate='true'>
	<entity name='ace_document'>
		<attribute name='ace_folderid' alias='ace_folderid' groupby='true' />
		<attribute name='statecode' alias='statecode' groupby='true' />
		<attribute name='ace_documentid' alias='ace_document_count' aggregate='count' />
		<link-entity name='ace_folder' to='ace_folderid' from='ace_folderid' link-type='inner' alias='ace_folder1'>
			<link-entity name='{0}' to='ace_parentfolderid' from='{3}' link-type='inner' alias='regardingobject'>
				<filter type='and'>
					<condition attribute='{1}' operator='eq' value='{2}' /> 
				</filter>
			</link-entity>
		</link-entity>
	</entity>
</fetch>";

		/// <summary>
		/// Counts the subfolders of each first-level subfolder, which are the root's grandchildren,
		/// grouped by their parent. ace_folder1 is the first-level folder, whose own parent must
		/// equal the record's lookup column.
		/// </summary>
		private static readonly String STR_FETCHXML_FOLDERCOUNT_FIRSTSUBFOLDERS = @"
<fetch distinct='false' no-lock='true' mapping='logical' aggregate='true'>
	<entity name='ace_folder'>
		<attribute name='ace_parentfolderid' alias='ace_parentfolderid' groupby='true' />
		<attribute name='ace_folderid' alias='ace_subfolder_count' aggregate='count' />
		<link-entity name='ace_folder' from='ace_folderid' to='ace_parentfolderid' link-type='inner' alias='ace_folder1'>
			<link-entity name='{0}' to='ace_parentfolderid' from='{3}' link-type='inner' alias='regardingobject'>
				<filter type='and'>
					<condition attribute='{1}' operator='eq' value='{2}' /> 
				</filter>
			</link-entity>
		</link-entity>
	</entity>
</fetch>";
	}
}
