using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;

namespace ace.Crm.Engine
{
    /// <summary>
    /// Extension methods that wrap single organization-service requests; each call sends exactly
    /// one request and returns nothing from the response.
    /// Plain static helpers: the extension-method forms are EntityExtension.Assign/Share.
    /// </summary>
    public static class EntityReferenceExtension
    {
        public static void Assign(EntityReference target, IOrganizationService crmService, EntityReference assignee)
        {
            AssignRequest assign = new AssignRequest();
            assign.Target = target;
            assign.Assignee = assignee;
            // The service call is synchronous; any fault it raises reaches the caller unhandled.
            crmService.Execute(assign);
        }

        /// <summary>
        /// Sends ModifyAccessRequest, which changes rights the principal already holds on the
        /// record.
        /// </summary>
        public static void Share(EntityReference entity, IOrganizationService crmService, PrincipalAccess principalAccess)
        {
            ModifyAccessRequest modifyAccessRequest = new ModifyAccessRequest();
            modifyAccessRequest.Target = entity;
            modifyAccessRequest.PrincipalAccess = principalAccess;
            crmService.Execute(modifyAccessRequest);
        }
    }
}
