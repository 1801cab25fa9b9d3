using System;
using System.Text;
using ace.DBStore.Engine;
using ace.DocumentList.Engine.Models;
using ace.DocumentList.Engine.Repositories;
using ace.Stubs.Crm;
using ace.Stubs.Icap;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace ace.DocumentList.Engine.Tests
{
    /// <summary>
    /// The host's part for the document list: a CRM stand-in answering the document list messages,
    /// holding the store configuration (default store 0 and store 1 on the PostgreSQL database of
    /// ACE_DBSTORE_CONNECTION, ICAP on), a control configuration for accounts, an account and a
    /// second user; and the ICAP stand-in at the port of the setting IcapPort.
    /// </summary>
    public sealed class DocumentListHost : IDisposable
    {
        public const string Name = "document list host";

        public static readonly string Connection = Environment.GetEnvironmentVariable("ACE_DBSTORE_CONNECTION") ?? "Host=127.0.0.1;Port=5432;Username=postgres;Database=postgres";

        public readonly CrmServer Server = new CrmServer();
        public readonly IcapServer Icap = IcapServer.Start();
        public readonly EntityReference Account;
        public readonly Guid ControlConfigurationId;
        public readonly Guid OtherUserId;

        public DocumentListHost()
        {
            DocumentListMessages.Register(Server);
            Server.Add(new Entity("ace_documentconfig") { ["ace_name"] = "Documents", ["ace_dbstoreconnectionstring"] = Connection,
                ["ace_defaultstore"] = new OptionSetValue(0), ["ace_icapenabled"] = true, ["ace_icapserverurl"] = Icap.Url.ToString() });
            Server.Add(new Entity("ace_documentconfig") { ["ace_name"] = "Store 1", ["ace_storetype"] = new OptionSetValue(1), ["ace_dbstoreconnectionstring"] = Connection });
            ControlConfigurationId = Server.Add(new Entity("ace_documentcontrolconfig") { ["ace_entitylogicalname"] = "account",
                ["ace_folderlookuplogicalname"] = "ace_accountid", ["ace_showfoldersfrom"] = new OptionSetValue(805290000) });
            Account = new EntityReference("account", Server.Add(new Entity("account") { ["name"] = "Contoso" }));
            OtherUserId = Server.AddUser("Other User", "STANDIN\\other");
        }

        public DocumentStore Store { get; } = new StoreConfiguration(0, Connection).GetStore();

        public IOrganizationService Service => Server.CreateService();

        public IDocumentContext Context() => DocumentHelper.CreateDocumentContext(Service);

        public IFolderRepository Folders => FolderRepositoryFactory.Instance.CreateRepository(Service);

        /// <summary>A new root folder of the account, in the given store (none: the default store).</summary>
        public Guid Folder(string name, int? storeType = null)
        {
            var attributes = new AttributeCollection();
            if (storeType.HasValue)
            {
                attributes["ace_storetype"] = new OptionSetValue(storeType.Value);
            }
            return Folders.CreateRootFolder(name, "ace_accountid", Account, attributes).Id;
        }

        public Entity Document(Guid id) => Server.Get("ace_document", id);

        public static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

        public static string Text(byte[] bytes) => Encoding.UTF8.GetString(bytes);

        public void Dispose()
        {
            Icap.Dispose();
        }
    }

    [CollectionDefinition(DocumentListHost.Name)]
    public class DocumentListHostCollection : ICollectionFixture<DocumentListHost>
    {
    }
}
