/*
 * Checks MetadataHelper and the quick-find request against metadata and records registered on the
 * in-memory server. The first test registers an entity with an option set, a boolean and a string
 * attribute. It then reads option labels, display names and metadata objects through a service
 * from that server. The second test stores an account and a contact and runs
 * ExecuteQuickFindRequest across both, reading the per-entity results from the response.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Xunit;

namespace ace.Crm.Engine.Tests
{
    /// <summary>
    /// MetadataHelper (option labels, display names) and ExecuteQuickFindRequest/Response,
    /// answered by the CRM server stand-in.
    /// </summary>
    public class MetadataTests
    {
        [Fact]
        public void MetadataHelper_ReadsOptionLabelsAndDisplayNames()
        {
            var server = Crm.Server;
            server.AddEntityMetadata("ace_metaitem", "Meta item");
            server.AddOptionSetAttribute("ace_metaitem", "ace_kind", "Kind", new Dictionary<int, string> { { 1, "Small" }, { 2, "Large" } });
            // The arguments after the display name are the false and true labels, which
            // GetAllOptions returns under the keys 0 and 1.
            server.AddBooleanAttribute("ace_metaitem", "ace_active", "Active", "No", "Yes");
            server.AddAttributeMetadata("ace_metaitem", "ace_note", "Note", new StringAttributeMetadata());
            var service = server.CreateService();

            Assert.Equal("1=Small,2=Large", string.Join(",", MetadataHelper.GetAllOptions("ace_metaitem", "ace_kind", service).Select(o => o.Key + "=" + o.Value)));
            Assert.Equal("0=No,1=Yes", string.Join(",", MetadataHelper.GetAllOptions("ace_metaitem", "ace_active", service).Select(o => o.Key + "=" + o.Value)));
            // A string attribute has no options, so the test expects an empty result rather than
            // an exception.
            Assert.Empty(MetadataHelper.GetAllOptions("ace_metaitem", "ace_note", service));
            Assert.Equal("Kind", MetadataHelper.GetAttributeDisplayName(service, "ace_metaitem", "ace_kind"));
            Assert.Equal("Meta item", MetadataHelper.GetEntityDisplayName(service, "ace_metaitem"));
            // The primary id name is the logical name with "id" appended, as the server returns it
            // from the registered metadata.
            Assert.Equal("ace_metaitemid", MetadataHelper.GetEntityMetadata("ace_metaitem", service).PrimaryIdAttribute);
            Assert.IsType<StringAttributeMetadata>(MetadataHelper.GetAttributeMetadata("ace_metaitem", "ace_note", service));
            // A null service is rejected up front with ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => MetadataHelper.GetAllOptions("ace_metaitem", "ace_kind", null));
        }

        [Fact]
        public void ExecuteQuickFind_ReturnsTheMatchesPerEntity()
        {
            var server = Crm.Server;
            var id = server.Add(new Entity("account") { ["name"] = "Quickfind Contoso" });
            server.Add(new Entity("contact") { ["lastname"] = "Unrelated" });
            // The trailing asterisk makes the search text a prefix match, so "Quickfind Contoso"
            // matches and "Unrelated" does not.
            var request = new ExecuteQuickFindRequest { SearchText = "Quickfind*", EntityNames = new[] { "account", "contact" } };

            var response = (ExecuteQuickFindResponse)server.CreateService().Execute(request);

            // Only entities that produced hits are listed, even though contact was searched too.
            Assert.Equal(new[] { "account" }, response.FoundEntityLogicalNames);
            Assert.Equal(id, response.GetQuickFindResult("account").Data.Entities.Single().Id);
            // A searched entity with no hits still has a result, holding an empty collection.
            Assert.Empty(response.GetQuickFindResult("contact").Data.Entities);
            // lead was never requested, so no result exists for it and null comes back.
            Assert.Null(response.GetQuickFindResult("lead"));
        }
    }
}
