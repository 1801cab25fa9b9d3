/*
 * Defines the activityparty record type as constants: its table name, its schema name, two choice
 * enums and its column names. This lets code that reads or builds party records use named values
 * instead of raw numbers and strings. Each enum maps stored integers to members that carry a
 * DescriptionAttribute label. AttrNames holds column logical names and has no logic of its own.
 */
namespace ace.DocumentList.Engine
{
	using System.ComponentModel;
	using System.Runtime.Serialization;
	using System;

	[System.Runtime.Serialization.DataContractAttribute()]
	public static class activityparty
	{

		public const string EntityLogicalName = "activityparty";

		public const string SchemaName = "ActivityParty";

		public class activitypartyEnums
		{

			/// <summary>
			/// Values run from 0 to 4 with no gaps, and zero is NotRecurring, so a
			/// default-initialised variable of this enum reads as NotRecurring.
			/// </summary>
			[System.Runtime.Serialization.DataContractAttribute()]
			public enum activityparty_instancetypecode
			{

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Not Recurring")]
				NotRecurring = 0,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Recurring Master")]
				RecurringMaster = 1,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Recurring Instance")]
				RecurringInstance = 2,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Recurring Exception")]
				RecurringException = 3,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Recurring Future Exception")]
				RecurringFutureException = 4,
			}

			/// <summary>
			/// These values are plain sequential numbers from 1 to 11, not bit flags, and the enum
			/// has no FlagsAttribute. Combining members with a bitwise OR gives another member:
			/// Sender (1) combined with ToRecipient (2) yields 3, which is CCRecipient. Store and
			/// compare single values only.
			/// </summary>
			[System.Runtime.Serialization.DataContractAttribute()]
			public enum activityparty_participationtypemask
			{

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Sender")]
				Sender = 1,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("To Recipient")]
				ToRecipient = 2,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("CC Recipient")]
				CCRecipient = 3,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("BCC Recipient")]
				BCCRecipient = 4,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Required attendee")]
				Requiredattendee = 5,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Optional attendee")]
				Optionalattendee = 6,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Organizer")]
				Organizer = 7,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Regarding")]
				Regarding = 8,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Owner")]
				Owner = 9,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Resource")]
				Resource = 10,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Customer")]
				Customer = 11,
			}
		}

		/// <summary>
		/// Each entry is a column logical name. The email file defines its own activityid and
		/// ownerid entries, so the constants for the same column name appear once per class.
		/// </summary>
		public class AttrNames
		{

			public const string activityid = "activityid";

			public const string activitypartyid = "activitypartyid";

			public const string addressused = "addressused";

			public const string addressusedemailcolumnnumber = "addressusedemailcolumnnumber";

			public const string donotemail = "donotemail";

			public const string donotfax = "donotfax";

			public const string donotphone = "donotphone";

			public const string donotpostalmail = "donotpostalmail";

			public const string effort = "effort";

			public const string exchangeentryid = "exchangeentryid";

			public const string instancetypecode = "instancetypecode";

			public const string ispartydeleted = "ispartydeleted";

			public const string ownerid = "ownerid";

			public const string owningbusinessunit = "owningbusinessunit";

			public const string owninguser = "owninguser";

			public const string participationtypemask = "participationtypemask";

			public const string partyid = "partyid";

			public const string resourcespecid = "resourcespecid";

			public const string scheduledend = "scheduledend";

			public const string scheduledstart = "scheduledstart";

			public const string versionnumber = "versionnumber";
		}
	}
}
