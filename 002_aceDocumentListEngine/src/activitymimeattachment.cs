/*
 * Defines the activitymimeattachment record type as constants: its table name, its schema name,
 * one choice enum and its column names, so code handling attachments can use named values instead
 * of literals. The enum maps stored integers to members, and AttrNames holds the column logical
 * names.
 */
namespace ace.DocumentList.Engine
{
	using System.ComponentModel;
	using System.Diagnostics;
	using System.Runtime.Serialization;

	[System.Runtime.Serialization.DataContractAttribute()]
	public static class activitymimeattachment
	{

		public const string EntityLogicalName = "activitymimeattachment";

		/// <summary>
		/// The schema name differs from the logical name here, so a string compared against one
		/// will not match the other.
		/// </summary>
		public const string SchemaName = "ActivityAttachment";

		public class activitymimeattachmentEnums
		{

			/// <summary>
			/// Only two codes are named. Any other stored code still casts to this enum, but it
			/// gets no member name or description.
			/// </summary>
			[System.Runtime.Serialization.DataContractAttribute()]
			public enum activitymimeattachment_objecttypecode
			{

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Email Template")]
				EmailTemplate = 2010,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Email Activity")]
				EmailActivity = 4200,
			}
		}

		public class AttrNames
		{

			public const string activitymimeattachmentid = "activitymimeattachmentid";

			public const string body = "body";

			public const string filename = "filename";

			public const string mimetype = "mimetype";

			public const string objectid = "objectid";

			public const string objecttypecode = "objecttypecode";

			public const string subject = "subject";
		}
	}
}
