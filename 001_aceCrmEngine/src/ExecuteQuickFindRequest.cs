/*
 * Typed wrapper for the custom ExecuteQuickFind organization message. Its properties read and
 * write the base Parameters collection under fixed keys, and those keys and the DataContract
 * namespace must match what the server-side handler expects.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Runtime.Serialization;
using Microsoft.Xrm.Sdk.Client;

namespace ace.Crm.Engine
{
    [DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/ace/")]
    [RequestProxy("ExecuteQuickFind")]
    public class ExecuteQuickFindRequest : OrganizationRequest
    {
        public ExecuteQuickFindRequest() : base("ExecuteQuickFind") { }

        public string SearchText
        {
            get
            {
                // Checks Contains first so that an unset parameter reads as null instead of
                // indexing a missing key.
                return Parameters.Contains("SearchText") ? (string)Parameters["SearchText"] : null;
            }
            set
            {
                Parameters["SearchText"] = value;
            }
        }

        public string[] EntityNames
        {
            get
            {
                return Parameters.Contains("EntityNames") ? (string[])Parameters["EntityNames"] : null;
            }
            set
            {
                Parameters["EntityNames"] = value;
            }
        }
    }
}
