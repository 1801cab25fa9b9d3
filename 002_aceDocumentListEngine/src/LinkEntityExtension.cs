/*
 * Fluent helpers for a LinkEntity, each changing the link in place and returning it so calls chain
 * inside QueryExtension.Link's callback. Select replaces the link's columns, Where adds conditions
 * to the link's own criteria, and Join sets the join type.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace ace.DocumentList.Engine
{
    internal static class LinkEntityExtension
    {
        /// <summary>
        /// Empty or null attributes leave the existing Columns as they were rather than clearing
        /// them.
        /// </summary>
        public static LinkEntity Select( this LinkEntity linkedEntity, params string[] attributes )
        {
            if( attributes != null && attributes.Length > 0 ) {
                linkedEntity.Columns = new ColumnSet( attributes );
            }
            return linkedEntity;
        }

        public static LinkEntity Where( this LinkEntity linkedEntity, string attribute, ConditionOperator op, params object[] values )
        {
            linkedEntity.LinkCriteria.AddCondition( new ConditionExpression( attribute, op, values ) );
            return linkedEntity;
        }

        public static LinkEntity Join( this LinkEntity linkedEntity, JoinOperator join )
        {
            linkedEntity.JoinOperator = join;
            return linkedEntity;
        }
    }

}
