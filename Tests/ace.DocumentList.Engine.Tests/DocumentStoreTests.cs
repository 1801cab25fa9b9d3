/*
 * Checks that a document store transaction that is disposed without a commit discards the document
 * it saved. A later lookup by the document's external id then finds nothing.
 */
using System;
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
        /// <summary>
        /// Uses a local PostgreSQL instance when the environment variable is unset.
        /// </summary>
        private static readonly DocumentStore Store = new StoreConfiguration(0,
            Environment.GetEnvironmentVariable("ACE_DBSTORE_CONNECTION") ?? "Host=127.0.0.1;Port=5432;Username=postgres;Database=postgres").GetStore();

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
