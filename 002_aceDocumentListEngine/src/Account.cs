namespace ace.DocumentList.Engine
{
	#region Entities

	#region account

	/// <summary>
	/// 'Account'.<br />
	/// Business that represents a customer or potential customer. The company that is billed in business transactions. 
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public static class account
	{	
		/// <summary>
		/// Logical name used in queries and EntityReference; it must match the platform entity name
		/// exactly.
		/// </summary>
		public const string EntityLogicalName = "account";

        public const string SchemaName = "Account";
		
		#region Attributes

		/// <summary>
		/// Attribute logical names used as Entity attribute keys; only the attributes this engine
		/// reads are listed.
		/// </summary>
		public class AttrNames
		{
			public const string accountid = "accountid";
			
			public const string emailaddress1 = "emailaddress1";
			
			public const string statecode = "statecode";
		}

		#endregion

		#region Relationships

		#endregion
				
		#region Label/value pairs

		#region account_statecode

		
		

		/// <summary>
		/// Option values must match the platform's statecode values: 0 for Active, 1 for Inactive.
		/// </summary>
		public class accountEnums
        {
			/// <summary>
			/// 'Inactive'.<br />
			/// Inactive, not billable.
			/// </summary>
			[System.Runtime.Serialization.DataContractAttribute()]
			public enum account_statecode
			{
				[System.Runtime.Serialization.EnumMember()]
				[System.ComponentModel.Description("Active")]
				Active = 0,
				[System.Runtime.Serialization.EnumMember()]
				[System.ComponentModel.Description("Inactive")]
				Inactive = 1,
			}
		}
		#endregion

		#endregion
	}

	#endregion

	#endregion
}
