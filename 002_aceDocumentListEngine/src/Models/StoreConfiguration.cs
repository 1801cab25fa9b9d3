using ace.DBStore.Engine;

namespace ace.DocumentList.Engine.Models
{
    /// <summary>
    /// Configuration of one document store: its store type (the ace_storetype option value the
    /// documents and folders keep) and the connection string of its PostgreSQL database
    /// (ace_documentconfig.ace_dbstoreconnectionstring).
    /// </summary>
    public class StoreConfiguration
    {
        private DocumentStore _store;

        public StoreConfiguration(int storeType, string connectionString)
        {
            StoreType = storeType;
            ConnectionString = connectionString;
        }

        /// <summary>
        /// 0 is the organisation's default store, which documents name by leaving ace_storetype
        /// empty.
        /// </summary>
        public int StoreType { get; private set; }

        public string ConnectionString { get; private set; }

        /// <summary>
        /// Returns the store this configuration describes; one instance per configuration.
        /// </summary>
        public DocumentStore GetStore()
        {
            return _store ?? (_store = new DocumentStore(ConnectionString));
        }
    }
}
