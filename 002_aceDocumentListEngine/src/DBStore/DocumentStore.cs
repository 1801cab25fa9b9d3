/*
 * Keeps versioned document content in PostgreSQL. DocumentStore opens a new connection for each
 * call, makes sure the embedded schema script has run for that connection string, and hands back a
 * StoreTransaction that owns the connection. Each public store method wraps one StoreTransaction
 * call in Run, which commits only when that call returns. StoreTransaction reads and writes the
 * document and version tables. Before it picks a version number it locks the document row with FOR
 * UPDATE, so two writers of one document wait on each other. Properties are kept in a JSON text
 * column and are flattened to plain values before they are written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using ace.DocumentList.Engine.Resources;
using Microsoft.Xrm.Sdk;
using Npgsql;

namespace ace.DBStore.Engine
{
    /// <summary>
    /// Document content store on a PostgreSQL database. Its schema (DBStore.sql) is applied once
    /// per connection string when the store is first used. A call made outside a transaction runs
    /// in a transaction of its own.
    /// </summary>
    public class DocumentStore
    {
        /// <summary>
        /// Connection strings whose schema script has already run in this process. The set is
        /// shared by all instances and guarded by locking on the set itself.
        /// </summary>
        private static readonly HashSet<string> _initializedStores = new HashSet<string>();

        private readonly string _connectionString;

        public DocumentStore(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Every call opens a new connection that the returned transaction owns and closes on
        /// Dispose, so the caller must dispose the result.
        /// </summary>
        public IStoreTransaction BeginTransaction()
        {
            var connection = new NpgsqlConnection(_connectionString);
            try
            {
                connection.Open();
                EnsureSchema(connection);
                return new StoreTransaction(connection);
            }
            catch
            {
                // The connection is disposed here only on failure; on success its ownership passes
                // to StoreTransaction.
                connection.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The latest version of the document; null when the store does not hold it.
        /// </summary>
        public DocumentContent GetDocument(string externalId)
        {
            return Run(tx => tx.ReadContent(externalId, null));
        }

        /// <summary>
        /// The given version of the document; null when the store does not hold it.
        /// </summary>
        public DocumentContent GetDocumentVersion(string externalId, int version)
        {
            return Run(tx => tx.ReadContent(externalId, version));
        }

        /// <summary>
        /// The versions of the document, oldest first, without their content.
        /// </summary>
        public IEnumerable<DocumentVersion> GetDocumentVersions(string externalId)
        {
            return Run(tx => tx.ReadVersions(externalId));
        }

        /// <summary>
        /// Adds a copy of the latest version as a new version with the given number (by default
        /// the next one) and properties, and returns its number.
        /// </summary>
        public int CreateVersion(string externalId, int? versionNumber, PropertyCollection properties)
        {
            return Run(tx => tx.CreateVersion(externalId, versionNumber, properties));
        }

        public void DeleteDocument(string externalId)
        {
            // Run needs a result, so the delete returns an unused 0.
            Run(tx =>
            {
                tx.DeleteDocument(externalId);
                return 0;
            });
        }

        /// <summary>
        /// Runs one action in its own transaction and commits only when the action returns. If the
        /// action throws, Commit is skipped and disposal rolls the work back. The cast holds
        /// because BeginTransaction always returns a StoreTransaction.
        /// </summary>
        private T Run<T>(Func<StoreTransaction, T> action)
        {
            using (var tx = (StoreTransaction)BeginTransaction())
            {
                T result = action(tx);
                tx.Commit();
                return result;
            }
        }

        /// <summary>
        /// Runs the embedded DBStore.sql script once per connection string in this process. The
        /// lock is held while the script runs, so a second caller with the same string waits
        /// instead of running it twice. If the script throws, the string is not recorded and the
        /// next call tries again.
        /// </summary>
        private void EnsureSchema(NpgsqlConnection connection)
        {
            lock (_initializedStores)
            {
                if (!_initializedStores.Contains(_connectionString))
                {
                    using (var stream = typeof(DocumentStore).Assembly.GetManifestResourceStream("ace.DBStore.Engine.DBStore.sql"))
                    using (var reader = new StreamReader(stream))
                    using (var command = new NpgsqlCommand(reader.ReadToEnd(), connection))
                    {
                        command.ExecuteNonQuery();
                    }

                    _initializedStores.Add(_connectionString);
                }
            }
        }
    }

    /// <summary>
    /// A transaction on one connection of the store; disposed without Commit it rolls back.
    /// </summary>
    internal sealed class StoreTransaction : IStoreTransaction
    {
        private NpgsqlConnection _connection;
        private NpgsqlTransaction _transaction;
        /// <summary>
        /// Property names cached for the life of this transaction; filled on the first read of
        /// NamedProperties.
        /// </summary>
        private NamedProperties _namedProperties;

        public StoreTransaction(NpgsqlConnection connection)
        {
            _connection = connection;
            _transaction = connection.BeginTransaction();
        }

        public NamedProperties NamedProperties
        {
            get
            {
                // Loaded from the table on first read and then kept for the rest of the
                // transaction.
                if (_namedProperties == null)
                {
                    var names = new List<string>();
                    using (var reader = Command("SELECT name FROM ace_dbstore_propertyname").ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            names.Add(reader.GetString(0));
                        }
                    }

                    _namedProperties = new NamedProperties(names);
                }

                return _namedProperties;
            }
        }

        /// <summary>
        /// Writes content as a version and returns its description. With no ExternalId a new
        /// document row is created under a fresh GUID external id; otherwise the existing row is
        /// locked and its latest number is read. The number is VersionNumber or latest + 1. With
        /// latest 3: null gives 4 (insert), 3 replaces version 3 (update), 5 inserts 5, and 2
        /// throws.
        /// </summary>
        public DocumentVersion SaveDocument(DocumentContent content)
        {
            if (content == null)
            {
                throw new ArgumentNullException(nameof(content));
            }

            string externalId = content.ExternalId;
            Guid crmId;
            int latest = 0;

            if (string.IsNullOrEmpty(externalId))
            {
                externalId = Guid.NewGuid().ToString();
                // Keeps the caller's CRM id when it has one, else makes a new one.
                crmId = content.DocumentId != Guid.Empty ? content.DocumentId : Guid.NewGuid();
                Command("INSERT INTO ace_dbstore_document (external_id, crm_id) VALUES (@id, @crmId)",
                    "id", externalId, "crmId", crmId).ExecuteNonQuery();
            }
            else
            {
                // Throws FileNotFoundException when the id names no stored document, and holds the
                // row lock until the transaction ends.
                crmId = LockDocument(externalId, out latest);
            }

            int number = content.VersionNumber ?? latest + 1;

            // Only the latest version may be replaced; UploadDocument reports this message.
            if (number < latest)
            {
                throw new ApplicationException(Strings.ErrorOnlyLastVersionCanBeUpdated);
            }

            // For a new document latest stays 0, so this always inserts. number == latest on an
            // existing document is the only case that overwrites a row.
            string sql = latest > 0 && number == latest
                ? "UPDATE ace_dbstore_version SET name = @name, content = @content, properties = @properties, modified_on = now() WHERE external_id = @id AND version_number = @number"
                : "INSERT INTO ace_dbstore_version (external_id, version_number, name, content, properties) VALUES (@id, @number, @name, @content, @properties)";
            Command(sql, "id", externalId, "number", number, "name", content.Name, "content", content.Content,
                "properties", ToJson(content.Properties)).ExecuteNonQuery();

            // Records each property name for NamedProperties; a name that conflicts with an
            // existing row is skipped by ON CONFLICT DO NOTHING.
            if (content.Properties.Count > 0)
            {
                Command("INSERT INTO ace_dbstore_propertyname (name) SELECT unnest(@names) ON CONFLICT DO NOTHING",
                    "names", content.Properties.Keys.ToArray()).ExecuteNonQuery();
            }

            // ModifiedOn comes from this machine's UTC clock and is not read back from the row.
            // Size is 0 when there is no content.
            return new DocumentVersion()
            {
                ExternalDocumentId = externalId,
                DocumentId = crmId,
                VersionNumber = number,
                Name = content.Name,
                Size = content.Content != null ? content.Content.Length : 0,
                ModifiedOn = DateTime.UtcNow,
                Properties = content.Properties
            };
        }

        /// <summary>
        /// The copy carries no ExternalId or DocumentId, so SaveDocument stores it as a new
        /// document with fresh ids and version 1.
        /// </summary>
        public DocumentVersion CopyDocument(string externalId, PropertyCollection properties)
        {
            return SaveDocument(CopyOfLatest(externalId, properties));
        }

        /// <summary>
        /// Writes the source's latest content as the next version of the destination. The source
        /// must exist. The destination must exist too, unless its id is null or empty, in which
        /// case a new document is created.
        /// </summary>
        public DocumentVersion ReplaceDocument(string sourceExternalId, string destinationExternalId, PropertyCollection properties)
        {
            DocumentContent content = CopyOfLatest(sourceExternalId, properties);
            content.ExternalId = destinationExternalId;
            return SaveDocument(content);
        }

        public void DeleteDocument(string externalId)
        {
            Command("DELETE FROM ace_dbstore_document WHERE external_id = @id", "id", externalId).ExecuteNonQuery();
        }

        public void Commit()
        {
            _transaction.Commit();
        }

        public void Dispose()
        {
            // An NpgsqlTransaction disposed before Commit rolls back.
            _transaction?.Dispose();
            _connection?.Dispose();
            // Clearing the fields makes a repeated Dispose do nothing.
            _transaction = null;
            _connection = null;
        }

        /// <summary>
        /// Adds a copy of the latest version under a number above the current latest. The lock
        /// comes first, so the check and the insert see the same latest. With latest 3: 3 or lower
        /// throws, null lets SaveDocument pick 4, and 6 inserts 6. SaveDocument locks the same row
        /// again, which does not block inside one transaction.
        /// </summary>
        internal int CreateVersion(string externalId, int? versionNumber, PropertyCollection properties)
        {
            int latest;
            LockDocument(externalId, out latest);

            if (versionNumber.HasValue && versionNumber.Value <= latest)
            {
                throw new ArgumentOutOfRangeException(nameof(versionNumber), versionNumber,
                    "A new version needs a number above the latest version " + latest + ".");
            }

            DocumentContent version = CopyOfLatest(externalId, properties);
            version.ExternalId = externalId;
            version.VersionNumber = versionNumber;
            return SaveDocument(version).VersionNumber;
        }

        /// <summary>
        /// Returns the newest version, or the version asked for, joined with its document's CRM id;
        /// null when no row matches.
        /// </summary>
        internal DocumentContent ReadContent(string externalId, int? version)
        {
            string sql = "SELECT d.crm_id, v.version_number, v.name, v.content, v.properties FROM ace_dbstore_version v " +
                "JOIN ace_dbstore_document d ON d.external_id = v.external_id WHERE v.external_id = @id" +
                (version.HasValue ? " AND v.version_number = @number" : "") + " ORDER BY v.version_number DESC LIMIT 1";

            // The number parameter is always bound; when no version is asked for, the SQL does not
            // refer to it, so the 0 has no effect.
            using (var reader = Command(sql, "id", externalId, "number", version ?? 0).ExecuteReader())
            {
                if (!reader.Read())
                {
                    return null;
                }

                // Name and content may be NULL in the table and are then read as null.
                var content = new DocumentContent(reader.IsDBNull(2) ? null : reader.GetString(2), reader.IsDBNull(3) ? null : (byte[])reader[3])
                {
                    ExternalId = externalId,
                    DocumentId = reader.GetGuid(0),
                    VersionNumber = reader.GetInt32(1)
                };
                // Properties come back as the plain values ToJson stored, so an EntityReference
                // returns as a dictionary and an OptionSetValue as a number.
                content.Properties.SetAll(FromJson(reader.GetString(4)));
                return content;
            }
        }

        /// <summary>
        /// Lists every version, oldest first, with the content length in place of the bytes. A
        /// document with no versions, or an unknown id, gives an empty list.
        /// </summary>
        internal List<DocumentVersion> ReadVersions(string externalId)
        {
            var versions = new List<DocumentVersion>();
            // coalesce gives Size 0 for a version whose content is NULL.
            string sql = "SELECT d.crm_id, v.version_number, v.name, coalesce(length(v.content), 0), v.properties, v.modified_on " +
                "FROM ace_dbstore_version v JOIN ace_dbstore_document d ON d.external_id = v.external_id " +
                "WHERE v.external_id = @id ORDER BY v.version_number";

            using (var reader = Command(sql, "id", externalId).ExecuteReader())
            {
                while (reader.Read())
                {
                    versions.Add(new DocumentVersion()
                    {
                        ExternalDocumentId = externalId,
                        DocumentId = reader.GetGuid(0),
                        VersionNumber = reader.GetInt32(1),
                        Name = reader.IsDBNull(2) ? null : reader.GetString(2),
                        Size = reader.GetInt32(3),
                        Properties = FromJson(reader.GetString(4)),
                        ModifiedOn = reader.GetDateTime(5).ToUniversalTime()
                    });
                }
            }

            return versions;
        }

        /// <summary>
        /// Locks the document row until the transaction ends and returns its CRM id and latest
        /// version number.
        /// </summary>
        private Guid LockDocument(string externalId, out int latest)
        {
            // The subquery's coalesce gives 0 when the document has no versions yet. FOR UPDATE OF
            // d locks only the document row, not its versions.
            string sql = "SELECT d.crm_id, (SELECT coalesce(max(v.version_number), 0) FROM ace_dbstore_version v WHERE v.external_id = d.external_id) " +
                "FROM ace_dbstore_document d WHERE d.external_id = @id FOR UPDATE OF d";

            using (var reader = Command(sql, "id", externalId).ExecuteReader())
            {
                if (!reader.Read())
                {
                    throw new FileNotFoundException("The store holds no document " + externalId + ".");
                }

                latest = reader.GetInt32(1);
                return reader.GetGuid(0);
            }
        }

        /// <summary>
        /// A new content holding the latest version's name, content and properties, with the given
        /// properties set over them.
        /// </summary>
        private DocumentContent CopyOfLatest(string externalId, PropertyCollection properties)
        {
            DocumentContent latest = ReadContent(externalId, null);
            if (latest == null)
            {
                throw new FileNotFoundException("The store holds no document " + externalId + ".");
            }

            // Only name, content and properties are copied; ExternalId, DocumentId and
            // VersionNumber stay unset for the caller to choose.
            var copy = new DocumentContent(latest.Name, latest.Content);
            copy.Properties.SetAll(latest.Properties);
            copy.Properties.SetAll(properties);
            return copy;
        }

        /// <summary>
        /// A command in this transaction with the given parameter names and values (null is sent
        /// as NULL).
        /// </summary>
        private NpgsqlCommand Command(string sql, params object[] parameters)
        {
            var command = new NpgsqlCommand(sql, _connection, _transaction);
            for (int i = 0; i < parameters.Length; i += 2)
            {
                command.Parameters.AddWithValue((string)parameters[i], parameters[i + 1] ?? DBNull.Value);
            }

            return command;
        }

        /// <summary>
        /// Properties are kept as a JSON object; CRM values are kept in plain form: an
        /// EntityReference as Id, LogicalName and Name, an OptionSetValue or Money as its number.
        /// </summary>
        private static string ToJson(PropertyCollection properties)
        {
            // The serializer sees only values that ToPlainValue has produced.
            return new JavaScriptSerializer().Serialize(properties.ToDictionary(p => p.Key, p => ToPlainValue(p.Value)));
        }

        private static PropertyCollection FromJson(string json)
        {
            var properties = new PropertyCollection();
            // A JSON object deserializes to a dictionary of plain values; any other JSON gives
            // null from the as cast.
            properties.SetAll(new JavaScriptSerializer().DeserializeObject(json) as IDictionary<string, object>);
            return properties;
        }

        /// <summary>
        /// Examples: an OptionSetValue of 3 becomes 3, an AliasedValue wrapping Money of 12.5
        /// becomes 12.5, and an enum becomes its int value. Nested dictionaries are flattened
        /// member by member.
        /// </summary>
        private static object ToPlainValue(object value)
        {
            switch (value)
            {
                case null:
                case string _:
                case bool _:
                case Guid _:
                case DateTime _:
                case decimal _:
                    return value;
                case EntityReference reference:
                    return new Dictionary<string, object>() { { "Id", reference.Id }, { "LogicalName", reference.LogicalName }, { "Name", reference.Name } };
                case OptionSetValue option:
                    return option.Value;
                case Money money:
                    return money.Value;
                case AliasedValue aliased:
                    return ToPlainValue(aliased.Value);
                case Enum enumValue:
                    return Convert.ToInt32(enumValue);
                case IDictionary<string, object> dictionary:
                    return dictionary.ToDictionary(p => p.Key, p => ToPlainValue(p.Value));
            }

            // Any remaining primitive, such as an int or a double, passes through; every other
            // type is stored as its ToString text.
            return value.GetType().IsPrimitive ? value : value.ToString();
        }
    }
}
