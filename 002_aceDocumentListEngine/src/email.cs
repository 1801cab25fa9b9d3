/*
 * Defines the email record type as constants: its table name, its schema name, seven choice enums
 * and a long list of column logical names, so email-handling code can use named values instead of
 * literal strings and numbers. Each enum maps stored option integers to members that carry
 * EnumMemberAttribute and a DescriptionAttribute label. AttrNames holds the column names as const
 * strings. The types have no behavior or shared state, and their values are compiled into callers.
 */
using System.ComponentModel;
using System.Runtime.Serialization;

namespace ace.DocumentList.Engine
{
	[System.Runtime.Serialization.DataContractAttribute()]
	public static class email
	{

		/// <summary>
		/// The schema name is capitalised and the logical name is lower case, so the two strings
		/// are not interchangeable in case-sensitive comparisons.
		/// </summary>
		public const string EntityLogicalName = "email";

		public const string SchemaName = "Email";

		public class emailEnums
		{

			/// <summary>
			/// Values run from 0 to 7 with no gaps, and None is 0, so an unset or default value
			/// reads as None.
			/// </summary>
			[System.Runtime.Serialization.DataContractAttribute()]
			public enum email_correlationmethod
			{

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("None")]
				None = 0,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Skipped")]
				Skipped = 1,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("XHeader")]
				XHeader = 2,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("InReplyTo")]
				InReplyTo = 3,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("TrackingToken")]
				TrackingToken = 4,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("ConversationIndex")]
				ConversationIndex = 5,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("SmartMatching")]
				SmartMatching = 6,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("CustomCorrelation")]
				CustomCorrelation = 7,
			}

			/// <summary>
			/// This member's name is its description text with the spaces and punctuation removed.
			/// EnumMemberAttribute has no Value set, so data contract serialization writes this
			/// long member name, and shortening it would change what is serialized.
			/// </summary>
			[System.Runtime.Serialization.DataContractAttribute()]
			public enum email_notifications
			{

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("None")]
				None = 0,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("The message was saved as a Microsoft Dynamics 365 email record, but not all the attachments could be saved with it. An attachment cannot be saved if it is blocked or if its file type is invalid.")]
				ThemessagewassavedasaMicrosoftDynamics365emailrecordbutnotalltheattachmentscouldbesavedwithitAnattachmentcannotbesavedifitisblockedorifitsfiletypeisinvalid = 1,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Truncated body.")]
				Truncatedbody = 2,
			}

			/// <summary>
			/// Low is 0 and Normal is 1, so a default-initialised value of this enum reads as Low,
			/// not Normal.
			/// </summary>
			[System.Runtime.Serialization.DataContractAttribute()]
			public enum email_prioritycode
			{

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Low")]
				Low = 0,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Normal")]
				Normal = 1,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("High")]
				High = 2,
			}

			/// <summary>
			/// NotSet is 0, so a default value means no reminder. The other three values describe a
			/// reminder that exists.
			/// </summary>
			[System.Runtime.Serialization.DataContractAttribute()]
			public enum email_reminderstatus
			{

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("NotSet")]
				NotSet = 0,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("ReminderSet")]
				ReminderSet = 1,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("ReminderExpired")]
				ReminderExpired = 2,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("ReminderInvalid")]
				ReminderInvalid = 3,
			}

			/// <summary>
			/// Unlike reminderstatus, this enum has no "not set" member at 0: a default value of 0
			/// already means IfIdonotreceiveareplyby.
			/// </summary>
			[System.Runtime.Serialization.DataContractAttribute()]
			public enum email_remindertype
			{

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("If I do not receive a reply by")]
				IfIdonotreceiveareplyby = 0,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("If the email is not opened by")]
				Iftheemailisnotopenedby = 1,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Remind me anyway at")]
				Remindmeanywayat = 2,
			}

			/// <summary>
			/// State has three values here, Open, Completed and Canceled, rather than the two
			/// Active and Inactive states of the other record types in this document.
			/// </summary>
			[System.Runtime.Serialization.DataContractAttribute()]
			public enum email_statecode
			{

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Open")]
				Open = 0,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Completed")]
				Completed = 1,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Canceled")]
				Canceled = 2,
			}

			/// <summary>
			/// Status numbers do not line up with the state numbers above: Completed is 1 as a
			/// state but 2 as a status, and Canceled is 2 as a state but 5 as a status, so the
			/// enums must never be cast into each other.
			/// </summary>
			[System.Runtime.Serialization.DataContractAttribute()]
			public enum email_statuscode
			{

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Draft")]
				Draft = 1,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Completed")]
				Completed = 2,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Sent")]
				Sent = 3,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Received")]
				Received = 4,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Canceled")]
				Canceled = 5,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Pending Send")]
				PendingSend = 6,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Sending")]
				Sending = 7,

				[System.Runtime.Serialization.EnumMemberAttribute()]
				[System.ComponentModel.DescriptionAttribute("Failed")]
				Failed = 8,
			}
		}

		/// <summary>
		/// Each entry is only a column logical name, listed alphabetically. The list includes names
		/// that are C# keywords only in some contexts, such as from, and they work as plain field
		/// names.
		/// </summary>
		public class AttrNames
		{

			public const string activityadditionalparams = "activityadditionalparams";

			public const string activityid = "activityid";

			public const string activitytypecode = "activitytypecode";

			public const string actualdurationminutes = "actualdurationminutes";

			public const string actualend = "actualend";

			public const string actualstart = "actualstart";

			public const string attachmentcount = "attachmentcount";

			public const string attachmentopencount = "attachmentopencount";

			public const string baseconversationindexhash = "baseconversationindexhash";

			public const string bcc = "bcc";

			public const string category = "category";

			public const string cc = "cc";

			public const string compressed = "compressed";

			public const string conversationindex = "conversationindex";

			public const string conversationtrackingid = "conversationtrackingid";

			public const string correlationmethod = "correlationmethod";

			public const string createdby = "createdby";

			public const string createdon = "createdon";

			public const string createdonbehalfby = "createdonbehalfby";

			public const string delayedemailsendtime = "delayedemailsendtime";

			public const string deliveryattempts = "deliveryattempts";

			public const string deliveryprioritycode = "deliveryprioritycode";

			public const string deliveryreceiptrequested = "deliveryreceiptrequested";

			public const string description = "description";

			public const string directioncode = "directioncode";

			public const string emailreminderexpirytime = "emailreminderexpirytime";

			public const string emailreminderstatus = "emailreminderstatus";

			public const string emailremindertext = "emailremindertext";

			public const string emailremindertype = "emailremindertype";

			public const string emailsender = "emailsender";

			public const string emailtrackingid = "emailtrackingid";

			public const string exchangerate = "exchangerate";

			public const string followemailuserpreference = "followemailuserpreference";

			/// <summary>
			/// from is a contextual keyword only inside query expressions, so it is valid here as a
			/// field name and is read through normal member access.
			/// </summary>
			public const string from = "from";

			public const string importsequencenumber = "importsequencenumber";

			public const string inreplyto = "inreplyto";

			public const string isbilled = "isbilled";

			public const string isemailfollowed = "isemailfollowed";

			public const string isregularactivity = "isregularactivity";

			public const string isunsafe = "isunsafe";

			public const string isworkflowcreated = "isworkflowcreated";

			public const string lastonholdtime = "lastonholdtime";

			public const string lastopenedtime = "lastopenedtime";

			public const string linksclickedcount = "linksclickedcount";

			public const string messageid = "messageid";

			public const string messageiddupcheck = "messageiddupcheck";

			public const string mimetype = "mimetype";

			public const string modifiedby = "modifiedby";

			public const string modifiedon = "modifiedon";

			public const string modifiedonbehalfby = "modifiedonbehalfby";

			public const string notifications = "notifications";

			public const string onholdtime = "onholdtime";

			public const string opencount = "opencount";

			public const string overriddencreatedon = "overriddencreatedon";

			public const string ownerid = "ownerid";

			public const string owningbusinessunit = "owningbusinessunit";

			public const string owningteam = "owningteam";

			public const string owninguser = "owninguser";

			public const string parentactivityid = "parentactivityid";

			public const string postponeemailprocessinguntil = "postponeemailprocessinguntil";

			public const string prioritycode = "prioritycode";

			public const string processid = "processid";

			public const string readreceiptrequested = "readreceiptrequested";

			public const string regardingobjectid = "regardingobjectid";

			public const string reminderactioncardid = "reminderactioncardid";

			public const string replycount = "replycount";

			public const string scheduleddurationminutes = "scheduleddurationminutes";

			public const string scheduledend = "scheduledend";

			public const string scheduledstart = "scheduledstart";

			public const string sender = "sender";

			public const string sendermailboxid = "sendermailboxid";

			public const string sendersaccount = "sendersaccount";

			public const string senton = "senton";

			public const string serviceid = "serviceid";

			public const string slaid = "slaid";

			public const string slainvokedid = "slainvokedid";

			public const string sortdate = "sortdate";

			public const string stageid = "stageid";

			public const string statecode = "statecode";

			public const string statuscode = "statuscode";

			public const string subcategory = "subcategory";

			public const string subject = "subject";

			public const string submittedby = "submittedby";

			public const string templateid = "templateid";

			public const string timezoneruleversionnumber = "timezoneruleversionnumber";

			/// <summary>
			/// This holds the column name "to", which is separate from the torecipients entry
			/// below. The two name different columns and must not be swapped.
			/// </summary>
			public const string to = "to";

			public const string torecipients = "torecipients";

			public const string trackingtoken = "trackingtoken";

			public const string transactioncurrencyid = "transactioncurrencyid";

			public const string traversedpath = "traversedpath";

			public const string utcconversiontimezonecode = "utcconversiontimezonecode";

			public const string versionnumber = "versionnumber";
		}
	}
}
