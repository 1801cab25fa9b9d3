/*
 * Supplies string constants for the logical and schema names of the saved query, system user and
 * favourite entities and some of their attributes, plus state and status enums for saved queries,
 * so code can address records and attributes without scattered literals. Each entity is a static
 * class with nested name holders; ace_favourite uses Fields where the others use AttrNames, and it
 * defines no SchemaName.
 */
namespace ace.DocumentList.Engine
{
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.Serialization;
    using System.ServiceModel;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Client;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Query;
    
    
    /// <summary>
    /// The DataContract attributes here and on the nested enums mark them for data contract
    /// serialization; enum members that carry EnumMember with no Value serialize by their member
    /// names.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute()]
	public static class SavedQuery
	{
        /// <summary>
        /// Lowercase logical names, the form the platform expects in queries, column sets and
        /// attribute collections.
        /// </summary>
        public class AttrNames
        {
           public const string advancedgroupby = "advancedgroupby"; 
   
           public const string canbedeleted = "canbedeleted"; 
   
           public const string columnsetxml = "columnsetxml"; 
   
           public const string componentstate = "componentstate"; 
   
           public const string conditionalformatting = "conditionalformatting"; 
   
           public const string createdby = "createdby"; 
   
           public const string createdon = "createdon"; 
   
           public const string createdonbehalfby = "createdonbehalfby"; 
   
           public const string description = "description"; 
   
           /// <summary>
           /// Names the attribute holding the view's FetchXML query text.
           /// </summary>
           public const string fetchxml = "fetchxml"; 
   
           public const string introducedversion = "introducedversion"; 
   
           public const string iscustom = "iscustom"; 
   
           public const string iscustomizable = "iscustomizable"; 
   
           public const string isdefault = "isdefault"; 
   
           public const string ismanaged = "ismanaged"; 
   
           public const string isprivate = "isprivate"; 
   
           public const string isquickfindquery = "isquickfindquery"; 
   
           public const string isuserdefined = "isuserdefined"; 
   
           /// <summary>
           /// Names the attribute holding the view's grid layout XML.
           /// </summary>
           public const string layoutxml = "layoutxml"; 
   
           public const string modifiedby = "modifiedby"; 
   
           public const string modifiedon = "modifiedon"; 
   
           public const string modifiedonbehalfby = "modifiedonbehalfby"; 
   
           public const string name = "name"; 
   
           public const string organizationid = "organizationid"; 
   
           public const string organizationtaborder = "organizationtaborder"; 
   
           public const string overwritetime = "overwritetime"; 
   
           public const string queryapi = "queryapi"; 
   
           public const string queryappusage = "queryappusage"; 
   
           public const string querytype = "querytype"; 
   
           /// <summary>
           /// Names the attribute that gives the entity whose records the view returns.
           /// </summary>
           public const string returnedtypecode = "returnedtypecode"; 
   
           public const string savedqueryid = "savedqueryid"; 
   
           public const string savedqueryidunique = "savedqueryidunique"; 
   
           public const string solutionid = "solutionid"; 
   
           public const string statecode = "statecode"; 
   
           public const string statuscode = "statuscode"; 
   
           public const string supportingsolutionid = "supportingsolutionid"; 
   
           public const string versionnumber = "versionnumber"; 
   
        }
    	
        public class savedqueryEnums 
        {
            /// <summary>
            /// State codes count from 0: Active is 0 and Inactive is 1.
            /// </summary>
            [System.Runtime.Serialization.DataContractAttribute()]
            public enum savedquery_statecode
            {
                /// <summary>
                /// DescriptionAttribute attaches display text that code can read back through
                /// reflection.
                /// </summary>
                [System.Runtime.Serialization.EnumMemberAttribute()]
                [System.ComponentModel.DescriptionAttribute("Active")]
                Active = 0,
                [System.Runtime.Serialization.EnumMemberAttribute()]
                [System.ComponentModel.DescriptionAttribute("Inactive")]
                Inactive = 1,
            }
            
            /// <summary>
            /// Status codes are offset by one from the state codes, so casting between the enums
            /// misreads values: statecode Inactive (1) cast to savedquery_statuscode becomes
            /// Active.
            /// </summary>
            [System.Runtime.Serialization.DataContractAttribute()]
            public enum savedquery_statuscode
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
        /// Lowercase logical name used in requests and queries; SchemaName below is its
        /// Pascal-cased schema form.
        /// </summary>
        public const string EntityLogicalName = "savedquery";

        public const string SchemaName = "SavedQuery";
    }
    
    [System.Runtime.Serialization.DataContractAttribute()]
	public static class SystemUser
	{
        /// <summary>
        /// Names six user attributes, among them the business unit lookup and the disabled flag.
        /// </summary>
        public class AttrNames
        {
           public const string businessunitid = "businessunitid"; 
   
           public const string domainname = "domainname"; 
   
           public const string fullname = "fullname"; 
   
           public const string internalemailaddress = "internalemailaddress"; 
   
           public const string isdisabled = "isdisabled"; 
   
           public const string systemuserid = "systemuserid"; 
   
        }
    	
        /// <summary>
        /// Holds no enums, yet it still mirrors the nested layout of SavedQuery.
        /// </summary>
        public class systemuserEnums 
        {
        }
        public const string EntityLogicalName = "systemuser";

        public const string SchemaName = "SystemUser";
    }

    /// <summary>
    /// Names of the favourite entity, which marks a folder as a favourite of its owner.
    /// </summary>
    public static class ace_favourite
    {
        /// <summary>
        /// Logical name of the favourite entity; unlike the classes above, this class defines no
        /// SchemaName.
        /// </summary>
        public const string EntityLogicalName = "ace_favourite";

        public class Fields
        {
            public const string ace_folderid = "ace_folderid";
        }
    }
}
