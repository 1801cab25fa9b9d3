using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;
using Xunit;

using ace.Crm.Engine.Query;

namespace ace.Crm.Engine.Tests
{
    /// <summary>
    /// C6 query API: Query&lt;T&gt; and the query extensions, rendered as fetch XML.
    /// </summary>
    public class QueryTests
    {
        [EntityLogicalName("account")]
        public class Account : Entity
        {
            public Account() : base("account") { }
        }

        [Fact]
        public void AsFetchXml_RendersEntityAttributesFiltersLinkAndOrder()
        {
            string fetchXml = new Query<Account>(new FetchXmlServer())
                .Select("name", "revenue")
                .Where("name", ConditionOperator.Like, "a%")
                .WhereStates(0, 1)
                .Link("contact", "primarycontactid", "contactid", link => link
                    .Select("fullname")
                    .Where("lastname", ConditionOperator.Equal, "Doe")
                    .Join(JoinOperator.LeftOuter)
                    .EntityAlias = "pc")
                .OrderByDescending("name")
                .Top(5)
                .AsFetchXml();

            var fetch = XElement.Parse(fetchXml);
            var entity = fetch.Element("entity");
            Assert.Equal("5", (string)fetch.Attribute("top"));
            Assert.Equal("account", (string)entity.Attribute("name"));
            Assert.Equal(new[] { "name", "revenue" }, entity.Elements("attribute").Select(a => (string)a.Attribute("name")));
            var conditions = entity.Element("filter").Elements("condition").ToList();
            Assert.Equal("like|a%", (string)conditions[0].Attribute("operator") + "|" + (string)conditions[0].Attribute("value"));
            Assert.Equal("statecode|in|0,1", (string)conditions[1].Attribute("attribute") + "|" + (string)conditions[1].Attribute("operator") + "|"
                + string.Join(",", conditions[1].Elements("value").Select(v => v.Value)));
            var order = entity.Element("order");
            Assert.Equal("name|true", (string)order.Attribute("attribute") + "|" + (string)order.Attribute("descending"));
            var link = entity.Element("link-entity");
            Assert.Equal("contact|contactid|primarycontactid|pc|outer", string.Join("|",
                new[] { "name", "from", "to", "alias", "link-type" }.Select(n => (string)link.Attribute(n))));
            Assert.Equal("fullname", (string)link.Element("attribute").Attribute("name"));
            Assert.Equal("Doe", (string)link.Element("filter").Element("condition").Attribute("value"));
        }

        [Fact]
        public void PagingDropsTop_AndIterateAllRejectsTop()
        {
            var query = new Query<Account>(new FetchXmlServer()).Top(10).PageSize(50).Page(2);
            var fetch = XElement.Parse(query.AsFetchXml());
            Assert.Null(fetch.Attribute("top"));
            Assert.Equal("50|2", (string)fetch.Attribute("count") + "|" + (string)fetch.Attribute("page"));

            var topQuery = new QueryExpression("account").Top(10);
            var ex = Assert.Throws<InvalidOperationException>(() => topQuery.IterateAll(new FetchXmlServer()).ToList());
            Assert.Contains("Iterate All", ex.Message);
        }

        /// <summary>
        /// Stand-in for the CRM server's QueryExpressionToFetchXml message (the conversion runs on
        /// the server; the SDK has no client-side converter). It writes the QueryExpression it is
        /// given as fetch XML; every other call is not supported.
        /// </summary>
        private sealed class FetchXmlServer : IOrganizationService
        {
            public OrganizationResponse Execute(OrganizationRequest request)
            {
                var query = (QueryExpression)((QueryExpressionToFetchXmlRequest)request).Query;
                var fetch = new XElement("fetch", new XAttribute("mapping", "logical"),
                    new XAttribute("distinct", query.Distinct ? "true" : "false"),
                    query.NoLock ? new XAttribute("no-lock", "true") : null,
                    query.TopCount.HasValue ? new XAttribute("top", query.TopCount.Value) : null,
                    query.PageInfo != null && query.PageInfo.Count > 0 ? new XAttribute("count", query.PageInfo.Count) : null,
                    query.PageInfo != null && query.PageInfo.PageNumber > 0 ? new XAttribute("page", query.PageInfo.PageNumber) : null,
                    new XElement("entity", new XAttribute("name", query.EntityName),
                        Columns(query.ColumnSet),
                        query.Orders.Select(o => new XElement("order", new XAttribute("attribute", o.AttributeName),
                            new XAttribute("descending", o.OrderType == OrderType.Descending ? "true" : "false"))),
                        Filter(query.Criteria),
                        query.LinkEntities.Select(Link)));
                var response = new QueryExpressionToFetchXmlResponse();
                response.Results["FetchXml"] = fetch.ToString(SaveOptions.DisableFormatting);
                return response;
            }

            private static object Columns(ColumnSet columns)
            {
                if (columns == null) return null;
                if (columns.AllColumns) return new XElement("all-attributes");
                return columns.Columns.Select(c => new XElement("attribute", new XAttribute("name", c)));
            }

            private static XElement Link(LinkEntity link)
            {
                return new XElement("link-entity", new XAttribute("name", link.LinkToEntityName),
                    new XAttribute("from", link.LinkToAttributeName), new XAttribute("to", link.LinkFromAttributeName),
                    link.EntityAlias != null ? new XAttribute("alias", link.EntityAlias) : null,
                    new XAttribute("link-type", link.JoinOperator == JoinOperator.LeftOuter ? "outer" : link.JoinOperator.ToString().ToLowerInvariant()),
                    Columns(link.Columns), Filter(link.LinkCriteria), link.LinkEntities.Select(Link));
            }

            private static XElement Filter(FilterExpression filter)
            {
                if (filter == null || (filter.Conditions.Count == 0 && filter.Filters.Count == 0)) return null;
                return new XElement("filter", new XAttribute("type", filter.FilterOperator == LogicalOperator.Or ? "or" : "and"),
                    filter.Conditions.Select(Condition), filter.Filters.Select(Filter));
            }

            private static XElement Condition(ConditionExpression c)
            {
                string op;
                switch (c.Operator)
                {
                    case ConditionOperator.Equal: op = "eq"; break;
                    case ConditionOperator.NotEqual: op = "ne"; break;
                    case ConditionOperator.GreaterThan: op = "gt"; break;
                    case ConditionOperator.LessThan: op = "lt"; break;
                    case ConditionOperator.Null: op = "null"; break;
                    case ConditionOperator.NotNull: op = "not-null"; break;
                    default: op = c.Operator.ToString().ToLowerInvariant(); break;
                }
                var element = new XElement("condition", c.EntityName != null ? new XAttribute("entityname", c.EntityName) : null,
                    new XAttribute("attribute", c.AttributeName), new XAttribute("operator", op));
                if (c.Operator == ConditionOperator.In || c.Operator == ConditionOperator.NotIn)
                    element.Add(c.Values.Select(v => new XElement("value", Value(v))));
                else if (c.Values.Count == 1)
                    element.Add(new XAttribute("value", Value(c.Values[0])));
                return element;
            }

            private static string Value(object value)
            {
                if (value is OptionSetValue option) return option.Value.ToString(CultureInfo.InvariantCulture);
                if (value is EntityReference reference) return reference.Id.ToString("B");
                if (value is DateTime date) return date.ToString("s", CultureInfo.InvariantCulture);
                if (value is bool flag) return flag ? "1" : "0";
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }

            public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { throw new NotSupportedException(); }
            public Guid Create(Entity entity) { throw new NotSupportedException(); }
            public void Delete(string entityName, Guid id) { throw new NotSupportedException(); }
            public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { throw new NotSupportedException(); }
            public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet) { throw new NotSupportedException(); }
            public EntityCollection RetrieveMultiple(QueryBase query) { throw new NotSupportedException(); }
            public void Update(Entity entity) { throw new NotSupportedException(); }
        }
    }
}
