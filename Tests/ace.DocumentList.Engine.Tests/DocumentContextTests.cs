/*
 * Exercises the document context against the CRM server, the PostgreSQL document store and the
 * scanner, all provided by the shared DocumentListHost fixture. Each test makes folders and
 * documents through the context. It then checks the document records on the server and the content
 * in the store, which are linked through the record's ace_externalid. The tests cover create,
 * upload and versions, reads and hashes, locks, move, rename, copy and replace, delete, archive,
 * moving between stores, mail attachments, and scanning of content on write and on read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ace.DBStore.Engine;
using ace.DocumentList.Engine.Models;
using ace.DocumentList.Engine.Repositories;
using Microsoft.Xrm.Sdk;
using Xunit;
using static ace.DocumentList.Engine.Tests.DocumentListHost;

namespace ace.DocumentList.Engine.Tests
{
    /// <summary>
    /// The document context, made by DocumentHelper/DocumentContextFactory, on the CRM
    /// stand-in, the PostgreSQL store and the ICAP stand-in (every write and read is scanned).
    /// </summary>
    [Collection(DocumentListHost.Name)]
    public class DocumentContextTests
    {
        /// <summary>
        /// The fixture is shared by every test in the collection, so each test makes its own
        /// folders by distinct names.
        /// </summary>
        private readonly DocumentListHost _host;

        public DocumentContextTests(DocumentListHost host)
        {
            _host = host;
        }

        /// <summary>
        /// The store key of a document, read from its record; store lookups below use it.
        /// </summary>
        private string ExternalId(Guid documentId) => _host.Document(documentId).GetAttributeValue<string>("ace_externalid");

        private static List<DocumentMoveModel> Models(params DocumentMoveModel[] models) => models.ToList();

        [Fact]
        public void CreateStoresContentAndRecord()
        {
            Guid folder = _host.Folder("create");
            using (var context = DocumentContextFactory.CreateDocumentContext(_host.Service))
            {
                // The name's surrounding spaces are trimmed, the extra attributes go onto the
                // record, and the dictionary is saved as properties with the stored content.
                Guid id = context.Create(" a.txt ", folder, Bytes("one"), new AttributeCollection { { "ace_readonly", true } },
                    new Dictionary<string, object> { { "Source", "scanner" } });

                Entity record = _host.Document(id);
                Assert.Equal("a.txt", record["ace_name"]);
                Assert.Equal(folder, record.GetAttributeValue<EntityReference>("ace_folderid").Id);
                // The size in bytes of "one".
                Assert.Equal(3, record["ace_filesize"]);
                Assert.True((bool)record["ace_readonly"]);
                // A folder made without a store type leaves ace_storetype unset on its documents.
                Assert.False(record.Contains("ace_storetype"));
                DocumentContent stored = _host.Store.GetDocument(ExternalId(id));
                Assert.Equal("one", Text(stored.Content));
                Assert.Equal(id, stored.DocumentId);
                Assert.Equal("scanner", stored.Properties["Source"]);
                // Alongside the given properties, a CreatedBy entry holding the creating user's
                // name is stored.
                Assert.Equal("Stand-in User", ((IDictionary<string, object>)stored.Properties["CreatedBy"])["Name"]);

                int documents = _host.Server.GetAll("ace_document").Count;
                // A blank name is rejected before anything is written, so the document count stays
                // the same.
                Assert.Throws<ArgumentNullException>(() => context.Create("  ", folder, Bytes("x")));
                Assert.Equal(documents, _host.Server.GetAll("ace_document").Count);
            }
        }

        [Fact]
        public void UploadAddsOrReplacesTheLatestVersion()
        {
            using (var context = _host.Context())
            {
                Guid id = context.Create("b.txt", _host.Folder("upload"), Bytes("one"));

                // Without a version number the upload adds version 2, holding "second" (6 bytes);
                // version 1 keeps "one".
                context.UploadDocument(id, "b.txt", Bytes("second"));
                Assert.Equal("second", Text(context.GetDocumentContent(id)));
                Assert.Equal(6, _host.Document(id)["ace_filesize"]);
                // Naming the latest version, 2, replaces its content instead of adding a version.
                context.UploadDocument(id, "b.txt", Bytes("2nd"), 2);

                Assert.Equal(new[] { 1, 2 }, context.IterateDocumentAllVersionsInformation(id).Select(v => v.VersionNumber));
                Assert.Equal("2nd", Text(context.GetDocumentContent(id)));
                // Only the latest version may be named; version 1 is refused and keeps its
                // content.
                var ex = Assert.Throws<ApplicationException>(() => context.UploadDocument(id, "b.txt", Bytes("old"), 1));
                Assert.Equal("Only the last version can be updated.", ex.Message);
                Assert.Equal("one", Text(context.GetDocumentContent(id, 1)));
            }
        }

        [Fact]
        public void ReadsContentModelModelsAndHash()
        {
            Guid folder = _host.Folder("read");
            using (var context = _host.Context())
            {
                Guid id = context.Create("report.pdf", folder, Bytes("pdf"));
                context.UploadDocument(id, "report.pdf", Bytes("pdf2"));
                Guid other = context.Create("notes.txt", folder, Bytes("notes"));

                Assert.Equal("pdf", Text(context.GetDocumentContent(id, 1)));
                Assert.Equal("pdf2", Text(context.GetDocument(id).Content));
                DocumentModel model = context.GetDocumentModel(id);
                // The MIME type comes from the .pdf extension, and the model carries the latest
                // version, 2.
                Assert.Equal(("report.pdf", "application/pdf", (int?)2, (Guid?)folder, "pdf2"),
                    (model.FileName, model.MIMEType, model.VersionNumber, model.FolderId, Text(model.Content)));
                var models = context.GetDocumentModels(new List<Guid> { id, other }).ToDictionary(m => m.DocumentId);
                Assert.Equal("notes", Text(models[other].Content));
                Assert.Equal("text/plain", models[other].MIMEType);
                // The hash is the MD5 of the latest content, written as dash-separated hex pairs
                // by BitConverter.
                Assert.Equal(BitConverter.ToString(MD5.Create().ComputeHash(Bytes("pdf2"))), context.GetDocumentHash(id));

                // An unknown id gives FileNotFoundException for content, while the hash lookup
                // gives null.
                Assert.Throws<FileNotFoundException>(() => context.GetDocumentContent(Guid.NewGuid()));
                Assert.Null(context.GetDocumentHash(Guid.NewGuid()));
                // An empty id list gives null, not an empty sequence.
                Assert.Null(context.GetDocumentModels(new List<Guid>()));
            }
        }

        [Fact]
        public void CreatesListsAndReadsVersions()
        {
            using (var context = _host.Context())
            {
                Guid id = context.Create("c.txt", _host.Folder("versions"), Bytes("v1"));

                // With no number, the next one after the latest (1) is used, giving 2.
                Assert.Equal(2, context.CreateVersion(id, null, "checked"));
                // An explicit number may skip ahead: 5 follows 2, with no versions 3 or 4.
                Assert.Equal(5, context.CreateVersion(id, 5, "released"));

                var versions = context.IterateDocumentAllVersionsInformation(id).ToList();
                Assert.Equal(new[] { 1, 2, 5 }, versions.Select(v => v.VersionNumber));
                Assert.Equal("checked", versions[1].Properties["Comment"]);
                Assert.All(versions, v => Assert.Equal(id, v.DocumentId));
                // A new version copies the latest content, so version 5 still reads "v1".
                Assert.Equal("v1", Text(context.GetDocumentContent(id, 5)));
                // 3 is below the latest version, 5, and is refused.
                Assert.Throws<ArgumentOutOfRangeException>(() => context.CreateVersion(id, 3, "below the latest"));
            }
        }

        [Fact]
        public void LocksAndUnlocks()
        {
            using (var context = _host.Context())
            using (var other = DocumentHelper.CreateDocumentContext(_host.Server.CreateService(_host.OtherUserId)))
            {
                Guid id = context.Create("d.txt", _host.Folder("locks"), Bytes("lock me"));
                Entity info;

                // The duration is in minutes, as the UpdateLock check below shows with 120
                // minutes.
                Guid lockId = context.LockDocument(id, 10);
                // True if any of the given ids is locked; the random id has no lock.
                Assert.True(context.HasDocumentLocks(Guid.NewGuid(), id));
                // Another user cannot take the lock and gets the existing lock record back through
                // info.
                Assert.False(other.TryLockDocument(id, 10, out info));
                Assert.Equal(lockId, info.Id);
                Assert.StartsWith("The file is locked by Stand-in User since ", info.GetLockInfoText());
                // The lock owner asking again gets the same lock id, not a second lock.
                Assert.Equal(lockId, context.EnsureDocumentLock(id, 60));
                Assert.Equal(lockId, context.LockDocumentEx(id, 5, true));
                context.UpdateLock(lockId, 120);
                DateTime until = context.GetDocumentLockInfo(id, "ace_lockeduntil").GetAttributeValue<DateTime>("ace_lockeduntil");
                // The new end time is about 120 minutes from now; the one-minute margin either
                // side allows for the time the calls take.
                Assert.InRange(until, DateTime.UtcNow.AddMinutes(119), DateTime.UtcNow.AddMinutes(121));
                // Another user's unlock leaves the lock in place, as the next assert shows.
                other.UnlockDocument(lockId);
                Assert.True(context.HasDocumentLocks(id));
                context.UnlockDocument(lockId);
                Assert.False(context.HasDocumentLocks(id));

                Assert.True(other.TryLockDocument(id, 10, out info));
                // The admin unlock removes the lock by document id, even though the lock belongs
                // to the other user.
                context.UnlockDocumentAdmin(id);
                Assert.False(context.HasDocumentLocks(id));
                // A zero duration is rejected.
                Assert.Throws<ArgumentException>(() => context.LockDocument(id, 0));
            }
        }

        [Fact]
        public void MovesAndRenames()
        {
            Guid from = _host.Folder("move from"), to = _host.Folder("move to");
            using (var context = _host.Context())
            {
                Guid id = context.Create("m.txt", from, Bytes("moved"));
                Guid target = context.Create("t.txt", from, Bytes("replaced"));
                string targetExternalId = ExternalId(target);

                context.Move(Models(new DocumentMoveModel(id) { DestinationFolderId = to, FileName = "moved.txt" }));
                Assert.Equal(to, _host.Document(id).GetAttributeValue<EntityReference>("ace_folderid").Id);
                context.Rename(id, " renamed.txt ");
                Assert.Equal("renamed.txt", _host.Document(id)["ace_name"]);
                // Replacing a target moves the document into the target's folder and deletes the
                // target's record and its stored content.
                context.Move(Models(new DocumentMoveModel(id) { ReplaceDocumentId = target }));
                Assert.Equal(from, _host.Document(id).GetAttributeValue<EntityReference>("ace_folderid").Id);
                Assert.Null(_host.Document(target));
                Assert.Null(_host.Store.GetDocument(targetExternalId));

                Guid lockId = context.LockDocument(id, 5);
                // A locked document refuses both rename and move, and its name stays unchanged.
                Assert.Throws<DocumentLockedException>(() => context.Rename(id, "x.txt"));
                Assert.Throws<DocumentLockedException>(() => context.Move(Models(new DocumentMoveModel(id) { DestinationFolderId = to })));
                Assert.Equal("renamed.txt", _host.Document(id)["ace_name"]);
                context.UnlockDocument(lockId);
            }
        }

        [Fact]
        public void CopiesAndReplaces()
        {
            // The second argument gives the folder store type 1, so documents copied into it are
            // stored there.
            Guid folder = _host.Folder("copy"), copies = _host.Folder("copies"), otherStore = _host.Folder("copy store 1", 1);
            using (var context = _host.Context())
            {
                Guid source = context.Create("s.txt", folder, Bytes("source"));
                Guid destination = context.Create("d.txt", folder, Bytes("destination"));

                // Copy returns the new records keyed by source id.
                Entity copy = context.Copy(Models(new DocumentMoveModel(source) { DestinationFolderId = copies, FileName = "copy.txt" }))[source];
                Assert.NotEqual(source, copy.Id);
                Assert.Equal("copy.txt", _host.Document(copy.Id)["ace_name"]);
                // The copy gets its own stored content under a new store key rather than sharing
                // the source's.
                Assert.NotEqual(ExternalId(source), ExternalId(copy.Id));
                Assert.Equal("source", Text(context.GetDocumentContent(copy.Id)));

                // Into a folder of another store: the record is created with the id the store hands back.
                Entity moved = context.Copy(Models(new DocumentMoveModel(source) { DestinationFolderId = otherStore }))[source];
                // The record carries the folder's store type and has a single version whose
                // document id is the record's.
                Assert.Equal(1, _host.Document(moved.Id).GetAttributeValue<OptionSetValue>("ace_storetype").Value);
                Assert.Equal(moved.Id, context.IterateDocumentAllVersionsInformation(moved.Id).Single().DocumentId);
                Assert.Equal("source", Text(context.GetDocumentContent(moved.Id)));

                // Replacing adds a version to the destination with the source content, keeps the
                // old content as version 1, and takes over the source's name.
                context.Copy(Models(new DocumentMoveModel(source) { ReplaceDocumentId = destination }));
                Assert.Equal("source", Text(context.GetDocumentContent(destination)));
                Assert.Equal("destination", Text(context.GetDocumentContent(destination, 1)));
                Assert.Equal("s.txt", _host.Document(destination)["ace_name"]);
                // Replacing also works from a document in another store; the target gains version
                // 2.
                context.Copy(Models(new DocumentMoveModel(moved.Id) { ReplaceDocumentId = copy.Id }));
                Assert.Equal(new[] { 1, 2 }, context.IterateDocumentAllVersionsInformation(copy.Id).Select(v => v.VersionNumber));

                // A move model may not name both a replace target and a destination folder.
                Assert.Throws<InvalidOperationException>(() => context.Copy(Models(new DocumentMoveModel(source) { ReplaceDocumentId = destination, DestinationFolderId = copies })));
                var ex = Assert.Throws<ApplicationException>(() => context.Copy(Models(new DocumentMoveModel(Guid.NewGuid()) { FileName = "gone.txt" })));
                // The message wraps the inner not-found message with the file name from the model.
                Assert.Equal("The file 'gone.txt' could not be copied: The document 'gone.txt' was not found.", ex.Message);
            }
        }

        [Fact]
        public void ReplaceKeepsTheStoreLinkOfTheTarget()
        {
            Guid folder = _host.Folder("replace"), otherStore = _host.Folder("replace store 1", 1);
            using (var context = _host.Context())
            {
                Guid source = context.Create("s.txt", folder, Bytes("source"));
                Guid destination = context.Create("d.txt", otherStore, Bytes("destination"));
                string externalId = ExternalId(destination);

                // The test expects the target to keep its store type 1 and its old store key while
                // its content becomes the source's.
                context.Copy(Models(new DocumentMoveModel(source) { ReplaceDocumentId = destination }), "ace_storetype", "ace_externalid");
                Entity record = _host.Document(destination);
                Assert.Equal(((int?)1, externalId), (record.GetAttributeValue<OptionSetValue>("ace_storetype")?.Value, record.GetAttributeValue<string>("ace_externalid")));
                Assert.Equal("source", Text(context.GetDocumentContent(destination)));

                context.Copy(Models(new DocumentMoveModel(source) { ReplaceDocumentId = destination }), null, "ace_readonly");
                // Each replace adds a version, so the target ends with versions 1, 2 and 3.
                Assert.Equal(new[] { 1, 2, 3 }, context.IterateDocumentAllVersionsInformation(destination).Select(v => v.VersionNumber));
            }
        }

        [Fact]
        public void DeletesRecordsAndContent()
        {
            Guid folder = _host.Folder("delete");
            using (var context = _host.Context())
            {
                Guid first = context.Create("x.txt", folder, Bytes("x")), second = context.Create("y.txt", folder, Bytes("y"));
                string firstExternalId = ExternalId(first), secondExternalId = ExternalId(second);

                // No ids: nothing is deleted and the count is 0.
                Assert.Equal(0, context.Delete());
                Guid lockId = context.LockDocument(second, 5);
                // One locked document makes the whole call fail, and the unlocked one is left in
                // place too.
                Assert.Throws<DocumentLockedException>(() => context.Delete(first, second));
                Assert.NotNull(_host.Document(first));
                context.UnlockDocument(lockId);

                // Both records and both stored contents are removed, and the count is 2.
                Assert.Equal(2, context.Delete(first, second));
                Assert.Null(_host.Document(first));
                Assert.Null(_host.Document(second));
                Assert.Null(_host.Store.GetDocument(firstExternalId));
                Assert.Null(_host.Store.GetDocument(secondExternalId));
            }
        }

        [Fact]
        public void ArchivesAndRestores()
        {
            using (var context = _host.Context())
            {
                Guid id = context.Create("z.txt", _host.Folder("archive"), Bytes("z"));

                context.Archive(new[] { id }, true);
                // Archiving sets statecode 1 with statuscode 805290000; restoring returns to 0 and
                // 1.
                Assert.Equal((1, 805290000), (_host.Document(id).GetAttributeValue<OptionSetValue>("statecode").Value, _host.Document(id).GetAttributeValue<OptionSetValue>("statuscode").Value));
                context.Archive(new[] { id }, false);
                Assert.Equal((0, 1), (_host.Document(id).GetAttributeValue<OptionSetValue>("statecode").Value, _host.Document(id).GetAttributeValue<OptionSetValue>("statuscode").Value));
                Assert.Throws<ArgumentNullException>(() => context.Archive(null, true));
            }
        }

        [Fact]
        public void MovesADocumentToAnotherStore()
        {
            using (var context = _host.Context())
            {
                Guid id = context.Create("s.txt", _host.Folder("move store"), Bytes("stored"));
                string oldExternalId = ExternalId(id);

                // Returns the new store key, which the record then holds; the content under the
                // old key is removed.
                string newExternalId = context.MoveStore(id, 1);

                Assert.Equal(newExternalId, ExternalId(id));
                Assert.Equal(1, _host.Document(id).GetAttributeValue<OptionSetValue>("ace_storetype").Value);
                Assert.Null(_host.Store.GetDocument(oldExternalId));
                Assert.Equal(id, _host.Store.GetDocument(newExternalId).DocumentId);
                Assert.Equal("stored", Text(context.GetDocumentContent(id)));
                // Moving to the store the document is already in is refused.
                Assert.Throws<InvalidOperationException>(() => context.MoveStore(id, 1));
                // Null moves the document back to the default store and clears ace_storetype.
                context.MoveStore(id, null);
                Assert.False(_host.Document(id).Contains("ace_storetype"));
                Assert.Equal("stored", Text(context.GetDocumentContent(id)));
            }
        }

        [Fact]
        public void MailsDocumentsAsAttachments()
        {
            Guid folder = _host.Folder("mail");
            using (var context = _host.Context())
            {
                Guid a = context.Create("a.txt", folder, Bytes("alpha")), b = context.Create("b.pdf", folder, Bytes("beta"));
                Guid c = context.Create("c.txt", folder, Bytes("gamma")), empty = context.Create("e.txt", folder, new byte[0]);

                // The empty document is left out, so only a.txt and b.pdf become attachments; the
                // email is set regarding the given account.
                Guid emailId = context.CreateEmailWithAttachments(new List<Guid> { a, b, empty }, null, "Documents", _host.Account);
                Func<List<Entity>> attachments = () => _host.Server.GetAll("activitymimeattachment")
                    .Where(m => m.GetAttributeValue<EntityReference>("objectid").Id == emailId).OrderBy(m => m["filename"]).ToList();

                Entity email = _host.Server.Get("email", emailId);
                Assert.Equal(_host.Account.Id, email.GetAttributeValue<EntityReference>("regardingobjectid").Id);
                Guid currentUser = UserRepositoryFactory.Instance.CreateRepository(_host.Service).CurrentUserId.Id;
                // The email's sender party is the current user of the context's service.
                Assert.Equal(currentUser, ((Entity[])email["from"])[0].GetAttributeValue<EntityReference>("partyid").Id);
                Assert.Equal(new[] { "a.txt", "b.pdf" }, attachments().Select(m => m["filename"]));
                // The attachment body is the content in base64, and the MIME type comes from the
                // extension.
                Assert.Equal((Convert.ToBase64String(Bytes("beta")), "application/pdf"), ((string)attachments()[1]["body"], (string)attachments()[1]["mimetype"]));

                context.AddAsAttachments(emailId, new List<Guid> { c, empty });
                // Adding again skips the empty document, so c.txt is the only attachment added by
                // these two calls.
                context.AddAsAttachments(emailId, new List<Guid> { empty });
                Assert.Equal(new[] { "a.txt", "b.pdf", "c.txt" }, attachments().Select(m => m["filename"]));
                // An empty id list with no regarding record is refused.
                Assert.Throws<ArgumentNullException>(() => context.CreateEmailWithAttachments(new List<Guid>(), null, "None", null));
            }
        }

        [Fact]
        public void ScansOnCreateUploadAndRead()
        {
            // Bytes the scanner is expected to reject on every path below.
            byte[] eicar = Encoding.ASCII.GetBytes(@"X5O!P%@AP[4\PZX54(P^)7CC)7}$" + "EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*");
            Guid folder = _host.Folder("scan");
            using (var context = _host.Context())
            {
                int documents = _host.Server.GetAll("ace_document").Count;
                // A rejected create leaves no record behind.
                Assert.Throws<ApplicationException>(() => context.Create("virus.com", folder, eicar));
                Assert.Equal(documents, _host.Server.GetAll("ace_document").Count);

                Guid id = context.Create("clean.txt", folder, Bytes("clean"));
                Assert.Throws<ApplicationException>(() => context.UploadDocument(id, "clean.txt", eicar));
                // A rejected upload adds no version.
                Assert.Single(context.IterateDocumentAllVersionsInformation(id));

                // Content that reached the store without a scan is refused on read.
                using (var tx = _host.Store.BeginTransaction())
                {
                    // Written straight into the store, bypassing the context, so no scan runs on
                    // this write.
                    tx.SaveDocument(new DocumentContent("clean.txt", eicar) { ExternalId = ExternalId(id) });
                    tx.Commit();
                }
                // Reading scans too, so the content is refused when it is read.
                Assert.Throws<ApplicationException>(() => context.GetDocumentContent(id));
            }
        }
    }
}
