using System;
using System.Linq;
using System.Text;
using ace.DBStore.Engine;
using ace.DocumentList.Engine.Models;
using Xunit;

namespace ace.DocumentList.Engine.Tests
{
    /// <summary>
    /// The document store on the PostgreSQL database named by ACE_DBSTORE_CONNECTION.
    /// </summary>
    public class DocumentStoreTests
    {
        private static readonly DocumentStore Store = new StoreConfiguration(0,
            Environment.GetEnvironmentVariable("ACE_DBSTORE_CONNECTION") ?? "Host=127.0.0.1;Port=5432;Username=postgres;Database=postgres").GetStore();

        private static DocumentVersion Save(DocumentContent content)
        {
            using (var tx = Store.BeginTransaction())
            {
                DocumentVersion version = tx.SaveDocument(content);
                tx.Commit();
                return version;
            }
        }

        [Fact]
        public void SavesReadsVersionsAndDeletesADocument()
        {
            Guid crmId = Guid.NewGuid();
            DocumentVersion first = Save(new DocumentContent("a.txt", Encoding.UTF8.GetBytes("one")) { DocumentId = crmId });
            Save(new DocumentContent("a.txt", Encoding.UTF8.GetBytes("two")) { ExternalId = first.ExternalDocumentId });
            var props = new PropertyCollection() { ["Comment"] = "checked" };
            int third = Store.CreateVersion(first.ExternalDocumentId, null, props);

            DocumentContent latest = Store.GetDocument(first.ExternalDocumentId);
            Assert.Equal(new[] { 1, 2, 3 }, Store.GetDocumentVersions(first.ExternalDocumentId).Select(v => v.VersionNumber));
            Assert.Equal(3, third);
            Assert.Equal("two", Encoding.UTF8.GetString(latest.Content));
            Assert.Equal("checked", latest.Properties["Comment"]);
            Assert.Equal(crmId, latest.DocumentId);
            Assert.Equal("one", Encoding.UTF8.GetString(Store.GetDocumentVersion(first.ExternalDocumentId, 1).Content));

            Store.DeleteDocument(first.ExternalDocumentId);
            Assert.Null(Store.GetDocument(first.ExternalDocumentId));
            Assert.Empty(Store.GetDocumentVersions(first.ExternalDocumentId));
        }

        [Fact]
        public void OnlyTheLatestVersionMayBeReplaced()
        {
            string id = Save(new DocumentContent("b.txt", new byte[] { 1 })).ExternalDocumentId;
            Save(new DocumentContent("b.txt", new byte[] { 2 }) { ExternalId = id });

            Save(new DocumentContent("b.txt", new byte[] { 3 }) { ExternalId = id, VersionNumber = 2 });
            var ex = Assert.Throws<ApplicationException>(() => Save(new DocumentContent("b.txt", new byte[] { 4 }) { ExternalId = id, VersionNumber = 1 }));

            Assert.Contains("last version", ex.Message);
            Assert.Equal(new byte[] { 1 }, Store.GetDocumentVersion(id, 1).Content);
            Assert.Equal(new byte[] { 3 }, Store.GetDocument(id).Content);
            Store.DeleteDocument(id);
        }

        [Fact]
        public void DisposingWithoutCommitRollsBack()
        {
            string id;
            using (var tx = Store.BeginTransaction())
            {
                id = tx.SaveDocument(new DocumentContent("c.txt", new byte[] { 1 })).ExternalDocumentId;
            }

            Assert.Null(Store.GetDocument(id));
        }
    }
}
