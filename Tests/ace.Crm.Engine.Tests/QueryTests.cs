/*
 * Tests the fluent Query<T> builder and the QueryExpression extensions by rendering them to fetch
 * XML and by running them against the in-memory server. The builder collects columns, conditions,
 * links, order, top and paging, then either renders XML or fetches pages through the service.
 * IterateAll pages through results; NoCookieService strips paging cookies so that page numbers
 * alone must move the walk forward, and it counts the requests. The remaining tests cover a start
 * page above one, GetById without a column list, and how top interacts with paging.
 */
using System;
using System.Linq;
using System.Xml.Linq;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;
using Xunit;

using ace.Crm.Engine.Query;

namespace ace.Crm.Engine.Tests
{
    /// <summary>
    /// Query API: Query&lt;T&gt; and the query extensions, rendered as fetch XML (by the server's
    /// QueryExpressionToFetchXml) and run on the CRM server stand-in.
    /// </summary>
    public class QueryTests
    {
        /// <summary>
        /// Query&lt;T&gt; takes the entity name from the EntityLogicalName attribute on T.
        /// </summary>
        [EntityLogicalName("account")]
        public class Account : Entity
        {
            public Account() : base("account") { }
        }

        [Fact]
        public void AsFetchXml_RendersEntityAttributesFiltersLinkAndOrder()
        {
            // The link lambda's body is an assignment: the chained calls return the link, and
            // EntityAlias is set on it last.
            string fetchXml = new Query<Account>(Crm.Server.CreateService())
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
            // Top(5) appears as the top attribute because no paging was asked for; the last test
            // shows paging removing it.
            Assert.Equal("5", (string)fetch.Attribute("top"));
            Assert.Equal("account", (string)entity.Attribute("name"));
            Assert.Equal(new[] { "name", "revenue" }, entity.Elements("attribute").Select(a => (string)a.Attribute("name")));
            var conditions = entity.Element("filter").Elements("condition").ToList();
            Assert.Equal("like|a%", (string)conditions[0].Attribute("operator") + "|" + (string)conditions[0].Attribute("value"));
            // WhereStates becomes one statecode condition with operator in and one value element
            // per state.
            Assert.Equal("statecode|in|0,1", (string)conditions[1].Attribute("attribute") + "|" + (string)conditions[1].Attribute("operator") + "|"
                + string.Join(",", conditions[1].Elements("value").Select(v => v.Value)));
            var order = entity.Element("order");
            Assert.Equal("name|true", (string)order.Attribute("attribute") + "|" + (string)order.Attribute("descending"));
            var link = entity.Element("link-entity");
            // In fetch XML, from is the linked entity's column (contactid) and to is the parent's
            // column (primarycontactid); LeftOuter renders as outer.
            Assert.Equal("contact|contactid|primarycontactid|pc|outer", string.Join("|",
                new[] { "name", "from", "to", "alias", "link-type" }.Select(n => (string)link.Attribute(n))));
            Assert.Equal("fullname", (string)link.Element("attribute").Attribute("name"));
            Assert.Equal("Doe", (string)link.Element("filter").Element("condition").Attribute("value"));
        }

        [Fact]
        public void IterateAll_WalksEveryPage_WithWhereLinkAndOrder_AndFirstOrDefault()
        {
            var service = Crm.Server.CreateService();
            var contact = service.Create(new Entity("contact") { ["lastname"] = "Pager" });
            foreach (var name in new[] { "Paged 3", "Paged 0", "Paged 4", "Paged 1", "Paged 2" })
            {
                // Five matching accounts are created out of order, so the sorted result below
                // proves OrderBy is applied across pages.
                service.Create(new Entity("account") { ["name"] = name, ["primarycontactid"] = new EntityReference("contact", contact) });
            }
            // This account matches the name filter but has no contact, so the link it goes
            // through, not the filter, keeps it out of the result.
            service.Create(new Entity("account") { ["name"] = "Paged without contact" });

            var all = new Query<Account>(service)
                .Select("name")
                .Where("name", ConditionOperator.Like, "Paged %")
                .Link("contact", "primarycontactid", "contactid", link => link.Select("lastname").EntityAlias = "pc")
                .OrderBy("name")
                .PageSize(2)
                .IterateAll()
                .ToList();

            // Page size 2 splits the five matches into pages of 2, 2 and 1, and IterateAll joins
            // them in name order.
            Assert.Equal(new[] { "Paged 0", "Paged 1", "Paged 2", "Paged 3", "Paged 4" }, all.Select(a => a.GetAttributeValue<string>("name")));
            Assert.All(all, a => Assert.Equal("Pager", a.GetAttributeValue<AliasedValue>("pc.lastname").Value));
            // FirstOrDefault returns the first row by name order.
            Assert.Equal("Paged 0", new Query<Account>(service).Select("name").Where("name", ConditionOperator.Like, "Paged %").OrderBy("name").FirstOrDefault()["name"]);
            // No matching row gives null rather than an exception.
            Assert.Null(new Query<Account>(service).Where("name", ConditionOperator.Equal, "nobody").FirstOrDefault());
        }

        /// <summary>The stand-in's service, but its pages come back without a paging cookie.</summary>
        private sealed class NoCookieService : IOrganizationService
        {
            /// <summary>
            /// Every call is passed through to a service from the shared server.
            /// </summary>
            private readonly IOrganizationService _inner = Crm.Server.CreateService();

            /// <summary>
            /// Counts RetrieveMultiple calls, so a test can prove the walk made exactly as many
            /// requests as it had pages.
            /// </summary>
            public int Calls { get; private set; }

            public EntityCollection RetrieveMultiple(QueryBase query)
            {
                Calls++;
                var page = _inner.RetrieveMultiple(query);
                // Clearing the cookie makes the pager move on by page number alone.
                page.PagingCookie = null;
                return page;
            }

            public Guid Create(Entity entity) { return _inner.Create(entity); }
            public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet) { return _inner.Retrieve(entityName, id, columnSet); }
            public void Update(Entity entity) { _inner.Update(entity); }
            public void Delete(string entityName, Guid id) { _inner.Delete(entityName, id); }
            public OrganizationResponse Execute(OrganizationRequest request) { return _inner.Execute(request); }
            public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { _inner.Associate(entityName, entityId, relationship, relatedEntities); }
            public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { _inner.Disassociate(entityName, entityId, relationship, relatedEntities); }
        }

        /// <summary>
        /// Builds the same kind of query as the Query&lt;T&gt; test, but as a plain QueryExpression
        /// through the extensions, ordered by name with a given page size.
        /// </summary>
        private static QueryExpression NamesLike(string prefix, int pageSize)
        {
            var query = new QueryExpression("account").Where("name", ConditionOperator.Like, prefix + "%").OrderBy("name").PageSize(pageSize);
            query.ColumnSet = new ColumnSet("name");
            return query;
        }

        [Fact]
        public void IterateAll_AdvancesPagesWithoutCookie_AndFromTheStartPage()
        {
            var service = new NoCookieService();
            for (int i = 0; i < 5; i++)
            {
                service.Create(new Entity("account") { ["name"] = "Cookieless " + i });
            }
            var expected = new[] { "Cookieless 0", "Cookieless 1", "Cookieless 2", "Cookieless 3", "Cookieless 4" };

            // Bounded: without the page advancing, the same first page would come back for ever.
            var all = new Query<Account>(service).Select("name").Where("name", ConditionOperator.Like, "Cookieless %").OrderBy("name")
                .PageSize(2).IterateAll().Take(10).ToList();
            // All five names come back in order, though no page carried a cookie.
            Assert.Equal(expected, all.Select(a => a.GetAttributeValue<string>("name")));
            // Five records at page size 2 take three requests (2, 2 and 1 rows), and no request is
            // made after the last page.
            Assert.Equal(3, service.Calls);
            // The untyped and the typed IterateAll over a QueryExpression walk the same pages and
            // give the same names.
            Assert.Equal(expected, NamesLike("Cookieless ", 2).IterateAll(service).Take(10).Select(a => a.GetAttributeValue<string>("name")));
            Assert.Equal(expected, NamesLike("Cookieless ", 2).IterateAll<Account>(service).Take(10).Select(a => a.GetAttributeValue<string>("name")));

            // A start page above one: the walk goes on from there, page after page.
            var fromPage2 = NamesLike("Cookieless ", 1).Page(2).IterateAll(Crm.Server.CreateService()).Take(10);
            // With one record per page, starting at page 2 skips only the first name.
            Assert.Equal(expected.Skip(1), fromPage2.Select(a => a.GetAttributeValue<string>("name")));
            var typedFromPage3 = new Query<Account>(Crm.Server.CreateService()).Select("name").Where("name", ConditionOperator.Like, "Cookieless %")
                .OrderBy("name").PageSize(1).Page(3).IterateAll().Take(10);
            // Page 3 skips the first two names, and the walk then goes on to the end.
            Assert.Equal(expected.Skip(2), typedFromPage3.Select(a => a.GetAttributeValue<string>("name")));
        }

        [Fact]
        public void GetById_WithoutSelect_ReturnsEveryColumn()
        {
            var id = Crm.Server.Add(new Entity("account") { ["name"] = "Whole", ["telephone1"] = "555" });

            // Without Select the query asks for all columns, so telephone1 comes back as well as
            // name.
            var account = new Query<Account>(Crm.Server.CreateService()).GetById(id);

            Assert.Equal("Whole|555", account["name"] + "|" + account["telephone1"]);
        }

        [Fact]
        public void PagingDropsTop_AndIterateAllRejectsTop()
        {
            // Top, page size and page number on one query: the render below keeps only the paging.
            var query = new Query<Account>(Crm.Server.CreateService()).Top(10).PageSize(50).Page(2);
            var fetch = XElement.Parse(query.AsFetchXml());
            Assert.Null(fetch.Attribute("top"));
            // Page size becomes count, and the page number is kept as 2.
            Assert.Equal("50|2", (string)fetch.Attribute("count") + "|" + (string)fetch.Attribute("page"));

            var topQuery = new QueryExpression("account").Top(10);
            // ToList forces the iteration, so the check runs inside the assertion even if it is
            // only made on the first read.
            var ex = Assert.Throws<InvalidOperationException>(() => topQuery.IterateAll(Crm.Server.CreateService()).ToList());
            Assert.Contains("Iterate All", ex.Message);
        }
    }
}
