/*
 * Fluent, LINQ-like extensions over the SDK's QueryExpression. The builders (Select, Where, Link,
 * Paging, OrderBy, Top) mutate the passed query and return it so calls chain. The executors (Any,
 * FirstOrDefault, Execute, Iterate, IterateAll, AsFetchXml) send it through an
 * IOrganizationService. Because the executors also write to the query, such as TopCount or page
 * number, a query object should not be shared between concurrent callers or assumed unchanged
 * after execution.
 */
using System;
using System.Collections.Generic;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace ace.DocumentList.Engine
{
    internal static class QueryExtension
    {
        /// <summary>
        /// Adds additional specified attributes to an existing query
        /// </summary>
        /// <param name="query">the query to add attributes to</param>
        /// <param name="attributes">the attributes to add</param>
        /// <returns>an updated query with the specified additional attributes added</returns>
        public static QueryExpression AddAttributes( this QueryExpression query, params string[] attributes )
        {
            // A null query or an empty attribute list is a no-op. A query already set to all
            // columns is left alone, since it already returns every attribute.
            if( query != null && attributes != null && attributes.Length > 0 ) {
                if( query.ColumnSet == null ) {
                    query.ColumnSet = new ColumnSet( attributes );
                }
                else if( !query.ColumnSet.AllColumns ) {
                    query.ColumnSet.AddColumns( attributes );
                }
            }
            return query;
        }

        /// <summary>
        /// Replaces the whole column set, unlike AddAttributes, which appends. An empty call keeps
        /// the current columns.
        /// </summary>
        public static QueryExpression Select( this QueryExpression query, params string[] attributes )
        {
            if( attributes != null && attributes.Length > 0 ) {
                query.ColumnSet = new ColumnSet( attributes );
            }
            return query;
        }

        /// <summary>
        /// With no attributes it switches the query to all columns. Otherwise it behaves exactly
        /// like Select.
        /// </summary>
        public static QueryExpression SelectAll( this QueryExpression query, params string[] attributes )
        {
            if( attributes != null && attributes.Length > 0 ) {
                query.ColumnSet = new ColumnSet( attributes );
            }
            else {
                query.ColumnSet = new ColumnSet( true );
            }
            return query;
        }

        /// <summary>
        /// Appends to the top-level Criteria, so repeated calls combine with that filter's
        /// operator, AND unless changed. Operators such as Null take no values, giving an empty
        /// array.
        /// </summary>
        public static QueryExpression Where( this QueryExpression query, string attribute, ConditionOperator op, params object[] values )
        {
            query.Criteria.AddCondition( new ConditionExpression( attribute, op, values ) );
            return query;
        }

        /// <summary>
        /// Wraps the conditions in one nested filter with the given operator, so an OR group still
        /// sits under the outer AND. GetActiveLockQuery uses this for its null-or-future expiry
        /// test.
        /// </summary>
        public static QueryExpression Where( this QueryExpression query, IEnumerable<ConditionExpression> conditionExpressions, LogicalOperator logicalOp = LogicalOperator.And )
        {
            FilterExpression fe = new FilterExpression();
            fe.FilterOperator = logicalOp;

            foreach( ConditionExpression cond in conditionExpressions ) {
                fe.AddCondition( cond );
            }

            query.Criteria.AddFilter( fe );
            return query;
        }

        public static QueryExpression Distinct( this QueryExpression query, bool distinct )
        {
            query.Distinct = distinct;
            return query;
        }

        /// <summary>
        /// A null top leaves any existing TopCount in place rather than clearing it.
        /// </summary>
        public static QueryExpression Top( this QueryExpression query, int? top )
        {
            if( top != null ) {
                query.TopCount = top;
            }
            return query;
        }

        public static QueryExpression Link( this QueryExpression query, string entityName, string fromAttribute, string toAttribute, Action<LinkEntity> linked )
        {
            // The SDK's AddLink takes the linked table, then the attribute on this query's entity,
            // then the attribute on the linked table. So toAttribute belongs to the query's entity
            // and fromAttribute to the linked one, matching FetchXML link-entity naming as in the
            // Helpers templates.
            LinkEntity le = query.AddLink( entityName, toAttribute, fromAttribute );
            if( linked != null ) {
                linked( le );
            }
            return query;
        }

        /// <summary>
        /// Replaces PageInfo outright, so any paging cookie from an earlier page is dropped.
        /// </summary>
        public static QueryExpression Paging( this QueryExpression query, int pageNumber, int pageSize )
        {
            query.PageInfo = new PagingInfo
            {
                PageNumber = pageNumber,
                Count = pageSize,
            };
            return query;
        }
        /// <summary>
        /// Lets the caller fill a fresh PagingInfo, for example with a cookie, before it replaces
        /// the query's PageInfo.
        /// </summary>
        public static QueryExpression Paging( this QueryExpression query, Action<PagingInfo> pageInfoDelegate )
        {
            if( pageInfoDelegate == null ) {
                throw new ArgumentNullException( "pageInfoDelegate" );
            }

            var pageInfo = new PagingInfo();
            pageInfoDelegate( pageInfo );

            query.PageInfo = pageInfo;
            return query;
        }

        /// <summary>
        /// Orders accumulate, so the first OrderBy or OrderByDescending call is the primary sort
        /// and later ones break ties.
        /// </summary>
        public static QueryExpression OrderBy( this QueryExpression query, string attributeName )
        {
            query.AddOrder( attributeName, OrderType.Ascending );
            return query;
        }

        public static QueryExpression OrderByDescending( this QueryExpression query, string attributeName )
        {
            query.AddOrder( attributeName, OrderType.Descending );
            return query;
        }

        public static QueryExpression Distinct( this QueryExpression query )
        {
            query.Distinct = true;
            return query;
        }

        /// <summary>
        /// Checks existence cheaply by asking for one row with no columns and default paging, then
        /// puts back the caller's TopCount, PageInfo and ColumnSet. A null query returns false
        /// without a server call. The restore runs only after RetrieveMultiple returns, so an
        /// exception from the service leaves the query in its temporary state.
        /// </summary>
        public static bool Any( this QueryExpression query, IOrganizationService service )
        {
            bool any = false;
            if( service == null ) {
                throw new ArgumentNullException( "service" );
            }

            if( query != null ) {
                // save for later
                int? topCount = query.TopCount;
                PagingInfo oldPageInfo = query.PageInfo;
                ColumnSet oldCS = query.ColumnSet;

                // set attributes for speed
                query.TopCount = 1;
                query.PageInfo = new PagingInfo();
                query.ColumnSet = new ColumnSet( false );

                // do query
                EntityCollection entityCol = service.RetrieveMultiple( query );
                if( entityCol != null && entityCol.Entities != null ) {
                    any = entityCol.Entities.Count > 0;
                }

                // restore old state
                query.TopCount = topCount;
                query.PageInfo = oldPageInfo;
                query.ColumnSet = oldCS;
            }
            return any;
        }

        public static Entity FirstOrDefault( this QueryExpression query, IOrganizationService service )
        {
            if( service == null ) {
                throw new ArgumentNullException( "service" );
            }

            // TopCount 1 is written into the caller's query and stays there. If a TopCount was
            // already set, for example 50, up to 50 rows are fetched and only the first is
            // returned.
            if( !query.TopCount.HasValue ) {
                query.TopCount = 1;
            }

            // do query
            EntityCollection entityCol = service.RetrieveMultiple( query );
            if( entityCol != null && entityCol.Entities != null && entityCol.Entities.Count > 0 ) {
                return entityCol.Entities[ 0 ];
            }

            return null;
        }

        public static EntityCollection Execute( this QueryExpression query, IOrganizationService service )
        {
            if( service == null ) {
                throw new ArgumentNullException( "service" );
            }

            return service.RetrieveMultiple( query );
        }

        /// <summary>
        /// Returns only the first page the query yields. Being an iterator, it checks service and
        /// calls the server only when enumeration starts, not when Iterate is called.
        /// </summary>
        public static IEnumerable<Entity> Iterate( this QueryExpression query, IOrganizationService service )
        {
            if( service == null ) {
                throw new ArgumentNullException( "service" );
            }

            EntityCollection entities = service.RetrieveMultiple( query );
            foreach( Entity entity in entities.Entities ) {
                yield return entity;
            }
        }
        /// <summary>
        /// Fetches page after page until the server reports no more records, yielding each row as
        /// it arrives. The local counter assumes the first request is page 1: after it, PageNumber
        /// is set to 2, then 3, and so on, and the query keeps the last cookie and number
        /// afterwards. Enumeration is deferred, so the null check also waits until the first
        /// MoveNext.
        /// </summary>
        public static IEnumerable<Entity> IterateAll( this QueryExpression query, IOrganizationService service )
        {
            if( service == null ) {
                throw new ArgumentNullException( "service" );
            }

            bool moreRecords = true;
            int page = 1;
            while( moreRecords ) {
                EntityCollection entities = service.RetrieveMultiple( query );
                foreach( Entity entity in entities.Entities ) {
                    yield return entity;
                }

                moreRecords = entities.MoreRecords;

                // If more records are reported but no cookie is given, the next page is asked for
                // by its number alone.
                if( entities.PagingCookie != null ) {
                    query.PageInfo.PagingCookie = entities.PagingCookie;
                }
                query.PageInfo.PageNumber = ++page;
            }
        }

        /// <summary>
        /// Wraps the query in a request object for callers that send requests through Execute
        /// rather than RetrieveMultiple.
        /// </summary>
        public static RetrieveMultipleRequest AsRetrieveMultipleRequest( this QueryExpression query )
        {
            return new RetrieveMultipleRequest { Query = query };
        }

        /// <summary>
        /// The conversion is done by the server through QueryExpressionToFetchXmlRequest, so it
        /// costs a round trip and needs a live service.
        /// </summary>
        public static string AsFetchXml( this QueryExpression query, IOrganizationService service )
        {
            if( service == null ) {
                throw new ArgumentNullException( "service" );
            }

            // create a fetch xml execute request
            var fetchXmlRequest = new QueryExpressionToFetchXmlRequest { Query = query };

            // retrieve fetch xml
            var fetchXmlResponse = (QueryExpressionToFetchXmlResponse)service.Execute( fetchXmlRequest );

            return fetchXmlResponse.FetchXml;
        }

    }
}
