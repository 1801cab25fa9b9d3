/*
 * Constant names for the ace_documentconfig table: its logical and schema names, the logical names
 * of its columns for use as attribute keys and in queries, and enums for its state and status
 * option values.
 */
namespace ace.DocumentList.Engine
{
	#region Entities

	#region ace_documentconfig

	/// <summary>
	/// 'ace_documentconfig'.<br />
	/// 
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public static class ace_documentconfig
	{	
		/// <summary>
		/// EntityLogicalName is the name used in requests and queries; SchemaName is identical
		/// here.
		/// </summary>
		public const string EntityLogicalName = "ace_documentconfig";

        public const string SchemaName = "ace_documentconfig";
		
		#region Attributes

		/// <summary>
		/// Holds names only, with no types or values; each string must match a column's logical
		/// name exactly, or attribute lookups by that key find nothing.
		/// </summary>
		public class AttrNames
		{
			public const string ace_attributestocopy = "ace_attributestocopy";
			
			public const string ace_dbstoreconnectionstring = "ace_dbstoreconnectionstring";
			
			public const string ace_defaultstore = "ace_defaultstore";
			
			public const string ace_documentconfigid = "ace_documentconfigid";
			
			public const string ace_documentlistwebserviceurl = "ace_documentlistwebserviceurl";
			
			public const string ace_icapenabled = "ace_icapenabled";
			
			public const string ace_icapserverurl = "ace_icapserverurl";
			
			public const string ace_name = "ace_name";
			
			public const string ace_showmaxsizeunit = "ace_showmaxsizeunit";
			
			public const string ace_supportededitinapplications = "ace_supportededitinapplications";
			
			public const string ace_waitforserverretries = "ace_waitforserverretries";
			
			public const string ace_webdavrooturl = "ace_webdavrooturl";
			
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

		#endregion

		#region Relationships

		#endregion
				
		#region Label/value pairs

		/// <summary>
		/// statecode and statuscode are separate option sets with different numbers: state Active
		/// is 0 and Inactive is 1, while status Active is 1 and Inactive is 2. Casting a member of
		/// one enum into the other therefore gives the wrong value, for example state Inactive (1)
		/// would be read as status Active.
		/// </summary>
		public class ace_documentconfigEnums
        {
			#region ace_documentconfig_statecode

			/// <summary>
			/// 'Inactive'.<br />
			/// 
			/// </summary>
			[System.Runtime.Serialization.DataContractAttribute()]
			public enum ace_documentconfig_statecode
			{
				/// <summary>
				/// EnumMember makes each value part of the data contract so it serializes by name;
				/// Description holds the display label.
				/// </summary>
				[System.Runtime.Serialization.EnumMember()]
				[System.ComponentModel.Description("Active")]
				Active = 0,
				[System.Runtime.Serialization.EnumMember()]
				[System.ComponentModel.Description("Inactive")]
				Inactive = 1,
			}

			#endregion

			#region ace_documentconfig_statuscode

			/// <summary>
			/// 'Inactive'.<br />
			/// 
			/// </summary>
			[System.Runtime.Serialization.DataContractAttribute()]
			public enum ace_documentconfig_statuscode
			{
				/// <summary>
				/// Status values start at 1, so a default (zero) status does not match any member.
				/// </summary>
				[System.Runtime.Serialization.EnumMember()]
				[System.ComponentModel.Description("Active")]
				Active = 1,
				[System.Runtime.Serialization.EnumMember()]
				[System.ComponentModel.Description("Inactive")]
				Inactive = 2,
			}

			#endregion
		}

		#endregion
	}

	#endregion

	#endregion
}
