/*
 * Defines the ace_documentcontrolconfig record type as constants: its table name, its column names
 * and its choice values, so code that reads or writes these configuration records can use them
 * instead of literal strings. Three nested enums map stored option integers to named members with
 * DescriptionAttribute labels. AttrNames holds the column logical names as const strings. No type
 * here has behavior or state, and the values only stay useful while they match the names and
 * numbers stored on the platform.
 */
namespace ace.DocumentList.Engine
{
	using System.ComponentModel;
	using System.Runtime.Serialization;
	using System;

	[System.Runtime.Serialization.DataContractAttribute()]
	public static class ace_documentcontrolconfig
	{

		/// <summary>
		/// EntityLogicalName and SchemaName hold the same text here, but they are kept as separate
		/// constants because the two can differ, as they do for activitymimeattachment.
		/// </summary>
		public const string EntityLogicalName = "ace_documentcontrolconfig";

		public const string SchemaName = "ace_documentcontrolconfig";

		public class ace_documentcontrolconfigEnums
		{

			/// <summary>
			/// These option values are large custom numbers that must match the stored data
			/// exactly. They run in sequence, for example Entity 805290000 and ReferencedEntity
			/// 805290001, and renumbering a member would make existing records read as a different
			/// choice.
			/// </summary>
			[System.Runtime.Serialization.DataContractAttribute()]
			public enum ace_documentcontrolconfig_ace_showfoldersfrom
			{

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Entity")]
				Entity = 805290000,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Referenced Entity")]
				ReferencedEntity = 805290001,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Folder ID Attribute")]
				FolderIDAttribute = 805290002,
			}

			/// <summary>
			/// As with ContextMenu, state uses 0 and 1 while status uses 1 and 2 for the same
			/// labels, so Active is 0 here but 1 in the status enum.
			/// </summary>
			[System.Runtime.Serialization.DataContractAttribute()]
			public enum ace_documentcontrolconfig_statecode
			{

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Active")]
				Active = 0,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Inactive")]
				Inactive = 1,
			}

			[System.Runtime.Serialization.DataContractAttribute()]
			public enum ace_documentcontrolconfig_statuscode
			{

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Active")]
				Active = 1,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Inactive")]
				Inactive = 2,
			}
		}

		/// <summary>
		/// Each entry is a column logical name and nothing more. It carries no type, so callers
		/// must know for themselves whether a column holds text, a number, an option value or a
		/// reference. Because the strings are const, a renamed column needs both this value and
		/// every compiled caller to be updated.
		/// </summary>
		public class AttrNames
		{

			/// <summary>
			/// The names are listed alphabetically, with the custom ace_ columns ahead of the
			/// common system columns that follow.
			/// </summary>
			public const string ace_allowbrowsing = "ace_allowbrowsing";

			public const string ace_automaticfoldercreation = "ace_automaticfoldercreation";

			public const string ace_columnconfiguration = "ace_columnconfiguration";

			public const string ace_controlid = "ace_controlid";

			public const string ace_defaultnameattribute = "ace_defaultnameattribute";

			public const string ace_documentconfigid = "ace_documentconfigid";

			public const string ace_documentcontrolconfigid = "ace_documentcontrolconfigid";

			public const string ace_documentpreviewwidth = "ace_documentpreviewwidth";

			public const string ace_entitylogicalname = "ace_entitylogicalname";

			public const string ace_flatlistconfigid = "ace_flatlistconfigid";

			public const string ace_folderlookuplogicalname = "ace_folderlookuplogicalname";

			public const string ace_folderpath = "ace_folderpath";

			public const string ace_foldertreewidth = "ace_foldertreewidth";

			public const string ace_gridcontextmenu = "ace_gridcontextmenu";

			public const string ace_loadfirstsubfoldersonly = "ace_loadfirstsubfoldersonly";

			public const string ace_name = "ace_name";

			public const string ace_parentcontrolconfigid = "ace_parentcontrolconfigid";

			public const string ace_parententitylookuplogicalname = "ace_parententitylookuplogicalname";

			public const string ace_parentfolderid = "ace_parentfolderid";

			public const string ace_referencedentitylogicalname = "ace_referencedentitylogicalname";

			public const string ace_rootfolderidattributelogicalname = "ace_rootfolderidattributelogicalname";

			public const string ace_showdocumentpreview = "ace_showdocumentpreview";

			public const string ace_showfoldersfrom = "ace_showfoldersfrom";

			public const string ace_showfoldertree = "ace_showfoldertree";

			public const string ace_treecontextmenu = "ace_treecontextmenu";

			public const string ace_webdavfoldername = "ace_webdavfoldername";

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
	}
}
