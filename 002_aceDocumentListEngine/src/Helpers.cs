/*
 * Describes the three CRM tables the engine works with: documents, folders and lock records. Each
 * gets a static class holding its logical name, its attribute-name constants and its state and
 * status option values, so queries can refer to these instead of literal strings. The document and
 * folder classes also carry aggregate FetchXML templates whose {0} placeholder must be replaced
 * with a parent folder id before the query is sent. LockInfo adds the behaviour: a QueryExpression
 * for locks that are still in force, built with the Where extensions from QueryExtension, and the
 * message text that DocumentLockedException uses.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Microsoft.Xrm.Sdk;

namespace ace.DocumentList.Engine
{
	[DataContract]
	public static class DocumentHelper
	{
		public const string EntityLogicalName = "ace_document";
		public const string SchemaName = "ace_document";

        /// <summary>
        /// Unlike DocumentContextFactory.CreateDocumentContext, this one rejects a null service up
        /// front with ArgumentNullException, so the failure surfaces here rather than later inside
        /// DocumentContext.
        /// </summary>
        public static IDocumentContext CreateDocumentContext( IOrganizationService crmService )
        {
            if( crmService == null ) {
                throw new ArgumentNullException( "crmService" );
            }
            return new DocumentContext( crmService );
        }

		/// <summary>
		/// Logical attribute names of the ace_document table, lowercase as CRM expects them in
		/// column sets, conditions and GetAttributeValue calls.
		/// </summary>
		public class AttrNames
		{
			public const string ace_altsystemid = "ace_altsystemid";
			public const string ace_contentmodifiedby = "ace_contentmodifiedby";
			public const string ace_contentmodifiedon = "ace_contentmodifiedon";
			public const string ace_documentid = "ace_documentid";
			public const string ace_externalid = "ace_externalid";
			public const string ace_filesize = "ace_filesize";
			public const string ace_folderid = "ace_folderid";
			public const string ace_isbatchprocessing = "ace_isbatchprocessing";
			public const string ace_name = "ace_name";
			public const string ace_originaldocumentid = "ace_originaldocumentid";
			public const string ace_pdfid = "ace_pdfid";
			public const string ace_readonly = "ace_readonly";
			public const string ace_storetype = "ace_storetype";
			public const string createdby = "createdby";
			public const string createdon = "createdon";
			public const string createdonbehalfby = "createdonbehalfby";
			public const string importsequencenumber = "importsequencenumber";
			public const string modifiedby = "modifiedby";
			public const string modifiedon = "modifiedon";
			public const string modifiedonbehalfby = "modifiedonbehalfby";
			public const string overriddencreatedon = "overriddencreatedon";
			public const string ownerid = "ownerid";
			public const string owningbusinessunit = "owningbusinessunit";
			public const string owningteam = "owningteam";
			public const string owninguser = "owninguser";
			public const string statecode = "statecode";
			public const string statuscode = "statuscode";
			public const string timezoneruleversionnumber = "timezoneruleversionnumber";
			public const string utcconversiontimezonecode = "utcconversiontimezonecode";
			public const string versionnumber = "versionnumber";
		}

        /// <summary>
        /// The option values here must match the CRM table. Note that statecode and statuscode are
        /// numbered separately, for example Active is 0 as a state but 1 as a status. Cast to int
        /// when putting them into a condition, as GetActiveLockQuery does.
        /// </summary>
        public class ace_documentEnums
        {
			[DataContract]
			public enum ace_document_statecode
			{
				[Description("Active")]
				[EnumMember]
				Active = 0,
				[Description("Inactive")]
				[EnumMember]
				Inactive = 1,
			}

			[DataContract]
			public enum ace_document_statuscode
			{
				[Description("Active")]
				[EnumMember]
				Active = 1,
				[Description("Inactive")]
				[EnumMember]
				Inactive = 2,
				/// <summary>
				/// Archived uses a custom option value of 805290000 rather than 3, so statuscode
				/// values are not contiguous and must not be range-checked as 1..n.
				/// </summary>
				[Description("Archived")]
				[EnumMember]
				Archived = 805290000,
			}
        }

        /// <summary>
        /// Counts documents per child folder of the folder given in {0}, split by document
        /// statecode. The documents are inner-joined to their folder, and only folders whose parent
        /// is {0} are kept. Each result row carries ace_folderid, statecode and ace_document_count.
        /// A child folder with no documents produces no row, so a missing folder means zero.
        /// </summary>
        internal static string STR_FETCHXML_DOCCOUNT_SUBFOLDERS = 
@"
<fetch distinct='false' no-lock='true' mapping='logical' aggregate='true'>
	<entity name='ace_document'>
		<attribute name='ace_folderid' alias='ace_folderid' groupby='true' />
		<attribute name='statecode' alias='statecode' groupby='true' />
		<attribute name='ace_documentid' alias='ace_document_count' aggregate='count' />
		<link-entity name='ace_folder' to='ace_folderid' from='ace_folderid' link-type='inner' alias='ace_folder1'>
			<filter type='and'>
				<condition attribute='ace_parentfolderid' operator='eq' value='{0}' />
			</filter>
		</link-entity>
	</entity>
</fetch>";
	}
}


namespace ace.DocumentList.Engine
{
	using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
	using System;
    using System.ComponentModel;
	using System.Runtime.Serialization;

	[DataContract]
	public static class FolderHelper
	{
		public const string EntityLogicalName = "ace_folder";
		public const string SchemaName = "ace_folder";

		public sealed class Relations
		{
			/// <summary>
			/// Role-qualified handle on the folder-to-folder relationship; it is set once by the
			/// static constructor and read through this field.
			/// </summary>
			public static readonly Relationship ReferencedFolders;

			static Relations()
			{
				// Because the relationship joins ace_folder to itself, the SDK cannot tell which
				// side the primary record is on without an EntityRole. Referenced marks the
				// primary record as the referenced side of the self-reference.
				ReferencedFolders = new Relationship("ace_ace_folder_ace_folder") { PrimaryEntityRole = EntityRole.Referenced };
			}
		}

		/// <summary>
		/// Logical attribute names of the ace_folder table, including the self-lookup
		/// ace_parentfolderid that both FetchXML templates filter on.
		/// </summary>
		public class AttrNames
		{
			public const string ace_accountid = "ace_accountid";
			public const string ace_contactid = "ace_contactid";
			public const string ace_controlconfigurationid = "ace_controlconfigurationid";
			public const string ace_folderid = "ace_folderid";
			public const string ace_globaldocumentsid = "ace_globaldocumentsid";
			public const string ace_isbatchprocessing = "ace_isbatchprocessing";
			public const string ace_name = "ace_name";
			public const string ace_parentfolderid = "ace_parentfolderid";
			public const string ace_readonly = "ace_readonly";
			public const string ace_restricted = "ace_restricted";
			public const string ace_storetype = "ace_storetype";
			public const string createdby = "createdby";
			public const string createdon = "createdon";
			public const string createdonbehalfby = "createdonbehalfby";
			public const string importsequencenumber = "importsequencenumber";
			public const string modifiedby = "modifiedby";
			public const string modifiedon = "modifiedon";
			public const string modifiedonbehalfby = "modifiedonbehalfby";
			public const string overriddencreatedon = "overriddencreatedon";
			public const string ownerid = "ownerid";
			public const string owningbusinessunit = "owningbusinessunit";
			public const string owningteam = "owningteam";
			public const string owninguser = "owninguser";
			public const string statecode = "statecode";
			public const string statuscode = "statuscode";
			public const string timezoneruleversionnumber = "timezoneruleversionnumber";
			public const string utcconversiontimezonecode = "utcconversiontimezonecode";
			public const string versionnumber = "versionnumber";
		}

		/// <summary>
		/// Field names in the spelling the root folder query builders use.
		/// </summary>
		public class Fields
		{
			/// <summary>
			/// Each constant aliases an AttrNames entry, so the value is still the lowercase
			/// logical name. For example, ace_ParentFolderId is "ace_parentfolderid"; only the C#
			/// identifier is mixed case.
			/// </summary>
			public const string ace_folderId = AttrNames.ace_folderid;
			public const string ace_name = AttrNames.ace_name;
			public const string ace_ParentFolderId = AttrNames.ace_parentfolderid;
			public const string StateCode = AttrNames.statecode;
			public const string ownerid = AttrNames.ownerid;
		}

        /// <summary>
        /// Folders have only the two default status values, with no Archived option as documents
        /// have.
        /// </summary>
        public class ace_folderEnums
        {
			[DataContract]
			public enum ace_folder_statecode
			{
				[Description("Active")]
				[EnumMember]
				Active = 0,
				[Description("Inactive")]
				[EnumMember]
				Inactive = 1,
			}

			[DataContract]
			public enum ace_folder_statuscode
			{
				[Description("Active")]
				[EnumMember]
				Active = 1,
				[Description("Inactive")]
				[EnumMember]
				Inactive = 2,
			}
        }

        /// <summary>
        /// Counts the subfolders of each child folder of {0}, that is, the folders two levels below
        /// {0}. Folders are joined to their own parent, the parent is kept only if its parent is
        /// {0}, and rows are grouped by that parent, giving ace_parentfolderid and
        /// ace_subfolder_count. A child of {0} with no subfolders yields no row.
        /// </summary>
        internal static string STR_FETCHXML_FOLDERCOUNT_SUBFOLDERS =
@"
<fetch distinct='false' no-lock='true' mapping='logical' aggregate='true'>
	<entity name='ace_folder'>
		<attribute name='ace_parentfolderid' alias='ace_parentfolderid' groupby='true' />
		<attribute name='ace_folderid' alias='ace_subfolder_count' aggregate='count' />
		<link-entity name='ace_folder' to='ace_parentfolderid' from='ace_folderid' link-type='inner' alias='ace_folder1'>
			<filter type='and'>
				<condition attribute='ace_parentfolderid' operator='eq' value='{0}' /> 
			</filter>
		</link-entity>
	</entity>
</fetch>";
	}
}


namespace ace.DocumentList.Engine
{
	using Microsoft.Xrm.Sdk;
	using Microsoft.Xrm.Sdk.Query;
	using System;
	using System.Linq;
    using System.ComponentModel;
	using System.Runtime.Serialization;
	using ace.DocumentList.Engine.Resources;

	[DataContract]
	public static class LockInfo
	{
		/// <summary>
		/// Logical name of the lock record table, checked case-insensitively by GetLockInfoText
		/// before the entity is formatted.
		/// </summary>
		public const string EntityLogicalName = "ace_lockinfo";
		public const string SchemaName = "ace_lockinfo";

		public class AttrNames
		{
			public const string ace_documentid = "ace_documentid";
			public const string ace_lockedbyid = "ace_lockedbyid";
			public const string ace_lockedsince = "ace_lockedsince";
			public const string ace_lockeduntil = "ace_lockeduntil";
			public const string ace_lockinfoid = "ace_lockinfoid";
			public const string ace_name = "ace_name";
			public const string createdby = "createdby";
			public const string createdon = "createdon";
			public const string createdonbehalfby = "createdonbehalfby";
			public const string importsequencenumber = "importsequencenumber";
			public const string modifiedby = "modifiedby";
			public const string modifiedon = "modifiedon";
			public const string modifiedonbehalfby = "modifiedonbehalfby";
			public const string organizationid = "organizationid";
			public const string overriddencreatedon = "overriddencreatedon";
			public const string statecode = "statecode";
			public const string statuscode = "statuscode";
			public const string timezoneruleversionnumber = "timezoneruleversionnumber";
			public const string utcconversiontimezonecode = "utcconversiontimezonecode";
			public const string versionnumber = "versionnumber";
		}

        /// <summary>
        /// These values feed GetActiveLockQuery, which keeps only lock records whose statecode is
        /// Active (0).
        /// </summary>
        public class ace_lockinfoEnums
        {
			[DataContract]
			public enum ace_lockinfo_statecode
			{
				[Description("Active")]
				[EnumMember]
				Active = 0,
				[Description("Inactive")]
				[EnumMember]
				Inactive = 1,
			}

			[DataContract]
			public enum ace_lockinfo_statuscode
			{
				[Description("Active")]
				[EnumMember]
				Active = 1,
				[Description("Inactive")]
				[EnumMember]
				Inactive = 2,
			}
        }

		/// <summary>
		/// Matches lock records that are active and either have no ace_lockeduntil, taken as
		/// open-ended, or expire after now. The OR pair goes into its own nested filter, which is
		/// ANDed with the statecode condition. The query sets no columns, no document filter and no
		/// ordering, so callers add those. DateTime.UtcNow is captured when the query is built, so
		/// a query kept and reused keeps comparing against that moment. Rebuild it for each check.
		/// </summary>
		public static QueryExpression GetActiveLockQuery()
		{
			return new QueryExpression(LockInfo.EntityLogicalName)
				.Where("statecode", ConditionOperator.Equal, (int)ace_lockinfoEnums.ace_lockinfo_statecode.Active)
				.Where(new[]
					{
						new ConditionExpression("ace_lockeduntil", ConditionOperator.Null),
						new ConditionExpression("ace_lockeduntil", ConditionOperator.GreaterThan, DateTime.UtcNow),
					}, LogicalOperator.Or);
		}

		/// <summary>
		/// Builds the user-facing locked message from a lock record. A null entity returns null
		/// rather than throwing. Any other table raises ArgumentException. A missing lock owner or
		/// lock time falls back to a default instead of failing.
		/// </summary>
		public static String GetLockInfoText(this Entity lockInfoEntity)
		{
			string stringToReturn = null;
			if (lockInfoEntity != null)
			{
				// do some checks
				if (!string.Equals(lockInfoEntity.LogicalName, EntityLogicalName, StringComparison.OrdinalIgnoreCase))
				{
					// The Strings.ErrorInvalidEntityLogicalName format receives the actual logical
					// name first and the expected ace_lockinfo second.
					throw new ArgumentException(string.Format(Strings.ErrorInvalidEntityLogicalName,
						lockInfoEntity.LogicalName, LockInfo.EntityLogicalName));
				}

				// get attributes
				var lockedBy = lockInfoEntity.GetAttributeValue<EntityReference>(AttrNames.ace_lockedbyid);
				var lockedSince = lockInfoEntity.GetAttributeValue<DateTime?>(LockInfo.AttrNames.ace_lockedsince);

				// create output
				string lockedByString = "Unbekannt";
				// An absent lookup and a lookup whose Name is empty both keep the fixed fallback
				// text, which is a literal here and not taken from the Strings resources.
				if (lockedBy != null && !string.IsNullOrEmpty(lockedBy.Name))
				{
					lockedByString = lockedBy.Name;
				}

				// Without a stored lock time, the current local time is shown. Otherwise the
				// stored value is converted to the server's local time, and both cases are printed
				// as day.month.four-digit-year and 24-hour hours:minutes.
				if (!lockedSince.HasValue)
				{
					lockedSince = DateTime.Now;
				}
				else
				{
					lockedSince = lockedSince.Value.ToLocalTime();
				}

				// set result
				stringToReturn = string.Format(Strings.ErrorFileLocked,
					lockedByString, lockedSince.Value.ToString("dd.MM.yyyy HH:mm"));
			}
			// Null only when lockInfoEntity was null; every other path either throws or returns
			// formatted text.
			return stringToReturn;
		}
	}
}
