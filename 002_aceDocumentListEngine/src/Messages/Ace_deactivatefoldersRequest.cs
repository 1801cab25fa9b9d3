/*
 * Typed request and response wrappers for the custom message ace_deactivatefolders. The request
 * carries four inputs: lookuplogicalname, controlid, referencedentity and startingfolder. Each is
 * kept in the inherited Parameters collection under a key equal to its property name. The response
 * exposes processedfolders from Results. Callers fill the request properties, execute it through
 * an organization service, and read the collection back from the response.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace ace.DocumentList.Engine.Messages
{
#region Request


	/// <summary>
	/// 'ace_deactivatefolders'.<br />
	///'ace_deactivatefolders' message
	/// </summary>
	[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/ace/")]
	[Microsoft.Xrm.Sdk.Client.RequestProxyAttribute("ace_deactivatefolders")]
    [ExcludeFromCodeCoverage]
    public class ace_deactivatefoldersRequest : OrganizationRequest
	{
		public  string lookuplogicalname
		{
			get
			{
				// The value is read as a cast from Parameters. An absent key yields null, but a
				// value of another type stored under this key would make the cast throw.
				if (Parameters.Contains("lookuplogicalname"))
				{
					return (string)Parameters["lookuplogicalname"];
				}
				else
				{
					return null;
				}
			}
			set
			{
				Parameters["lookuplogicalname"] = value;
			} 
		}

		public  string controlid
		{
			get
			{
				if (Parameters.Contains("controlid"))
				{
					return (string)Parameters["controlid"];
				}
				else
				{
					return null;
				}
			}
			set
			{
				Parameters["controlid"] = value;
			} 
		}

		public  Microsoft.Xrm.Sdk.EntityReference referencedentity
		{
			get
			{
				if (Parameters.Contains("referencedentity"))
				{
					return (Microsoft.Xrm.Sdk.EntityReference)Parameters["referencedentity"];
				}
				else
				{
					return null;
				}
			}
			set
			{
				Parameters["referencedentity"] = value;
			} 
		}

        /// <summary>
        /// The constructor does not seed startingfolder, so its key only exists in Parameters once
        /// a caller sets it. Until then the getter returns null.
        /// </summary>
        public Microsoft.Xrm.Sdk.EntityReference startingfolder
        {
            get
            {
                if (Parameters.Contains("startingfolder"))
                {
                    return (Microsoft.Xrm.Sdk.EntityReference)Parameters["startingfolder"];
                }
                else
                {
                    return null;
                }
            }
            set
            {
                Parameters["startingfolder"] = value;
            }
        }

		public ace_deactivatefoldersRequest()
		{
			RequestName = "ace_deactivatefolders";
			// Only lookuplogicalname and referencedentity are seeded with null. The controlid and
			// startingfolder keys stay out of Parameters unless they are assigned.
			lookuplogicalname = null;
			referencedentity = null;
		}
	} //ace_deactivatefoldersRequest
	#endregion
	#region Response

	/// <summary>
	/// 'ace_deactivatefolders'.<br />
	///'ace_deactivatefolders' message
	/// </summary>
	[ExcludeFromCodeCoverage]
    [DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/ace/")]
	[Microsoft.Xrm.Sdk.Client.ResponseProxyAttribute("ace_deactivatefolders")]
	public class ace_deactivatefoldersResponse : OrganizationResponse
	{
		public  Microsoft.Xrm.Sdk.EntityCollection processedfolders
		{
			get
			{
				if (Results.Contains("processedfolders"))
				{
					return (Microsoft.Xrm.Sdk.EntityCollection)Results["processedfolders"];
				}
				else
				{
					return null;
				}
			}
		} 
		
		
		public ace_deactivatefoldersResponse()
		{
			// Starting with an empty EntityCollection means processedfolders is never null on a
			// freshly constructed response.
			Results["processedfolders"] = new Microsoft.Xrm.Sdk.EntityCollection();
		} 
		
	} //ace_deactivatefoldersResponse
	#endregion
}
