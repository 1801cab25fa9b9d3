/*
 * Defines the contact record type as constants: its table name, one state enum and the three
 * column names this code refers to.
 */
namespace ace.DocumentList.Engine
{
	using System.ComponentModel;
	using System.Runtime.Serialization;

	[System.Runtime.Serialization.DataContractAttribute()]
	public static class contact
	{

		public const string EntityLogicalName = "contact";

		public const string SchemaName = "Contact";

		public class contactEnums
		{

			/// <summary>
			/// Active is 0, so a default-initialised value of this enum reads as Active.
			/// </summary>
			[System.Runtime.Serialization.DataContractAttribute()]
			public enum contact_statecode
			{

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Active")]
				Active = 0,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Inactive")]
				Inactive = 1,
			}
		}

		public class AttrNames
		{

			public const string contactid = "contactid";

			public const string emailaddress1 = "emailaddress1";

			public const string statecode = "statecode";
		}
	}
}
