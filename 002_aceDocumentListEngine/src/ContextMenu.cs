/*
 * Defines the ace_contextmenu record type as constants: its table name, its column names and its
 * integer choice values, so other code can use these instead of literal strings. The nested enums
 * turn stored option integers into named members, and each member has a DescriptionAttribute
 * label. AttrNames lists column logical names. Nothing here runs or holds state, so callers read
 * the constants directly.
 */
namespace ace.DocumentList.Engine
{
	using System.ComponentModel;
	using System.Runtime.Serialization;

	[System.Runtime.Serialization.DataContractAttribute()]
	public static class ContextMenu
	{

		/// <summary>
		/// These are const, so each value is copied into every calling assembly at compile time,
		/// and changing one means rebuilding all callers.
		/// </summary>
		public const string EntityLogicalName = "ace_contextmenu";

		public const string SchemaName = "ace_contextmenu";

		public class ace_contextmenuEnums
		{

			/// <summary>
			/// Members carry the stored integers, so a stored 2 casts to Tree. An unlisted value
			/// such as 3 still casts, but it matches no member.
			/// </summary>
			[System.Runtime.Serialization.DataContractAttribute()]
			public enum ace_contextmenu_ace_type
			{

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Grid")]
				Grid = 1,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Tree")]
				Tree = 2,
			}

			[System.Runtime.Serialization.DataContractAttribute()]
			public enum ace_contextmenu_statecode
			{

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Active")]
				Active = 0,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Inactive")]
				Inactive = 1,
			}

			/// <summary>
			/// Status numbers are one higher than the state numbers above: Inactive is 1 as a state
			/// but 2 as a status, so neither enum may be cast into the other.
			/// </summary>
			[System.Runtime.Serialization.DataContractAttribute()]
			public enum ace_contextmenu_statuscode
			{

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Active")]
				Active = 1,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Inactive")]
				Inactive = 2,
			}
		}

		public class AttrNames
		{

			public const string ace_contextmenuid = "ace_contextmenuid";

			public const string ace_json = "ace_json";

			public const string ace_name = "ace_name";

			public const string ace_type = "ace_type";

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
