/*
 * Seeds a CrmServer with the document and control configuration records and an account. It then
 * uses the folder repository and a document context to create root folders, add and replace
 * document content, and list versions. Next it locks and unlocks, moves, copies, archives and
 * mails documents, and finally lists the root folders with their document counts. Each result is
 * printed either from what the calls return or from the records the server then holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Microsoft.Xrm.Sdk;

using ace.DocumentList.Engine;
using ace.DocumentList.Engine.Models;
using ace.DocumentList.Engine.Repositories;
using ace.Stubs.Crm;

namespace ace.Example
{
    /// <summary>
    /// ace.DocumentList.Engine (002) hosted on the CRM server stand-in, with its content store on the
    /// PostgreSQL database of ACE_DBSTORE_CONNECTION. Virus scanning (ICAP) is left off.
    /// </summary>
    internal static class DocumentListExample
    {
        public static void Run()
        {
            var server = new CrmServer();
            // The document messages are registered on the server before any service is created
            // from it.
            DocumentListMessages.Register(server);
            // The connection string reaches the engine only through the ace_documentconfig record
            // below. Without the variable, a local default is used.
            string connection = Environment.GetEnvironmentVariable("ACE_DBSTORE_CONNECTION") ?? "Host=127.0.0.1;Port=5432;Username=postgres;Database=postgres";
            server.Add(new Entity("ace_documentconfig") { ["ace_name"] = "Documents", ["ace_dbstoreconnectionstring"] = connection,
                ["ace_defaultstore"] = new OptionSetValue(0), ["ace_icapenabled"] = false });
            // Folders of an account are tied to it through ace_accountid. This record is what
            // GetControlConfiguration reads for account at the end.
            server.Add(new Entity("ace_documentcontrolconfig") { ["ace_entitylogicalname"] = "account",
                ["ace_folderlookuplogicalname"] = "ace_accountid", ["ace_showfoldersfrom"] = new OptionSetValue(805290000) });
            var account = new EntityReference("account", server.Add(new Entity("account") { ["name"] = "Contoso" }));
            Console.WriteLine();
            Console.WriteLine("== ace.DocumentList.Engine on the CRM server stand-in and the PostgreSQL store");

            // One service is shared by the folder repository, the document context and the control
            // configuration repository.
            IOrganizationService service = server.CreateService();
            IFolderRepository folders = FolderRepositoryFactory.Instance.CreateRepository(service);
            Entity contracts = folders.CreateRootFolder("Contracts", "ace_accountid", account);
            Entity archive = folders.CreateRootFolder("Archive", "ace_accountid", account);
            Console.WriteLine("Folders created: {0}, {1}", contracts["ace_name"], archive["ace_name"]);

            using (IDocumentContext documents = DocumentHelper.CreateDocumentContext(service))
            {
                Guid offer = documents.Create("offer.txt", contracts.Id, Encoding.UTF8.GetBytes("Offer, first draft"));
                Guid terms = documents.Create("terms.pdf", contracts.Id, Encoding.UTF8.GetBytes("Terms and conditions"));
                // Uploading to an existing document replaces its content. The read below gives the
                // final text, and the loop lists each stored version with its own content.
                documents.UploadDocument(offer, "offer.txt", Encoding.UTF8.GetBytes("Offer, final"));
                Console.WriteLine("offer.txt now reads: {0}", Encoding.UTF8.GetString(documents.GetDocumentContent(offer)));
                foreach (var version in documents.IterateDocumentAllVersionsInformation(offer))
                {
                    Console.WriteLine("  version {0}: {1} bytes, \"{2}\"", version.VersionNumber, version.Size,
                        Encoding.UTF8.GetString(documents.GetDocumentContent(offer, version.VersionNumber)));
                }

                // The lock is released through the id that LockDocument returns, not through the
                // document id.
                Guid lockId = documents.LockDocument(offer, 30);
                Console.WriteLine("Locked: {0} ({1})", documents.HasDocumentLocks(offer), documents.GetDocumentLockInfo(offer, "ace_lockedbyid", "ace_lockedsince").GetLockInfoText());
                documents.UnlockDocument(lockId);
                Console.WriteLine("Locked after unlock: {0}", documents.HasDocumentLocks(offer));

                // FileName renames the document during the move, so reading ace_name from the
                // server afterwards shows the new name.
                documents.Move(new List<DocumentMoveModel> { new DocumentMoveModel(terms) { DestinationFolderId = archive.Id, FileName = "terms-2024.pdf" } });
                Console.WriteLine("Moved terms.pdf to {0} as {1}", archive["ace_name"], server.Get("ace_document", terms)["ace_name"]);
                // Copy returns the new records keyed by source document id, so indexing with offer
                // gives its copy.
                Entity copy = documents.Copy(new List<DocumentMoveModel> { new DocumentMoveModel(offer) { DestinationFolderId = archive.Id } })[offer];
                Console.WriteLine("Copied offer.txt to {0}: new document {1}, reads \"{2}\"", archive["ace_name"], copy.Id,
                    Encoding.UTF8.GetString(documents.GetDocumentContent(copy.Id)));
                documents.Archive(new[] { terms }, true);
                Console.WriteLine("Archived terms-2024.pdf: statuscode {0}", server.Get("ace_document", terms).GetAttributeValue<OptionSetValue>("statuscode").Value);

                // Attachments are found by their objectid lookup, which points at the new e-mail.
                // Each body holds the content as Base64 text.
                Guid email = documents.CreateEmailWithAttachments(new List<Guid> { offer, terms }, null, "Contract documents", account);
                foreach (var attachment in server.GetAll("activitymimeattachment").Where(a => a.GetAttributeValue<EntityReference>("objectid").Id == email))
                {
                    Console.WriteLine("E-mail \"{0}\" attachment: {1} ({2}), \"{3}\"", server.Get("email", email)["subject"], attachment["filename"],
                        attachment["mimetype"], Encoding.UTF8.GetString(Convert.FromBase64String((string)attachment["body"])));
                }
            }

            // Runs after the document context has been disposed, using the same service.
            ControlConfiguration configuration = ConfigRepositoryFactory.Instance.CreateRepository(service).GetControlConfiguration("account");
            foreach (var folder in folders.IterateRootFolders(account, configuration))
            {
                // The counts come back as AliasedValue attributes, and a missing one prints as 0.
                Console.WriteLine("Root folder {0}: {1} active, {2} archived documents", folder["ace_name"],
                    folder.GetAttributeValue<AliasedValue>("ace_document_count")?.Value ?? 0, folder.GetAttributeValue<AliasedValue>("ace_archivedocument_count")?.Value ?? 0);
            }
        }
    }
}
