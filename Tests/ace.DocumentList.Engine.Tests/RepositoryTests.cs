/*
 * Exercises the folder, document, configuration and global-documents repositories against the CRM
 * server of the shared DocumentListHost fixture. Data is built either directly on that server or
 * through the repositories and a document context. Most tests start from AccountWithFolders, which
 * builds a small folder tree holding documents and one archived document. They then check the
 * names, ids and aliased count columns that the repository queries return. StrictService wraps the
 * organization service to force one-record pages with no paging cookie and to reject empty In
 * conditions, so the tests that use it show the repositories can page and guard their queries. One
 * test flips a private static flag on MetadataCache by reflection and restores it in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ace.DocumentList.Engine.Helper;
using ace.DocumentList.Engine.Models;
using ace.DocumentList.Engine.Repositories;
using ace.Stubs.Crm;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Xunit;
using static ace.DocumentList.Engine.Tests.DocumentListHost;

namespace ace.DocumentList.Engine.Tests
{
    /// <summary>
    /// The repositories, made by their factories, on the CRM stand-in.
    /// </summary>
    [Collection(DocumentListHost.Name)]
    public class RepositoryTests
    {
        /// <summary>
        /// The fixture is shared across the collection, so each test adds its own accounts and
        /// folders rather than relying on an empty server.
        /// </summary>
        private readonly DocumentListHost _host;

        public RepositoryTests(DocumentListHost host)
        {
            _host = host;
        }

        /// <summary>
        /// Count columns come back wrapped in an AliasedValue, so this unwraps and casts them. It
        /// fails if the column is absent or is not an int.
        /// </summary>
        private static int Count(Entity folder, string name) => (int)folder.GetAttributeValue<AliasedValue>(name).Value;

        private static IEnumerable<string> Names(IEnumerable<Entity> entities) => entities.Select(e => e.GetAttributeValue<string>("ace_name"));

        /// <summary>
        /// Reads the folder straight from the server, bypassing the repository, so the assertions
        /// see the stored state.
        /// </summary>
        private Entity Folder(Guid id) => _host.Server.Get("ace_folder", id);

        /// <summary>A new account with the folders Contracts (2 documents), Contracts/2024 (1 archived), Contracts/2024/Q1 and Letters.</summary>
        private EntityReference AccountWithFolders(out Entity contracts, out Entity year, out Entity quarter)
        {
            // Each call creates a new account, so the folder queries in one test see only that
            // test's tree.
            var account = new EntityReference("account", _host.Server.Add(new Entity("account") { ["name"] = "Fabrikam" }));
            // CreateFolder takes the lookup as an attribute collection for subfolders, while roots
            // get the lookup name and the account separately.
            var lookup = new AttributeCollection { { "ace_accountid", account } };
            IFolderRepository folders = _host.Folders;
            contracts = folders.CreateRootFolder("Contracts", "ace_accountid", account);
            year = folders.CreateFolder("2024", contracts.Id, lookup);
            quarter = folders.CreateFolder("Q1", year.Id, lookup);
            folders.CreateRootFolder("Letters", "ace_accountid", account);
            using (var context = _host.Context())
            {
                context.Create("a.txt", contracts.Id, Bytes("a"));
                context.Create("b.txt", contracts.Id, Bytes("b"));
                // c.txt is archived in 2024. That gives 2024 an archived count of 1 and leaves
                // Contracts with a plain document count of 2, which are the numbers the tests
                // assert.
                context.Archive(new[] { context.Create("c.txt", year.Id, Bytes("c")) }, true);
            }
            return account;
        }

        [Fact]
        public void ListsRootSubAllAndFavouriteFoldersWithCounts()
        {
            Entity contracts, year, quarter;
            EntityReference account = AccountWithFolders(out contracts, out year, out quarter);
            IFolderRepository folders = _host.Folders;
            // The account's control configuration comes from the host's records and supplies the
            // lookup name that the folder queries filter on.
            ControlConfiguration configuration = ConfigRepositoryFactory.Instance.CreateRepository(_host.Service).GetControlConfiguration("account");

            // The roots come back ordered Contracts then Letters, and each root carries its first
            // level of subfolders as related entities.
            var roots = folders.IterateRootFolders(account, configuration, false).ToList();
            Assert.Equal(new[] { "Contracts", "Letters" }, Names(roots));
            Assert.Equal(2, Count(roots[0], "ace_document_count"));
            // Contracts has one subfolder, 2024. Its archived count of 1 comes from c.txt and its
            // subfolder count of 1 comes from Q1.
            Entity firstSub = roots[0].RelatedEntities[FolderHelper.Relations.ReferencedFolders].Entities.Single();
            Assert.Equal((year.Id, 1, 1), (firstSub.Id, Count(firstSub, "ace_archivedocument_count"), Count(firstSub, "ace_subfolder_count")));

            Entity child = folders.IterateSubFoldersWithDocumentCounts(contracts.Id).Single();
            Assert.Equal((year.Id, 1, 1), (child.Id, Count(child, "ace_archivedocument_count"), Count(child, "ace_subfolder_count")));
            // The expected ids are sorted, so IterateAllFolders must return the folders in id
            // order. Letters is filtered out, leaving just the three Contracts folders.
            Assert.Equal(new[] { contracts.Id, year.Id, quarter.Id }.OrderBy(id => id), folders.IterateAllFolders(account, configuration).Select(f => f.Id).Where(id => id != roots[1].Id));

            // The favourite gets its own display name, returned through the fav alias. Its counts
            // and subfolders still come from 2024 itself.
            folders.AddToFavourites(year.Id, "My 2024");
            Entity favourite = folders.IterateFavouriteFolders().Single();
            Assert.Equal(("My 2024", 1), (favourite.GetAttributeValue<AliasedValue>("fav.ace_name").Value, Count(favourite, "ace_archivedocument_count")));
            Assert.Equal(quarter.Id, favourite.RelatedEntities[FolderHelper.Relations.ReferencedFolders].Entities.Single().Id);
            // Removing by folder id empties the list again. No other test adds favourites, so the
            // list is empty afterwards.
            folders.RemoveFromFavourites(year.Id);
            Assert.Empty(folders.IterateFavouriteFolders());
        }

        [Fact]
        public void ListsRootFoldersOfAnActivityAndOnCrm2011()
        {
            Entity contracts, year, quarter;
            EntityReference account = AccountWithFolders(out contracts, out year, out quarter);
            IFolderRepository folders = _host.Folders;

            // A task's key is activityid; the "taskid" that the stand-in stores with every record is removed, as a task has none.
            _host.Server.AddEntityMetadata("task", "Task", true);
            // The id is generated up front because the record must carry the same value in
            // activityid.
            Guid taskId = Guid.NewGuid();
            _host.Server.Add(new Entity("task", taskId) { ["activityid"] = taskId, ["regardingobjectid"] = account });
            // Clearing taskid through Update leaves activityid as the task's only key column.
            _host.Service.Update(new Entity("task", taskId) { ["taskid"] = null });
            // The roots are found through the task's regardingobjectid, which points at the
            // account, so the same two roots come back.
            Assert.Equal(new[] { "Contracts", "Letters" }, Names(folders.IterateRootFolders(new EntityReference("task", taskId), "ace_accountid", true, "regardingobjectid", null)));

            // On CRM 2011 a root hangs below a folder of no record; inactive roots and first subfolders are left out.
            var template = new EntityReference("ace_folder", _host.Server.Add(new Entity("ace_folder") { ["ace_name"] = "Template" }));
            // Builds a folder for the same account under the given parent. statecode 0 is active
            // and 1 is inactive, and statuscode is set one higher.
            Func<string, EntityReference, int, EntityReference> folder = (name, parent, state) => new EntityReference("ace_folder", _host.Server.Add(new Entity("ace_folder")
                { ["ace_name"] = name, ["ace_parentfolderid"] = parent, ["ace_accountid"] = account, ["statecode"] = new OptionSetValue(state), ["statuscode"] = new OptionSetValue(state + 1) }));
            EntityReference open = folder("Open", template, 0);
            folder("Closed", template, 1);
            folder("Current", open, 0);
            folder("Old", open, 1);
            // This configuration points to the host's configuration as its parent and uses the
            // same show-folders-from value as the host's account configuration.
            var configuration = new ControlConfiguration(new Entity("ace_documentcontrolconfig") { ["ace_folderlookuplogicalname"] = "ace_accountid",
                ["ace_showfoldersfrom"] = new OptionSetValue(805290000), ["ace_parentcontrolconfigid"] = new EntityReference("ace_documentcontrolconfig", _host.ControlConfigurationId) });
            // The flag is private and static, so it is set by reflection. The old value is saved
            // and put back in finally, because every test in the collection sees this class.
            FieldInfo isCrm2011 = typeof(MetadataCache).GetField("_isCrm2011", BindingFlags.NonPublic | BindingFlags.Static);
            object version = isCrm2011.GetValue(null);
            isCrm2011.SetValue(null, true);
            try
            {
                // Single shows that in this mode only Open is a root. Closed is inactive, and the
                // account's parentless Contracts and Letters are not returned.
                Entity root = folders.IterateRootFolders(account, configuration, false).Single();
                Assert.Equal("Open", root["ace_name"]);
                // Old is inactive, so only Current remains among Open's subfolders.
                Assert.Equal(new[] { "Current" }, Names(root.RelatedEntities[FolderHelper.Relations.ReferencedFolders].Entities));
            }
            finally
            {
                isCrm2011.SetValue(null, version);
            }
        }

        [Fact]
        public void PagesWithoutACookie()
        {
            Entity contracts, year, quarter;
            EntityReference account = AccountWithFolders(out contracts, out year, out quarter);
            ControlConfiguration configuration = ConfigRepositoryFactory.Instance.CreateRepository(_host.Service).GetControlConfiguration("account");
            // Every query through this service returns one record per page and no paging cookie.
            var service = new StrictService(_host.Service);

            // Bounded, so a page asked for again and again fails instead of hanging.
            List<Guid> all = FolderRepositoryFactory.Instance.CreateRepository(service).IterateAllFolders(account, configuration).Take(10).Select(f => f.Id).ToList();
            // A count of 4 with 4 distinct ids shows that every folder came back exactly once.
            Assert.Equal((4, 4), (all.Count, all.Distinct().Count()));
            // Only a.txt and b.txt lie directly in Contracts, because c.txt is in 2024. The names
            // are sorted so page order does not matter.
            Assert.Equal(new[] { "a.txt", "b.txt" }, Names(DocumentRepositoryFactory.Instance.CreateRepository(service).IterateByFolderIds(new[] { contracts.Id }, "ace_name").Take(10)).OrderBy(n => n));
        }

        [Fact]
        public void ChangesFolders()
        {
            Entity contracts, year, quarter;
            EntityReference account = AccountWithFolders(out contracts, out year, out quarter);
            IFolderRepository folders = _host.Folders;
            ControlConfiguration configuration = ConfigRepositoryFactory.Instance.CreateRepository(_host.Service).GetControlConfiguration("account");

            // The padded name is stored trimmed, as the next assertion shows.
            folders.Rename(quarter.Id, " First quarter ");
            // Q1 now sits directly under Contracts instead of under 2024.
            folders.Move(quarter.Id, contracts.Id);
            Entity moved = folders.GetFolder(quarter.Id);
            Assert.Equal(("First quarter", contracts.Id), (moved["ace_name"], moved.GetAttributeValue<EntityReference>("ace_parentfolderid").Id));

            // Deactivating Contracts also sets statecode 1 on 2024 and on the moved Q1, since both
            // are below Contracts.
            folders.DeactivateFolder(account, contracts.Id, "ace_accountid", null);
            Assert.All(new[] { contracts.Id, year.Id, quarter.Id }, id => Assert.Equal(1, Folder(id).GetAttributeValue<OptionSetValue>("statecode").Value));
            // Inactive roots drop out of the root list.
            Assert.Equal(new[] { "Letters" }, Names(folders.IterateRootFolders(account, configuration, false)));
            // Reactivating the root alone brings it back into the root list.
            folders.ActivateFolder(contracts.Id);
            Assert.Equal(new[] { "Contracts", "Letters" }, Names(folders.IterateRootFolders(account, configuration, false)));

            // GetFolder returns null rather than throwing once the folder is gone.
            folders.DeleteFolder(quarter.Id);
            Assert.Null(folders.GetFolder(quarter.Id));
            // A blank name and an empty id are both rejected with ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => folders.CreateFolder("  ", contracts.Id));
            Assert.Throws<ArgumentNullException>(() => folders.DeleteFolder(Guid.Empty));
        }

        [Fact]
        public void CreatesTheConfiguredFolderStructure()
        {
            // Inbox is a template folder tied to the host's control configuration, with Scans as
            // its subfolder. CreateRootFolders copies this structure onto the account.
            var template = _host.Server.Add(new Entity("ace_folder") { ["ace_name"] = "Inbox",
                ["ace_controlconfigurationid"] = new EntityReference("ace_documentcontrolconfig", _host.ControlConfigurationId) });
            _host.Server.Add(new Entity("ace_folder") { ["ace_name"] = "Scans", ["ace_parentfolderid"] = new EntityReference("ace_folder", template),
                ["ace_controlconfigurationid"] = new EntityReference("ace_documentcontrolconfig", _host.ControlConfigurationId) });
            var account = new EntityReference("account", _host.Server.Add(new Entity("account") { ["name"] = "Northwind" }));
            IFolderRepository folders = _host.Folders;

            // Single shows that the template yields exactly one root, Inbox, and Scans is copied
            // below it.
            Entity inbox = folders.CreateRootFolders(account).Single();

            Assert.Equal(account.Id, Folder(inbox.Id).GetAttributeValue<EntityReference>("ace_accountid").Id);
            Assert.Equal(new[] { "Scans" }, Names(folders.IterateSubFoldersWithDocumentCounts(inbox.Id)));
            // A second call creates nothing, because Inbox already exists for the account.
            Assert.Empty(folders.CreateRootFolders(account));
            // Of the two names asked for, only Inbox exists as a root of the account.
            Assert.Equal(new[] { "Inbox" }, Names(folders.GetExistingRootFolderNames(new List<string> { "Inbox", "Outbox" }, account.Id, "ace_accountid", false)));
        }

        [Fact]
        public void QueriesDocuments()
        {
            Guid folder = _host.Folder("documents"), second = _host.Folder("documents second");
            IDocumentRepository documents = DocumentRepositoryFactory.Instance.CreateRepository(_host.Service);
            using (var context = _host.Context())
            {
                Guid offer = context.Create("Offer.docx", folder, Bytes("1"));
                context.Create("Offer (3).docx", folder, Bytes("3"));
                Guid memo = context.Create("Memo.txt", folder, Bytes("m"));
                context.Create("Other.txt", second, Bytes("o"));
                context.Archive(new[] { memo }, true);
                // The lock id returned here comes back through the lockInfo alias when the offer
                // is read.
                Guid lockId = context.LockDocument(offer, 5);

                Assert.Equal(lockId, documents.GetById(offer, "ace_name").GetAttributeValue<AliasedValue>("lockInfo.ace_lockinfoid").Value);
                // With false, only the archived Memo.txt is returned. With null, all three
                // documents in the folder are returned.
                Assert.Equal(new[] { "Memo.txt" }, Names(documents.IterateByFolderId(folder, false, "ace_name")));
                Assert.Equal(3, documents.IterateByFolderId(folder, null, "ace_name").Count());
                // Memo.txt is archived and absent. The ordinal sort puts "Offer (3).docx" before
                // "Offer.docx" because a space sorts before a dot.
                Assert.Equal(new[] { "Offer (3).docx", "Offer.docx", "Other.txt" }, Names(documents.IterateByFolderIds(new[] { folder, second }, "ace_name")).OrderBy(n => n, StringComparer.Ordinal));
                Assert.Equal(new[] { memo }, documents.IterateByNames(folder, "Memo.txt").Select(d => d.Id));
                // With Offer.docx and Offer (3).docx present, the next free name is Offer
                // (4).docx, returned in the dummy.nextName column.
                Assert.Equal("Offer (4).docx", documents.IterateBySimilarNames(folder, new[] { "Offer.docx" }).Single()["dummy.nextName"]);
                Assert.Single(documents.Iterate(q => q.Criteria.AddCondition("ace_name", ConditionOperator.Equal, "Other.txt"), "ace_name"));
                // Asking with no names yields no documents.
                Assert.Empty(documents.IterateByNames(folder));
                // Releases the lock taken above so the offer is not left locked.
                context.UnlockDocument(lockId);
            }
        }

        [Fact]
        public void QueriesNoDocumentsForNoIdsOrNames()
        {
            // StrictService throws on an In condition with no values. These empty inputs pass only
            // if the repositories skip the query or leave out the empty condition.
            var service = new StrictService(_host.Service);
            IDocumentRepository documents = DocumentRepositoryFactory.Instance.CreateRepository(service);

            Assert.Empty(documents.IterateByFolderIds(new Guid[0], "ace_name"));
            Assert.Empty(documents.IterateByNames(_host.Folder("no documents"), new List<string>()));
            using (var context = DocumentHelper.CreateDocumentContext(service))
            {
                // Copying an empty list of moves returns an empty result.
                Assert.Empty(context.Copy(new List<DocumentMoveModel>()));
            }
        }

        [Fact]
        public void ReadsTheGlobalDocumentsConfiguration()
        {
            // One configuration has no entity name and one is for accounts. The unnamed one serves
            // every other entity and a null name, as the assertions below show.
            _host.Server.Add(new Entity("ace_globaldocuments") { ["ace_name"] = "All records" });
            _host.Server.Add(new Entity("ace_globaldocuments") { ["ace_name"] = "Accounts", ["ace_entitylogicalname"] = "account" });
            IGlobalDocumentsRepository repository = GlobalDocumentsRepositoryFactory.Instance.CreateRepository(_host.Service);

            Assert.Equal("Accounts", repository.GetGlobalDocumentsConfig("account")["ace_name"]);
            Assert.Equal("All records", repository.GetGlobalDocumentsConfig("contact")["ace_name"]);
            Assert.Equal("All records", repository.GetGlobalDocumentsConfig(null)["ace_name"]);
        }

        [Fact]
        public void ReadsStoreControlAndIcapConfiguration()
        {
            IConfigRepository configuration = ConfigRepositoryFactory.Instance.CreateRepository(_host.Service);
            // The second argument 1 ties this folder to store type 1. A folder created below it
            // passes that store on, as the document's ace_storetype shows.
            Guid storeOne = _host.Folder("store 1", 1);
            Guid below = _host.Folders.CreateFolder("below", storeOne).Id;
            Guid flatList = Guid.NewGuid();
            // A contact configuration points at flatList, and IterateFlatListConfig finds it by
            // that id.
            _host.Server.Add(new Entity("ace_documentcontrolconfig") { ["ace_entitylogicalname"] = "contact", ["ace_flatlistconfigid"] = new EntityReference("ace_documentcontrolconfig", flatList) });
            using (var context = _host.Context())
            {
                Guid document = context.Create("one.txt", below, Bytes("1"));
                Assert.Equal(1, _host.Document(document).GetAttributeValue<OptionSetValue>("ace_storetype").Value);

                // The default store is type 0 and uses the host's Connection string.
                Assert.Equal((0, Connection), (configuration.GetDefaultStoreConfiguration().StoreType, configuration.GetDefaultStoreConfiguration().ConnectionString));
                Assert.Equal(1, configuration.GetStoreConfiguration(1).StoreType);
                Assert.Equal(1, configuration.GetStoreConfigurationByFolderId(below).StoreType);
                // A null folder falls back to the default store.
                Assert.Equal(0, configuration.GetStoreConfigurationByFolderId(null).StoreType);
                Assert.Equal(1, configuration.GetStoreConfigurationByDocumentId(document).StoreType);
                // Store configurations are keyed by store type, here 0 and 1.
                Assert.Equal(new[] { 0, 1 }, configuration.GetStoreConfigurations().Keys.OrderBy(k => k));
                ICAPConfiguration icap = configuration.GetICAPConfiguration();
                // Scanning is on for the host and uses its ICAP server url.
                Assert.Equal((true, _host.Icap.Url), (icap.Enabled, icap.ServerUrl));
                ControlConfiguration control = configuration.GetControlConfiguration("account");
                Assert.Equal(("ace_accountid", (int?)805290000, true), (control.FolderLookupLogicalName, control.ShowFoldersFrom, control.LoadFullFolderStructure));
                // There is no control configuration for lead, so null is returned.
                Assert.Null(configuration.GetControlConfiguration("lead"));
                Assert.Equal("contact", configuration.IterateFlatListConfig(flatList).Single()["ace_entitylogicalname"]);

                Assert.Null(configuration.GetStoreConfiguration(7));
                // Store type 7 has no configuration, so GetStoreConfiguration returns null and
                // creating a document on it fails with this message.
                Assert.Equal("The store configuration was not found.", Assert.Throws<ApplicationException>(() => context.Create("x.txt", null, Bytes("x"), 7)).Message);
            }

            // An organization without a document configuration: no default store, scanning off.
            var bare = new CrmServer();
            // The new server gets the document-list messages registered but holds no configuration
            // records.
            DocumentListMessages.Register(bare);
            Assert.False(ConfigRepositoryFactory.Instance.CreateRepository(bare.CreateService()).GetICAPConfiguration().Enabled);
            Assert.Equal("No default store configuration was found.",
                Assert.Throws<ApplicationException>(() => DocumentHelper.CreateDocumentContext(bare.CreateService()).Create("x.txt", null, Bytes("x"))).Message);
        }

        /// <summary>
        /// The service as a server that rejects an In condition without values, pages every query
        /// expression by one record and sends no paging cookie.
        /// </summary>
        private sealed class StrictService : IOrganizationService
        {
            /// <summary>
            /// Calls other than queries and Execute are passed straight to this service unchanged.
            /// </summary>
            private readonly IOrganizationService _service;

            public StrictService(IOrganizationService service)
            {
                _service = service;
            }

            /// <summary>
            /// Walks nested filters recursively, so an empty In condition anywhere in the criteria
            /// is caught.
            /// </summary>
            private static IEnumerable<ConditionExpression> Conditions(FilterExpression filter) => filter.Conditions.Concat(filter.Filters.SelectMany(Conditions));

            private static void Check(QueryBase query)
            {
                var expression = query as QueryExpression;
                if (expression != null)
                {
                    // Only QueryExpression queries are inspected, and any In condition without
                    // values is rejected.
                    if (Conditions(expression.Criteria).Any(c => c.Operator == ConditionOperator.In && c.Values.Count == 0))
                    {
                        throw new InvalidOperationException("An In condition needs at least one value.");
                    }
                    // Forces one record per page by changing the caller's query object itself, so
                    // any paging loop runs once per record.
                    expression.PageInfo.Count = 1;
                }
            }

            public EntityCollection RetrieveMultiple(QueryBase query)
            {
                Check(query);
                EntityCollection page = _service.RetrieveMultiple(query);
                // Drops the cookie, so the caller has none to send with its next page request.
                page.PagingCookie = null;
                return page;
            }

            public OrganizationResponse Execute(OrganizationRequest request)
            {
                // Checks queries sent alone or inside an ExecuteMultipleRequest. Requests of other
                // kinds pass through unchecked.
                foreach (var retrieve in ((request as ExecuteMultipleRequest)?.Requests ?? new OrganizationRequestCollection { request }).OfType<RetrieveMultipleRequest>())
                {
                    Check(retrieve.Query);
                }
                OrganizationResponse response = _service.Execute(request);
                // Clears the cookie on every returned query result, whether the response stands
                // alone or sits inside an ExecuteMultipleResponse.
                foreach (var retrieved in ((response as ExecuteMultipleResponse)?.Responses.Select(r => r.Response) ?? new[] { response }).OfType<RetrieveMultipleResponse>())
                {
                    retrieved.EntityCollection.PagingCookie = null;
                }
                return response;
            }

            public Guid Create(Entity entity) => _service.Create(entity);

            public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet) => _service.Retrieve(entityName, id, columnSet);

            public void Update(Entity entity) => _service.Update(entity);

            public void Delete(string entityName, Guid id) => _service.Delete(entityName, id);

            public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) => _service.Associate(entityName, entityId, relationship, relatedEntities);

            public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) => _service.Disassociate(entityName, entityId, relationship, relatedEntities);
        }
    }
}
