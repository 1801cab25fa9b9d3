/*
 * Typed view over the ExecuteQuickFind response. Result casts the Results entry named "Result" to
 * a QuickFindResultCollection, and the two helpers search that collection by entity logical name.
 * Both helpers tolerate an absent Result by returning null or an empty sequence.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Microsoft.Xrm.Sdk.Client;

namespace ace.Crm.Engine
{
    [DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/ace/")]
    [ResponseProxy("ExecuteQuickFind")]
    public class ExecuteQuickFindResponse : OrganizationResponse
    {
        public ExecuteQuickFindResponse() { }

        public QuickFindResultCollection Result
        {
            get
            {
                return Results.ContainsKey("Result") ? (QuickFindResultCollection)Results["Result"] : null;
            }
        }

        public QuickFindResult GetQuickFindResult(string entityLogicalName)
        {
            QuickFindResult resultEntity = null;
            var results = this.Result;
            if (results != null)
            {
               // Returns the first result whose Data names this entity, compared ordinally and
               // case-sensitively. A null entityLogicalName throws only once a result with
               // non-null Data is reached.
               resultEntity = results.FirstOrDefault(f => f.Data != null && entityLogicalName.Equals(f.Data.EntityName));
            }
            return resultEntity;
        }

        public IEnumerable<string> FoundEntityLogicalNames
        {
            get
            {
                var results = this.Result;

                if (results != null)
                {
                    // Yields lazily and skips results with no entities, so searched entity types
                    // with zero hits are left out. Each new enumeration reads Result again.
                    foreach (QuickFindResult result in results.Where(f => f.Data != null && f.Data.Entities.Count > 0))
                    {
                        yield return result.Data.EntityName;
                    }
                }
            }
        }
    }
}
