/*
 * Keeps document records ("ace_document") in the CRM organization service in step with their
 * content in document stores, picking each store's StoreConfiguration through
 * StoreConfigurationCache by store type, folder, document id or the default. Most write operations
 * take SmallDocumentLock for the affected ids and refuse with DocumentLockedException when an
 * active "ace_lockinfo" record exists. They then pair a store transaction with CRM create, update
 * or delete calls, and commit the store after the CRM call returns. Content that is read or
 * uploaded passes through ScanFile, whose ICAP configuration is loaded lazily once per instance.
 * The static _syncObject serialises lock-record checks and scanner setup across all instances in
 * the process, and batch operations collect per-item failures into one ApplicationException.
 */
using ace.DBStore.Engine;
using ace.DocumentList.Engine.Helper;
using ace.DocumentList.Engine.ICAP;
using ace.DocumentList.Engine.Messages;
using ace.DocumentList.Engine.Models;
using ace.DocumentList.Engine.Repositories;
using ace.DocumentList.Engine.Resources;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace ace.DocumentList.Engine
{
    /// <summary>
    /// Each instance wraps one organization service and builds its e-mail, user and store-cache
    /// helpers on it in the constructor. Dispose only drops the service reference.
    /// </summary>
    internal class DocumentContext : IDocumentContext, IDisposable
    {
        // Objects

        private static readonly object _syncObject = new object();
        /// <summary>
        /// Key columns loaded for every document entity read by GetDocumentEntity,
        /// GetDocumentEntities and the replace path of Move. GetCopyColumnSet and
        /// ReplaceDocumentInternal also use them, compared case-insensitively, as the list of names
        /// to skip among caller-requested extra attributes.
        /// </summary>
        private static readonly string[] _defaultAttributes = new string[] { "ace_documentid", "ace_name", "ace_folderid", "ace_storetype", "ace_externalid" };

        // Fields

        private IOrganizationService _crmService;
        /// <summary>
        /// Supplies CurrentUserId and CurrentUser. These become lock owners, content-modified-by
        /// values and the CreatedBy store property.
        /// </summary>
        private IUserRepository _userRepository;
        /// <summary>
        /// Used only by CreateEmailWithAttachments to create the e-mail record before attachments
        /// are added.
        /// </summary>
        private IEmailRepository _emailRepository;
        /// <summary>
        /// Resolves StoreConfiguration by store type, folder, document id or as the organisation
        /// default. The GetStore, GetStoreByDocumentId, GetStoreByFolderId and GetDefaultStore
        /// helpers turn a null result into ApplicationException.
        /// </summary>
        private StoreConfigurationCache _storeCache;

        /// <summary>
        /// Stays null until ScannerCfg is first read. After that it holds whatever
        /// GetICAPConfiguration returned.
        /// </summary>
        private ICAPConfiguration _scannerCfg;

        // Constructors

        public DocumentContext(IOrganizationService crmService)
        {
            // The service is required because every repository and the store cache are built on it
            // in the next lines.
            if (crmService == null)
            {
                throw new ArgumentNullException(nameof(crmService));
            }

            _crmService = crmService;
            // All three helpers share the same service instance as this context.
            _emailRepository = new EmailRepository(_crmService);
            _userRepository = new UserRepository(_crmService);
            _storeCache = new StoreConfigurationCache(_crmService);
        }

        // Properties

        public EntityReference CurrentUserId
        {
            // Reads through the user repository on each access. CreateLockDocumentRequest stores
            // this reference as the lock owner, and UpdateCrmDocument stores it as
            // "ace_contentmodifiedby".
            get { return _userRepository.CurrentUserId; }
        }

        /// <summary>
        /// The full user entity is needed because its Id and "fullname" fill the CreatedBy
        /// dictionary written into store properties.
        /// </summary>
        private Entity CurrentUser
        {
            get { return _userRepository.CurrentUser; }
        }

        /// <summary>
        /// Lazily loads the scanner configuration with double-checked locking. Readers skip the
        /// lock once the field is set.
        /// </summary>
        private ICAPConfiguration ScannerCfg
        {
            get
            {
                // This first check avoids taking the static lock on every scan after the
                // configuration is loaded.
                if (_scannerCfg == null)
                {
                    // The lock object is static, so threads in different instances also wait for
                    // each other here.
                    lock (_syncObject)
                    {
                        // This second check stops a thread that waited on the lock from loading
                        // again after another thread has already filled the field.
                        if (_scannerCfg == null)
                        {
                            IConfigRepository cfgRepo = ConfigRepositoryFactory.Instance.CreateRepository(_crmService);
                            // If this returns null, the field stays null and the next read queries
                            // the configuration again. ScanFile then treats the null as scanning
                            // disabled.
                            _scannerCfg = cfgRepo.GetICAPConfiguration();
                        }
                    }
                }

                return _scannerCfg;
            }
        }

        // Methods

        public void AddAsAttachments(Guid emailId, List<Guid> documentIds)
        {
            // An empty list is rejected in the same way as null, with ArgumentNullException.
            if (documentIds == null || documentIds.Count == 0)
            {
                throw new ArgumentNullException(nameof(documentIds));
            }

            // The empty Guid is rejected before any document is read.
            if (Guid.Empty.Equals(emailId))
            {
                throw new ArgumentNullException(nameof(emailId));
            }

            // IterateDocumentModels is lazy, so each document's content is fetched and
            // virus-scanned while ExecuteMultiple enumerates the requests. A scan failure throws
            // from inside that enumeration. Documents whose content is null or zero bytes are
            // skipped without error, and ids with no record produce no request.
            _crmService.ExecuteMultiple(IterateDocumentModels(documentIds)
                .Where(d => d.Content != null && d.Content.Length > 0)
                .Select(d => SimpleRequestBuilder.AddAttachmentRequest(emailId, d)))
                .ThrowIfFaulted();
        }

        /// <summary>
        /// Sets the state of every listed document through ArchiveRequest, either archiving or
        /// restoring depending on the archive flag.
        /// </summary>
        public void Archive(Guid[] documentIds, bool archive)
        {
            if (documentIds == null)
            {
                throw new ArgumentNullException(nameof(documentIds));
            }

            // An empty array is a no-op: no lock is taken and no request is sent.
            if (documentIds.Length > 0)
            {
                using (SmallDocumentLock.LockDocuments(documentIds))
                {
                    // This check runs while SmallDocumentLock is held, so lock records are checked
                    // for the same ids that are being changed. An active lock by any user,
                    // including the caller, blocks the whole batch.
                    if (HasDocumentLocks(documentIds))
                    {
                        throw new DocumentLockedException();
                    }

                    // Empty Guids are dropped here. They are still passed to the lock and the
                    // check above.
                    _crmService.ExecuteMultiple(documentIds.Where(id => id != Guid.Empty)
                        .Select<Guid, SetStateRequest>(id => SimpleRequestBuilder.ArchiveRequest(id, archive))).ThrowIfFaulted();
                }
            }
        }

        /// <summary>
        /// Copies documents into folders, or overwrites existing documents with a source's content.
        /// It returns the resulting entities keyed by source document id.
        /// </summary>
        public Dictionary<Guid, Entity> Copy(List<DocumentMoveModel> copyDocuments, params string[] attributesToCopy)
        {
            if (copyDocuments == null)
            {
                throw new ArgumentNullException(nameof(copyDocuments));
            }

            Dictionary<Guid, Entity> copiedDocuments = new Dictionary<Guid, Entity>(copyDocuments.Count);
            List<Guid> documentIds = new List<Guid>(copyDocuments.Count);
            List<DocumentMoveModel> simpleCopyRequests = new List<DocumentMoveModel>(copyDocuments.Count);
            List<DocumentMoveModel> replaceCopyRequests = new List<DocumentMoveModel>(copyDocuments.Count);
            List<Object> documentToLoadIds = new List<Object>(copyDocuments.Count * 2);

            // Sorts each model into one of two lists. Models with an empty MoveDocumentId are
            // ignored. A model with ReplaceDocumentId is a replace request; any other model is a
            // plain copy into DestinationFolderId.
            copyDocuments.ForEach((m) =>
            {
                if (m.MoveDocumentId != Guid.Empty)
                {
                    documentToLoadIds.Add(m.MoveDocumentId);
                    if (m.ReplaceDocumentId != Guid.Empty)
                    {
                        // A replace request takes its location from the target document, so also
                        // naming a destination folder is rejected. The exception is thrown before
                        // any lock is taken.
                        if (m.DestinationFolderId.HasValue)
                        {
                            throw new InvalidOperationException();
                        }

                        // Only replace targets go into documentIds, so only documents being
                        // overwritten are locked and checked; copy sources are just read. For
                        // example, with A copied to folder F and B replacing C, documentIds holds
                        // only C while documentToLoadIds holds A, B and C.
                        documentIds.Add(m.ReplaceDocumentId);
                        documentToLoadIds.Add(m.ReplaceDocumentId);
                        replaceCopyRequests.Add(m);
                    }
                    else
                    {
                        simpleCopyRequests.Add(m);
                    }
                }
            });

            // The lock covers the load and all copies. It is released only after the error summary
            // has been thrown or the loop has finished.
            using (SmallDocumentLock.LockDocuments(documentIds))
            {
                // With no replace targets, the lock-record query is skipped.
                if (documentIds.Count > 0 && HasDocumentLocks(documentIds.ToArray()))
                {
                    throw new DocumentLockedException();
                }

                // The extra columns are loaded so they can be copied to the new record; the key
                // columns below are always added, so the column count check after them is always
                // true. With no document to load no query is sent, as an In condition needs at
                // least one value.
                ColumnSet columns = GetCopyColumnSet(attributesToCopy);
                columns.AddColumn("ace_name");
                columns.AddColumn("ace_filesize");
                columns.AddColumn("ace_storetype");
                columns.AddColumn("ace_externalid");

                Dictionary<Guid, Entity> loadedDocumentEntities = new Dictionary<Guid, Entity>();

                if (columns.Columns.Count > 0 && documentToLoadIds.Count > 0)
                {
                    QueryExpression query = new QueryExpression("ace_document");
                    query.Where("ace_documentid", ConditionOperator.In, documentToLoadIds.ToArray());
                    query.ColumnSet = columns;

                    // Iterate pages through all matches. Each id appears once in the dictionary,
                    // so a source named twice is loaded once.
                    foreach (var doc in query.Iterate(_crmService))
                    {
                        loadedDocumentEntities[doc.Id] = doc;
                    }
                }

                List<string> copyErrorMsgs = new List<string>(copyDocuments.Count);

                if (simpleCopyRequests.Count > 0)
                {
                    // Each plain copy runs on its own. A failure is turned into a message and the
                    // loop goes on with the next request.
                    foreach (var simpleCopyRequest in simpleCopyRequests)
                    {
                        // An empty FileName means the copy keeps the source's "ace_name". A name
                        // given by the caller is trimmed, and a name that is blank after trimming
                        // is rejected.
                        string docName = simpleCopyRequest.FileName;

                        try
                        {
                            Entity sourceDoc = null;
                            loadedDocumentEntities.TryGetValue(simpleCopyRequest.MoveDocumentId, out sourceDoc);

                            if (sourceDoc == null)
                            {
                                throw new ApplicationException(String.Format(Strings.ErrorDocumentNotFound, docName));
                            }
                            else if (string.IsNullOrEmpty(docName))
                            {
                                docName = sourceDoc.GetAttributeValue<string>("ace_name");
                            }

                            if (docName == null)
                            {
                                throw new ArgumentNullException(nameof(docName));
                            }

                            docName = docName.Trim();

                            if (docName.Length == 0)
                            {
                                throw new ArgumentNullException("fileName");
                            }

                            // The new record gets a new id. The destination store comes from the
                            // target folder, not from the source.
                            Entity documentEntity = CopyDocumentInternal(sourceDoc, docName, simpleCopyRequest.DestinationFolderId);
                            // Results are keyed by source id, so copying the same source twice
                            // leaves only the last copy's entity in the dictionary.
                            copiedDocuments[sourceDoc.Id] = documentEntity;
                        }
                        catch (Exception ex)
                        {
                            copyErrorMsgs.Add(String.Format(Strings.ErrorCopyFile, docName, ex.Message));
                        }
                    }
                }

                // Replace requests run after all plain copies, with the same collect-and-continue
                // handling of errors.
                if (replaceCopyRequests.Count > 0)
                {
                    foreach (var replaceCopyRequest in replaceCopyRequests)
                    {
                        string docName = replaceCopyRequest.FileName;

                        try
                        {
                            Entity sourceDoc = null;
                            loadedDocumentEntities.TryGetValue(replaceCopyRequest.MoveDocumentId, out sourceDoc);

                            if (sourceDoc == null)
                            {
                                throw new ApplicationException(String.Format(Strings.ErrorDocumentNotFound, docName));
                            }

                            Entity destinationDoc = null;
                            // The target must be among the loaded records as well, or this request
                            // fails with ErrorDocumentNotFound.
                            loadedDocumentEntities.TryGetValue(replaceCopyRequest.ReplaceDocumentId, out destinationDoc);

                            if (destinationDoc == null)
                            {
                                throw new ApplicationException(String.Format(Strings.ErrorDocumentNotFound, docName));
                            }

                            // The raw attributesToCopy list is passed on, so names that the loaded
                            // columns did not contain are cleared on the target.
                            Entity documentEntity = ReplaceDocumentInternal(sourceDoc, destinationDoc, attributesToCopy);
                            copiedDocuments[sourceDoc.Id] = documentEntity;
                        }
                        catch (Exception ex)
                        {
                            copyErrorMsgs.Add(String.Format(Strings.ErrorCopyFile, docName, ex.Message));
                        }
                    }
                }

                // Work that succeeded stays done. The caller still gets only the exception, with
                // one line per failed request, and never sees the dictionary.
                if (copyErrorMsgs.Count > 0)
                {
                    throw new ApplicationException(String.Join("\n", copyErrorMsgs));
                }
            }

            return copiedDocuments;
        }

        /// <summary>
        /// Creates a document whose store comes from an "ace_storetype" option-set value in
        /// attributes, or from the folder when that value is absent.
        /// </summary>
        public Guid Create(string fileName, Guid? folderId, byte[] data, AttributeCollection attributes = null, IDictionary<string, object> storeProperties = null)
        {
            if (fileName == null)
            {
                throw new ArgumentNullException(nameof(fileName));
            }

            fileName = fileName.Trim();

            if (fileName.Length == 0)
            {
                throw new ArgumentNullException(nameof(fileName));
            }

            // When the attribute is missing, the null-conditional yields a null int? and the
            // folder decides the store.
            int? storeTypeValue = attributes.GetAttributeValue<OptionSetValue>("ace_storetype")?.Value;

            StoreConfiguration storeCfg = null;

            if (storeTypeValue.HasValue)
            {
                storeCfg = GetStore(storeTypeValue.Value);
            }
            else
            {
                // A null folderId is passed to the cache as is. A missing configuration throws
                // with ErrorDefaultStoreConfigNotFound.
                storeCfg = GetStoreByFolderId(folderId);
            }

            // The trimmed name is used both in the store and on the CRM record.
            return CreateDocumentInternal(fileName, folderId, data, storeCfg, attributes, storeProperties);
        }

        /// <summary>
        /// Here the explicit storeType chooses the store. CreateCrmDocument writes that store type
        /// and skips any "ace_storetype" in attributes, so the attribute cannot override it.
        /// </summary>
        public Guid Create(string fileName, Guid? folderId, byte[] data, int storeType, AttributeCollection attributes = null, IDictionary<string, object> storeProperties = null)
        {
            if (fileName == null)
            {
                throw new ArgumentNullException(nameof(fileName));
            }

            fileName = fileName.Trim();

            if (fileName.Length == 0)
            {
                throw new ArgumentNullException(nameof(fileName));
            }

            // An unknown store type throws ApplicationException before anything is written.
            StoreConfiguration storeCfg = GetStore(storeType);

            return CreateDocumentInternal(fileName, folderId, data, storeCfg, attributes, storeProperties);
        }

        /// <summary>
        /// Creates one e-mail and attaches the current content of each listed document that has
        /// non-empty content.
        /// </summary>
        public Guid CreateEmailWithAttachments(List<Guid> documentIds, Guid? fromUserId, string subject, EntityReference regardingObject)
        {
            if (documentIds == null || documentIds.Count == 0)
            {
                throw new ArgumentNullException(nameof(documentIds));
            }

            Guid fromUserRef = Guid.Empty;

            // A null sender or Guid.Empty falls back to the current user.
            if (fromUserId.HasValue && !Guid.Empty.Equals(fromUserId))
            {
                fromUserRef = fromUserId.Value;
            }
            else
            {
                fromUserRef = CurrentUserId.Id;
            }

            // The e-mail is created before any document is read, so a read or scan failure during
            // the attachment step leaves an e-mail without all of its attachments.
            Guid emailId = _emailRepository.CreateEmail(fromUserRef, subject, regardingObject);

            // As in AddAsAttachments, ThrowIfFaulted raises on any failed attachment request; the
            // e-mail stays created.
            _crmService.ExecuteMultiple(IterateDocumentModels(documentIds)
                .Where(d => d.Content != null && d.Content.Length > 0)
                .Select(d => SimpleRequestBuilder.AddAttachmentRequest(emailId, d)))
                .ThrowIfFaulted();

            // The e-mail id is returned only when every attachment request has gone through.
            return emailId;
        }

        /// <summary>
        /// Asks the document's store to create a version from its current content, recording the
        /// comment and the current user. It returns the store's version number.
        /// </summary>
        public int CreateVersion(Guid documentId, int? versionNumber, string comment)
        {
            if (Guid.Empty.Equals(documentId))
            {
                throw new ArgumentNullException(nameof(documentId));
            }

            // The initial -1 is always replaced by the store's result or left behind by an
            // exception.
            int result = -1;

            using (SmallDocumentLock.LockDocuments(documentId))
            {
                // This marks the record Active, sets the content-modified time and user, and reads
                // back only "ace_externalid" in one transaction. The file size is left as it is.
                Entity sourceDoc = UpdateCrmDocument(documentId, null, null, "ace_externalid");

                // The store is resolved from the document id through the cache, not from the
                // record's "ace_storetype" column.
                var store = GetStoreByDocumentId(documentId).GetStore();

                var props = new PropertyCollection();
                // These properties go only to the version call. Comment may be null.
                props["Comment"] = comment;
                props["CreatedBy"] = new Dictionary<string, object>() {
                    { "Id", CurrentUser.Id },
                    { "LogicalName", "systemuser" },
                    { "Name", CurrentUser.GetAttributeValue<string>("fullname") }
                };
                // The UTC timestamp is taken when the properties are built, just before the store
                // call.
                props["LastModifiedAt"] = DateTime.Now.ToUniversalTime();

                // versionNumber is passed through unchanged. How null is handled is left to the
                // store.
                result = store.CreateVersion(sourceDoc.GetAttributeValue<string>("ace_externalid"), versionNumber, props);
            }

            return result;
        }

        /// <summary>
        /// Deletes records and their stored content. It returns how many documents were fully
        /// handled and throws if any failed.
        /// </summary>
        public int Delete(params Guid[] documentIds)
        {
            // A null or empty argument returns 0 without any service call.
            int deletedDocs = 0;

            if (documentIds != null && documentIds.Length > 0)
            {
                using (SmallDocumentLock.LockDocuments(documentIds))
                {
                    // An active lock on any one id stops the whole delete before anything is
                    // removed.
                    if (HasDocumentLocks(documentIds))
                    {
                        throw new DocumentLockedException();
                    }

                    int failedDocs = 0;

                    // The ids are read from CRM in groups of the given size 50, so each In
                    // condition stays bounded.
                    BatchQueue<Guid> queue = new BatchQueue<Guid>(documentIds, 50);

                    foreach (var idArray in queue)
                    {
                        // Ids with no matching record return nothing and are counted neither as
                        // deleted nor as failed.
                        foreach (var d in GetDocumentEntities(idArray))
                        {
                            try
                            {
                                // These values are read before the record is deleted, because
                                // afterwards they can no longer be queried.
                                string fileId = d.GetAttributeValue<string>("ace_externalid");
                                OptionSetValue storeTypeValue = d.GetAttributeValue<OptionSetValue>("ace_storetype");

                                var store = GetStore(storeTypeValue);

                                // The CRM record is removed first. If the store deletion after it
                                // throws, the record is already gone and the item still counts as
                                // failed.
                                DeleteCrmDocument(d.Id);

                                DeleteStoreDocument(storeTypeValue, fileId);

                                deletedDocs++;
                            }
                            catch
                            {
                                failedDocs++;
                            }
                        }
                    }

                    // Documents already deleted stay deleted. The message only says whether one
                    // document or how many failed.
                    if (failedDocs > 0)
                    {
                        if (failedDocs == 1)
                        {
                            throw new ApplicationException(Strings.ErrorDeleteFile);
                        }
                        else
                        {
                            throw new ApplicationException(String.Format(Strings.ErrorDeleteFiles, failedDocs));
                        }
                    }
                }
            }

            return deletedDocs;
        }

        /// <summary>
        /// Extends the caller's own active lock on the document, or creates a new lock record when
        /// the caller has none. It returns the lock record's id.
        /// </summary>
        public Guid EnsureDocumentLock(Guid documentId, int lockedForMinutes)
        {
            if (Guid.Empty.Equals(documentId))
            {
                throw new ArgumentNullException(nameof(documentId));
            }
            if (lockedForMinutes <= 0)
            {
                throw new ArgumentException();
            }

            Guid lockInfoId = Guid.Empty;
            // The active-lock lookup and the create or update run while both the per-document lock
            // and the static _syncObject are held, so two callers in this process cannot both
            // decide to create.
            using (SmallDocumentLock.TryLockDocuments(documentId))
            {
                lock (_syncObject)
                {
                    // EqualUserId matches the calling user. An active lock held by another user is
                    // not found here, and a new record is then created alongside it.
                    Entity activeLock = LockInfo.GetActiveLockQuery()
                        .Where("ace_documentid", ConditionOperator.Equal, documentId)
                        .Where("ace_lockedbyid", ConditionOperator.EqualUserId)
                        .FirstOrDefault(_crmService);

                    // An existing own lock keeps its id and "ace_lockedsince". Only its end time
                    // moves.
                    if (activeLock != null)
                    {
                        lockInfoId = activeLock.Id;

                        // Update der Sperre
                        activeLock.Attributes["ace_lockeduntil"] = DateTime.UtcNow.AddMinutes(lockedForMinutes);

                        UpdateRequest request = new UpdateRequest() { Target = activeLock };
                        // The entity from the query is sent back as the update target, together
                        // with its new "ace_lockeduntil".
                        _crmService.Execute(request);
                    }
                    else
                    {
                        // The new lock runs from now, in UTC, for lockedForMinutes.
                        CreateRequest request = CreateLockDocumentRequest(documentId, lockedForMinutes);

                        CreateResponse response = (CreateResponse)_crmService.Execute(request);
                        lockInfoId = response.id;
                    }
                }
            }

            return lockInfoId;
        }

        /// <summary>
        /// Returns the full content object, including name and version number, for the latest
        /// version or for the given version.
        /// </summary>
        public DocumentContent GetDocument(Guid? documentId, int version = -1)
        {
            // Both null and Guid.Empty are rejected.
            if (!documentId.HasValue || documentId.Value == Guid.Empty)
            {
                throw new ArgumentNullException(nameof(documentId));
            }

            // A missing record throws FileNotFoundException with no message. Missing content is
            // reported below with ErrorFileNotFound.
            Entity document = GetDocumentEntity(documentId.Value);

            // Any version of 0 or below, including the default -1, selects the latest content. The
            // content is virus-scanned before it comes back.
            var data = GetDocumentContentInternal(document, version);

            if (data == null)
            {
                throw new FileNotFoundException(Strings.ErrorFileNotFound);
            }

            return data;
        }

        /// <summary>
        /// Same path as GetDocument, but only the bytes are returned.
        /// </summary>
        public byte[] GetDocumentContent(Guid? documentId, int version = -1)
        {
            if (!documentId.HasValue || documentId.Value == Guid.Empty)
            {
                throw new ArgumentNullException(nameof(documentId));
            }

            Entity document = GetDocumentEntity(documentId.Value);

            var data = GetDocumentContentInternal(document, version);

            if (data == null)
            {
                throw new FileNotFoundException(Strings.ErrorFileNotFound);
            }

            // The bytes are whatever the store returned and may be empty.
            return data.Content;
        }

        /// <summary>
        /// Returns an MD5 digest of the chosen version's bytes as text, or null when the record or
        /// its content does not exist.
        /// </summary>
        public string GetDocumentHash(Guid? documentId, int version = -1)
        {
            if (!documentId.HasValue || documentId.Value == Guid.Empty)
            {
                throw new ArgumentNullException(nameof(documentId));
            }

            string result = null;

            // Only FileNotFoundException is caught, so scan failures and store errors still
            // propagate. Argument errors are raised before this block.
            try
            {
                Entity document = GetDocumentEntity(documentId.Value);

                DocumentContent content = GetDocumentContentInternal(document, version);

                if (content != null)
                {
                    byte[] dataBytes = content.Content;

                    using (MD5 md5 = new MD5CryptoServiceProvider())
                    {
                        // BitConverter.ToString writes the 16-byte digest as uppercase hex pairs
                        // joined by hyphens, 47 characters in all.
                        result = BitConverter.ToString(md5.ComputeHash(dataBytes));
                    }
                }
            }
            catch (FileNotFoundException)
            {
            }

            // Null is returned both when the record is missing and when the store has no content.
            return result;
        }

        /// <summary>
        /// Returns the active lock on the document, held by any user, with the requested columns,
        /// or null when there is none.
        /// </summary>
        public Entity GetDocumentLockInfo(Guid documentId, params string[] attrNames)
        {
            if (Guid.Empty.Equals(documentId))
            {
                throw new ArgumentNullException(nameof(documentId));
            }

            return LockInfo.GetActiveLockQuery().Where("ace_documentid", ConditionOperator.Equal, documentId)
                .Select(attrNames).FirstOrDefault(_crmService);
        }

        /// <summary>
        /// Builds a DocumentModel from the record's name and folder and the chosen content version.
        /// </summary>
        public DocumentModel GetDocumentModel(Guid? documentId, int version = -1)
        {
            if (!documentId.HasValue || Guid.Empty.Equals(documentId.Value))
            {
                throw new ArgumentNullException(nameof(documentId));
            }

            Entity document = GetDocumentEntity(documentId.Value);

            DocumentContent content = GetDocumentContentInternal(document, version);

            if (content == null)
            {
                throw new FileNotFoundException(Strings.ErrorFileNotFound);
            }

            // FolderId stays null when the record has no folder, and VersionNumber comes from the
            // store's content.
            DocumentModel docModel = new DocumentModel()
            {
                DocumentId = documentId.Value,
                Content = content.Content,
                VersionNumber = content.VersionNumber,
                FileName = document.GetAttributeValue<string>("ace_name"),
                FolderId = document.GetAttributeValue<EntityReference>("ace_folderid")?.Id
            };

            // The MIME type is set only when the model reports a non-empty extension. Otherwise it
            // keeps its default.
            if (!String.IsNullOrEmpty(docModel.FileExtension))
            {
                docModel.MIMEType = MIMEType.GetMimeType(docModel.FileExtension);
            }

            return docModel;
        }

        /// <summary>
        /// Loads every listed document with its latest content, each one scanned, into a list.
        /// </summary>
        public List<DocumentModel> GetDocumentModels(List<Guid> documentIds)
        {
            List<DocumentModel> documentModels = null;

            // Null or empty input returns null, not an empty list.
            if (documentIds != null && documentIds.Count > 0)
            {
                documentModels = new List<DocumentModel>(documentIds.Count);
                documentModels.AddRange(IterateDocumentModels(documentIds));
            }

            // Ids with no record are missing from the list, so it can be shorter than the input.
            return documentModels;
        }

        /// <summary>
        /// Reports whether any active lock record exists for any of the ids. The caller's own locks
        /// count too.
        /// </summary>
        public bool HasDocumentLocks(params Guid[] documentIds)
        {
            bool locked = false;

            if (documentIds != null && documentIds.Length > 0)
            {
                // The In condition takes object values, so the Guids are boxed into an object
                // array first.
                object[] idObjects = new object[documentIds.Length];
                Array.Copy(documentIds, idObjects, documentIds.Length);

                // A single query covers all ids, and it stops at the first match.
                locked = LockInfo.GetActiveLockQuery().Where("ace_documentid", ConditionOperator.In, idObjects)
                    .Any(_crmService);
            }

            return locked;
        }

        /// <summary>
        /// Returns the version list the document's store reports for the record's external id. This
        /// call reads no content and scans nothing.
        /// </summary>
        public IEnumerable<DocumentVersion> IterateDocumentAllVersionsInformation(Guid? documentId)
        {
            if (!documentId.HasValue || Guid.Empty.Equals(documentId.Value))
            {
                throw new ArgumentNullException(nameof(documentId));
            }

            // A missing record throws FileNotFoundException before any store is contacted.
            Entity document = GetDocumentEntity(documentId.Value);

            OptionSetValue sourceStore = document.GetAttributeValue<OptionSetValue>("ace_storetype");
            var storeConfiguration = GetStore(sourceStore); // Hole die sourceStore-Konfiguration
            // A record without "ace_storetype" uses the default store.
            return storeConfiguration.GetStore().GetDocumentVersions(document.GetAttributeValue<string>("ace_externalid")); // Verwende die sourceStore-Konfiguration
        }

        /// <summary>
        /// Creates a new lock record for the current user without looking for existing locks.
        /// </summary>
        public Guid LockDocument(Guid documentId, int lockedForMinutes)
        {
            if (Guid.Empty.Equals(documentId))
            {
                throw new ArgumentNullException(nameof(documentId));
            }
            if (lockedForMinutes <= 0)
            {
                throw new ArgumentException();
            }

            // LockDocumentInternal creates the record under the per-document and static locks and
            // returns its id.
            return LockDocumentInternal(documentId, lockedForMinutes);
        }

        /// <summary>
        /// Like LockDocument, but it can reuse the caller's existing active lock instead of
        /// creating another one.
        /// </summary>
        public Guid LockDocumentEx(Guid documentId, int lockedForMinutes, bool canBeLockedByMyself)
        {
            if (Guid.Empty.Equals(documentId))
            {
                throw new ArgumentNullException(nameof(documentId));
            }
            if (lockedForMinutes <= 0)
            {
                throw new ArgumentException();
            }

            Guid lockedId = Guid.Empty;

            // Only the caller's own active lock is looked for. A lock held by another user is not
            // seen here.
            if (canBeLockedByMyself)
            {
                Entity activeLock = LockInfo.GetActiveLockQuery()
                    .Where("ace_documentid", ConditionOperator.Equal, documentId)
                    .Where("ace_lockedbyid", ConditionOperator.EqualUserId)
                    .Select("ace_lockinfoid")
                    .FirstOrDefault(_crmService);

                // A reused lock keeps its current end time; unlike EnsureDocumentLock, this path
                // does not extend it.
                if (activeLock != null)
                {
                    lockedId = activeLock.Id;
                }
            }

            // If no own lock was found, or reuse was not asked for, a new record is created.
            if (Guid.Empty.Equals(lockedId))
            {
                lockedId = LockDocumentInternal(documentId, lockedForMinutes);
            }

            return lockedId;
        }

        /// <summary>
        /// Moves documents into one existing folder. Their names stay unchanged.
        /// </summary>
        [Obsolete]
        public void Move(Guid[] documentIds, Guid? destinationFolderId)
        {
            // A target folder is required here. The list-based overload below also allows clearing
            // the folder.
            if (!destinationFolderId.HasValue || Guid.Empty.Equals(destinationFolderId.Value))
            {
                throw new ArgumentNullException(nameof(destinationFolderId));
            }

            // The lock and the lock check cover all ids, including empty ones. Empty ids are
            // dropped only when the requests are built.
            using (SmallDocumentLock.LockDocuments(documentIds))
            {
                if (HasDocumentLocks(documentIds))
                {
                    throw new DocumentLockedException();
                }

                // All moves go in one batch.
                _crmService.ExecuteMultiple(documentIds.Where(id => id != Guid.Empty)
                    .Select(id => CreateMoveRequest(id, destinationFolderId))).ThrowIfFaulted();
            }
        }

        /// <summary>
        /// Moves documents, optionally renaming them, or replaces existing documents by moving the
        /// source into the target's folder and deleting the target.
        /// </summary>
        public void Move(List<DocumentMoveModel> moveDocuments)
        {
            if (moveDocuments == null)
            {
                throw new ArgumentNullException(nameof(moveDocuments));
            }

            // Replace targets are kept as objects for the In condition that loads them.
            List<object> replaceDocIds = new List<Object>(moveDocuments.Count);
            // Both the moved documents and the replaced targets go into this list, so unlike Copy
            // both sides are locked and checked.
            List<Guid> documentIds = new List<Guid>(moveDocuments.Count * 2);
            List<DocumentMoveModel> simpleMoveRequests = new List<DocumentMoveModel>(moveDocuments.Count);
            List<DocumentMoveModel> replaceMoveRequests = new List<DocumentMoveModel>(moveDocuments.Count);

            // Empty MoveDocumentIds are ignored. A replace request that also names a folder throws
            // before any lock is taken.
            moveDocuments.ForEach((m) =>
            {
                if (m.MoveDocumentId != Guid.Empty)
                {
                    documentIds.Add(m.MoveDocumentId);
                    if (m.ReplaceDocumentId != Guid.Empty)
                    {
                        if (m.DestinationFolderId.HasValue)
                        {
                            throw new InvalidOperationException();
                        }

                        documentIds.Add(m.ReplaceDocumentId);
                        replaceDocIds.Add(m.ReplaceDocumentId);
                        replaceMoveRequests.Add(m);
                    }
                    else
                    {
                        simpleMoveRequests.Add(m);
                    }
                }
            });

            // The lock covers the simple moves, the replace loading and every replace.
            using (SmallDocumentLock.LockDocuments(documentIds))
            {
                // An empty list finds no lock records, so valid input with no ids runs through
                // without work.
                if (HasDocumentLocks(documentIds.ToArray()))
                {
                    throw new DocumentLockedException();
                }

                List<string> moveErrorMsgs = new List<string>(moveDocuments.Count);

                // All simple moves go in one batch. A failure adds a single message for the batch,
                // not one per document.
                if (simpleMoveRequests.Count > 0)
                {
                    try
                    {
                        // A null DestinationFolderId clears the folder, and an empty FileName
                        // keeps the current name; see CreateMoveRequest.
                        _crmService.ExecuteMultiple(simpleMoveRequests
                            .Select(m => CreateMoveRequest(m.MoveDocumentId, m.DestinationFolderId, m.FileName))).ThrowIfFaulted();
                    }
                    catch (Exception ex)
                    {
                        moveErrorMsgs.Add(ex.Message);
                    }
                }

                // Replace targets are loaded only when there is at least one, since an In
                // condition needs values.
                if (replaceDocIds.Count > 0)
                {
                    QueryExpression query = new QueryExpression("ace_document")
                        .Where("ace_documentid", ConditionOperator.In, replaceDocIds.ToArray()).Select(_defaultAttributes);

                    Dictionary<Guid, Entity> replaceDocsParameters = new Dictionary<Guid, Entity>();

                    // The loop fills the lookup used by the replace loop below.
                    foreach (var doc in query.Iterate(_crmService))
                    {
                        EntityReference destinationFolder = doc.GetAttributeValue<EntityReference>("ace_folderid");

                        // A target without a folder aborts the whole method with this exception.
                        // Simple moves sent above are not undone.
                        if (destinationFolder == null || destinationFolder.Id == Guid.Empty)
                        {
                            // Das Zielverzeichnis ist immer gefuellt da der Wert auf dem MoveRequest im Plugin
                            // ausgewertet wird.
                            throw new InvalidOperationException();
                        }

                        replaceDocsParameters.Add(doc.Id, doc);
                    }

                    // A request whose target was not loaded is skipped without any error message.
                    foreach (var replaceMoveRequest in replaceMoveRequests)
                    {
                        string docName = replaceMoveRequest.FileName;

                        try
                        {
                            Entity destDoc = null;

                            // Only targets found in the query are processed. The target's folder,
                            // external id and store type are read before its record is deleted.
                            if (replaceDocsParameters.TryGetValue(replaceMoveRequest.ReplaceDocumentId, out destDoc))
                            {
                                Guid destinationFolder = destDoc.GetAttributeValue<EntityReference>("ace_folderid").Id;
                                string fileId = destDoc.GetAttributeValue<string>("ace_externalid");
                                OptionSetValue storeTypeValue = destDoc.GetAttributeValue<OptionSetValue>("ace_storetype");

                                // The target record is deleted and the source is moved into the
                                // target's folder in one batch. The source keeps its own name,
                                // since no new name is passed.
                                _crmService.ExecuteMultiple(new OrganizationRequest[] {
                                    // Dokument löschen
                                    new DeleteRequest()
                                    {
                                        Target = new EntityReference("ace_document", replaceMoveRequest.ReplaceDocumentId)
                                    },
                                    // Dokument verschieben
                                    CreateMoveRequest(replaceMoveRequest.MoveDocumentId, destinationFolder)
                                }).ThrowIfFaulted();

                                // Originaldokument löschen
                                DeleteStoreDocument(storeTypeValue, fileId);
                            }
                        }
                        catch (Exception ex)
                        {
                            moveErrorMsgs.Add(String.Format(Strings.ErrorMoveFile, docName, ex.Message));
                        }
                    }
                }

                // Successful moves stay. The messages are joined with newlines into one exception.
                if (moveErrorMsgs.Count > 0)
                {
                    throw new ApplicationException(String.Join("\n", moveErrorMsgs));
                }
            }
        }

        /// <summary>
        /// Moves a document's content from its current store to another store and points the record
        /// at the new external id. It returns that new id.
        /// </summary>
        public string MoveStore(Guid documentId, int? storeType, AttributeCollection attributes = null, IDictionary<string, object> storeProperties = null)
        {
            string externalId = null;

            if (Guid.Empty.Equals(documentId))
            {
                throw new ArgumentNullException(nameof(documentId));
            }

            // Die Zielstore muss ermittelt werden.

            // 1. Abrufen der direkten Eigenschaften

            ColumnSet columns = new ColumnSet("ace_filesize", "ace_externalid", "ace_storetype");

            // Only size, external id and store type are read; name and folder are not needed here.
            QueryExpression query = new QueryExpression("ace_document");
            query.Where("ace_documentid", ConditionOperator.Equal, documentId);
            query.ColumnSet = columns;

            Entity document = query.FirstOrDefault(_crmService);

            // A missing record is reported as FileNotFoundException with a fixed message.
            if (document == null)
            {
                throw new FileNotFoundException("The document entity was not found.");
            }

            // A record without a store type is treated as being in the default store.
            OptionSetValue sourceStore = document.GetAttributeValue<OptionSetValue>("ace_storetype");

            StoreConfiguration sourceCfg = GetStore(sourceStore);
            // A null storeType selects the default store as the destination.
            // UpdateCrmDocumentStore later clears the record's "ace_storetype" for it.
            StoreConfiguration destCfg = storeType.HasValue ? GetStore(storeType.Value) : GetDefaultStore();

            // The two configurations are compared with ==. If they match, the move is rejected
            // before any content is read.
            if (sourceCfg == destCfg)
            {
                throw new InvalidOperationException("The source and the destination store are identical");
            }

            // Both store instances are created before the content is read.
            var sourceStoreInstance = sourceCfg.GetStore();
            var destinationStoreInstance = destCfg.GetStore();

            // The source's external id is used both to read the content and to delete it inside
            // the source transaction.
            string fileId = document.GetAttributeValue<string>("ace_externalid");

            // Abruf des Inhalts
            DocumentContent storeDocument = sourceStoreInstance.GetDocument(fileId);

            // Inhalt erstellen

            DocumentContent newVersion = new DocumentContent();
            // The whole content is held in memory between the read and the save.
            newVersion.Content = storeDocument.Content;
            newVersion.Name = storeDocument.Name;
            // The new content carries the CRM document id, so the destination store links it to
            // the same record.
            newVersion.DocumentId = documentId;

            // Alle Eigenschaften übernehmen
            newVersion.Properties.SetAll(storeDocument.Properties);
            // The source's stored properties are applied first, then the caller's storeProperties.
            newVersion.Properties.SetAll(storeProperties);

            // Transaktionsverarbeitung starten, damit die CRM- und Dokument-Metadaten auf einen
            // Zeitpunkt synchronisiert stehen.
            using (var srcTx = sourceStoreInstance.BeginTransaction())
            {
                // The destination transaction is nested inside the source one. The save, the
                // source delete and the CRM update all run before either commit.
                using (var dstTx = destinationStoreInstance.BeginTransaction())
                {
                    // DokumentContent zur VersionsKette hinzufügen.
                    DocumentVersion version = dstTx.SaveDocument(newVersion);
                    // The destination store's external id is both returned and written to the
                    // record.
                    externalId = version.ExternalDocumentId;

                    // Altes Dokumentobjekt löschen
                    srcTx.DeleteDocument(fileId);

                    // Datensatz im CRM aktualisieren
                    UpdateCrmDocumentStore(documentId, storeType, externalId, attributes);

                    // The destination commits before the source. A CRM update failure above leaves
                    // both transactions uncommitted.
                    dstTx.Commit();
                }

                // The source commit runs only after the destination commit has returned.
                srcTx.Commit();
            }

            // The result is null only if an exception has already left the method.
            return externalId;
        }

        /// <summary>
        /// Changes only the document's name, after both id and name have been checked.
        /// </summary>
        public void Rename(Guid? documentId, string fileName)
        {
            if (!documentId.HasValue || Guid.Empty.Equals(documentId.Value))
            {
                throw new ArgumentNullException(nameof(documentId));
            }
            if (fileName == null)
            {
                throw new ArgumentNullException(nameof(fileName));
            }

            // The trimmed name is stored, and a name of only spaces is rejected.
            fileName = fileName.Trim();

            if (fileName.Length == 0)
            {
                throw new ArgumentNullException(nameof(fileName));
            }

            // The lock-record check runs while SmallDocumentLock is held for this id.
            using (SmallDocumentLock.LockDocuments(documentId.Value))
            {
                if (HasDocumentLocks(documentId.Value))
                {
                    throw new DocumentLockedException();
                }

                // A bare entity with only id and name updates just these columns.
                Entity e = new Entity();
                e.LogicalName = "ace_document";
                e["ace_documentid"] = documentId;
                e["ace_name"] = fileName;

                // The store content and its name are not touched; only the CRM record changes.
                _crmService.Update(e);
            }
        }

        /// <summary>
        /// Tries to take a new lock. It returns true with the created lock, or false with the lock
        /// that is already active.
        /// </summary>
        public bool TryLockDocument(Guid documentId, int lockedForMinutes, out Entity lockInfo)
        {
            if (Guid.Empty.Equals(documentId))
            {
                throw new ArgumentNullException(nameof(documentId));
            }
            if (lockedForMinutes <= 0)
            {
                throw new ArgumentException();
            }

            // The out value is set on both paths, so callers can read the holder when false is
            // returned.
            bool locked = false;
            lockInfo = null;

            // The per-document lock and the static lock together keep the lookup and the create in
            // one step within this process.
            using (SmallDocumentLock.TryLockDocuments(documentId))
            {
                // The query is built outside the static lock to keep the locked section short.
                QueryExpression lockInfoQuery = LockInfo.GetActiveLockQuery()
                    .Where("ace_documentid", ConditionOperator.Equal, documentId)
                    .Select("ace_lockinfoid", "ace_documentid", "ace_lockedbyid", "ace_lockedsince", "ace_lockeduntil", "ace_name");

                lock (_syncObject)
                {
                    // Any user's active lock counts, including the caller's own, and leads to
                    // false.
                    lockInfo = lockInfoQuery.FirstOrDefault(_crmService);

                    if (lockInfo == null)
                    {
                        CreateRequest request = CreateLockDocumentRequest(documentId, lockedForMinutes);

                        CreateResponse response = (CreateResponse)_crmService.Execute(request);

                        // The returned entity is the request's target with the new id, not a fresh
                        // read of the record.
                        lockInfo = request.Target;
                        lockInfo.Id = response.id;

                        // True only when this call created the record.
                        locked = true;
                    }
                }
            }

            return locked;
        }

        /// <summary>
        /// Deletes a lock record only when it belongs to the calling user. Otherwise it does
        /// nothing and raises no error.
        /// </summary>
        public void UnlockDocument(Guid lockInfoId)
        {
            // This query uses plain "ace_lockinfo" rather than the active-lock query, so an
            // expired own lock is still found and deleted.
            QueryExpression lockedByUserQuery = new QueryExpression("ace_lockinfo")
                .Where("ace_lockinfoid", ConditionOperator.Equal, lockInfoId)
                .Where("ace_lockedbyid", ConditionOperator.EqualUserId)
                .Select("ace_lockinfoid");


            lock (_syncObject)
            {
                // An unknown id, Guid.Empty or another user's lock returns null, and nothing is
                // deleted.
                Entity activeLock = lockedByUserQuery.FirstOrDefault(_crmService);

                if (activeLock != null)
                {
                    // The delete uses the lock id that was passed in, which the query has just
                    // matched.
                    _crmService.Delete("ace_lockinfo", lockInfoId);
                }
            }
        }

        /// <summary>
        /// Removes locks on a document whatever their owner, by one of two paths depending on the
        /// platform version.
        /// </summary>
        public void UnlockDocumentAdmin(Guid documentId)
        {
            // A new MetadataCache is built on each call.
            MetadataCache metadataCache = new MetadataCache(_crmService);

            // Fallback der Unlocking-Message für die Version 2011.
            if (metadataCache.IsCrm2011)
            {
                // This path deletes every lock record for the document, expired or not and for any
                // owner, through direct deletes.
                UnlockDocumentAdmin2011(documentId);
            }
            else
            {
                // Other versions use the "ace_unlockdocument" message instead.
                UnlockDocumentAdminInternal(documentId);
            }
        }

        /// <summary>
        /// Sets a lock's end time to now plus lockedForMinutes in UTC. For example, 30 gives 30
        /// minutes from the call.
        /// </summary>
        public void UpdateLock(Guid lockInfoId, int lockedForMinutes)
        {
            if (lockInfoId == Guid.Empty)
            {
                throw new ArgumentNullException(nameof(lockInfoId));
            }
            if (lockedForMinutes <= 0)
            {
                throw new ArgumentException();
            }

            Entity entity = new Entity("ace_lockinfo");
            entity.Id = lockInfoId;
            // Only the end time is sent. The owner is not checked here, and a missing id fails in
            // the service.
            entity.Attributes["ace_lockeduntil"] = DateTime.UtcNow.AddMinutes(lockedForMinutes);

            UpdateRequest request = new UpdateRequest() { Target = entity };

            _crmService.Execute(request);
        }

        /// <summary>
        /// Uploads new content without a version number. Store errors are passed on unchanged.
        /// </summary>
        public void UploadDocument(Guid documentId, string fileName, byte[] data, AttributeCollection attributes = null, IDictionary<string, object> storeProperties = null)
        {
            // Null is given as the version, so the store's handling of a missing version applies.
            UploadDocumentInternal(documentId, fileName, data, null, attributes, storeProperties);
        }

        /// <summary>
        /// Uploads content for a given version and rewrites one kind of SQL failure as a readable
        /// message.
        /// </summary>
        public void UploadDocument(Guid documentId, string fileName, byte[] data, int? version, AttributeCollection attributes = null, IDictionary<string, object> storeProperties = null)
        {
            try
            {
                UploadDocumentInternal(documentId, fileName, data, version, attributes, storeProperties);
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                // Only SqlException state 1 becomes ErrorOnlyLastVersionCanBeUpdated, with the
                // original kept as inner exception. Other states are rethrown unchanged.
                if (ex.State == 1)
                {
                    throw new ApplicationException(Strings.ErrorOnlyLastVersionCanBeUpdated, ex);
                }
                else
                {
                    throw;
                }
            }
        }

        // Helpers

        private Entity CopyDocumentInternal(Entity sourceDoc, string docName, Guid? folderId)
        {
            // Creates a new record and new stored content from an existing document. It returns
            // the created CRM entity.
            Entity newDocument = null;

            // Alle Dokument-Werte kopieren
            PropertyCollection allDocumentProperties = GetDefaultProperties();

            // The source's size is copied as is and may be null.
            int? fileSize = sourceDoc.GetAttributeValue<int?>("ace_filesize");

            // A source without a store type is read from the default store.
            OptionSetValue sourceStoreType = sourceDoc.GetAttributeValue<OptionSetValue>("ace_storetype");
            StoreConfiguration sourceStore = GetStore(sourceStoreType);
            // The destination store follows the target folder, so a copy can change stores.
            StoreConfiguration destStore = GetStoreByFolderId(folderId);

            // Store types are compared as numbers. When they match, the store copies the content
            // itself without loading the bytes here.
            if (sourceStore.StoreType == destStore.StoreType)
            {
                var sourceStoreInstance = sourceStore.GetStore();
                // The CRM record is created inside the transaction, so the store commit runs only
                // after the record exists.
                using (var t = sourceStoreInstance.BeginTransaction())
                {
                    string externalId = sourceDoc.GetAttributeValue<string>("ace_externalid");
                    // The copying user and current time are passed as properties for the new
                    // stored document.
                    DocumentVersion storeDocument = t.CopyDocument(externalId, allDocumentProperties);

                    // CRM-Dokument erstellen
                    newDocument = CreateCrmDocument(storeDocument.DocumentId, docName, folderId, fileSize, sourceStore.StoreType, storeDocument.ExternalDocumentId, sourceDoc.Attributes);
                    // If CreateCrmDocument throws, this commit is never reached.
                    t.Commit();
                }
            }
            else
            {
                // Across stores, the content is read from the source and saved into the
                // destination.
                var sourceStoreInstance = sourceStore.GetStore();
                var destinationStoreInstance = destStore.GetStore();

                // Dokument aus Quellstore holen
                string externalId = sourceDoc.GetAttributeValue<string>("ace_externalid");
                // The whole content is read into memory.
                DocumentContent storeDocument = sourceStoreInstance.GetDocument(externalId);

                // Dokument aufbereiten

                DocumentContent copyDoc = new DocumentContent();
                // copyDoc gets no DocumentId, so the ids come from the saved version.
                copyDoc.Content = storeDocument.Content;
                copyDoc.Name = storeDocument.Name;

                // Alle Eigenschaften übernehmen
                copyDoc.Properties.SetAll(storeDocument.Properties);
                // The copying user and current time are applied after the source's properties.
                copyDoc.Properties.SetAll(allDocumentProperties);

                using (var tx = destinationStoreInstance.BeginTransaction())
                {
                    // The new record takes both its id and its external id from the destination
                    // store's version.
                    DocumentVersion version = tx.SaveDocument(copyDoc);
                    newDocument = CreateCrmDocument(version.DocumentId, docName, folderId, fileSize, destStore.StoreType, version.ExternalDocumentId, sourceDoc.Attributes);
                    // As in the same-store branch, the commit follows the CRM create.
                    tx.Commit();
                }
            }

            return newDocument;
        }

        /// <summary>
        /// Builds and creates a document record. It returns the entity with the id the service
        /// assigned.
        /// </summary>
        private Entity CreateCrmDocument(Guid documentId, string fileName, Guid? folderId, int? fileSize, int storeType, string externalStoreId, AttributeCollection attributes = null)
        {
            Entity document = new Entity();
            document.LogicalName = "ace_document";
            document.Id = documentId;
            // The id is set as both the entity id and the primary-key column, so the record is
            // created with the id the store already uses.
            document["ace_documentid"] = documentId;
            document["ace_name"] = fileName;
            document["ace_filesize"] = fileSize;

            // Store type 0 leaves the column out of the request.
            if (storeType != 0)
            {
                // Nimmt das Feld bewusst nicht als NULL, wenn 0 übergeben wird.
                document["ace_storetype"] = new OptionSetValue(storeType);
            }

            // The external id is written even when it is null.
            document["ace_externalid"] = externalStoreId;

            // Without a folder, or with Guid.Empty, the folder column is left out of the request.
            if (folderId.HasValue && folderId.Value != Guid.Empty)
            {
                document["ace_folderid"] = new EntityReference("ace_folder", folderId.Value);
            }

            // The content-modified time is set in UTC at creation.
            document["ace_contentmodifiedon"] = DateTime.UtcNow;

            // Prozessfelder
            if (attributes != null && attributes.Count > 0)
            {
                // Caller attributes are copied except the six key columns listed. So the explicit
                // id, name, folder, size, store type and external id always win over attributes.
                foreach (var kv in attributes.IterateSave("ace_documentid", "ace_name", "ace_folderid", "ace_filesize", "ace_storetype", "ace_externalid"))
                {
                    document.Attributes[kv.Key] = kv.Value;
                }
            }

            // The id returned by Create is written back into the entity that is returned.
            documentId = _crmService.Create(document);
            document.Id = documentId;
            document["ace_documentid"] = documentId;

            return document;
        }

        /// <summary>
        /// Stores new content first and then creates the CRM record inside the same store
        /// transaction. It returns the document id.
        /// </summary>
        private Guid CreateDocumentInternal(string fileName, Guid? folderId, byte[] data, StoreConfiguration storeCfg, AttributeCollection attributes = null, IDictionary<string, object> storeProperties = null)
        {
            // This is replaced either by an id from attributes or by a new combined Guid.
            Guid documentId = Guid.Empty;

            // Zunächst das Dokument im Ablagebereich erstellen
            using (var tx = storeCfg.GetStore().BeginTransaction())
            {
                // A Guid under "ace_documentid" in attributes becomes the document id for both
                // store and record.
                if (!TryGetDocumentId(attributes, out documentId))
                {
                    documentId = CombinedGuid.NewGuid();
                }

                PropertyCollection properties = null;

                // The property collection is built only when attributes is non-null, so
                // storeProperties reach the store only in that case.
                if (attributes != null)
                {
                    // The collection starts from the transaction's named properties. Attributes
                    // are applied first, then storeProperties.
                    properties = new PropertyCollection(tx.NamedProperties);
                    // Alle möglichen Eigenschaften nach Tipp des CRM-Teams übernehmen
                    properties.SetAll(attributes);
                    // UploadStoreDocument adds CreatedBy, LastModifiedAt and FileSize after these
                    // values.
                    properties.SetAll(storeProperties);
                }

                // The content is scanned inside this call. A scan failure throws before the CRM
                // record is created, and the transaction is never committed.
                DocumentVersion version = UploadStoreDocument(tx, documentId, null, fileName, data, null, properties);

                // CRM-Dokument erstellen
                CreateCrmDocument(documentId, fileName, folderId, data?.Length, storeCfg.StoreType, version.ExternalDocumentId, attributes);

                // The store commit follows the CRM create, so a CRM failure leaves the store
                // transaction uncommitted.
                tx.Commit();
            }

            return documentId;
        }

        /// <summary>
        /// Builds, without sending, a create request for a lock record owned by the current user,
        /// from now for lockedForMinutes.
        /// </summary>
        private CreateRequest CreateLockDocumentRequest(Guid documentId, int lockedForMinutes)
        {
            Entity lockEntity = new Entity("ace_lockinfo");
            lockEntity.Attributes["ace_documentid"] = new EntityReference("ace_document", documentId);
            lockEntity.Attributes["ace_lockedbyid"] = CurrentUserId;
            lockEntity.Attributes["ace_lockedsince"] = DateTime.UtcNow;
            lockEntity.Attributes["ace_lockeduntil"] = DateTime.UtcNow.AddMinutes(lockedForMinutes);
            // The name is "Lock " followed by the document id.
            lockEntity.Attributes["ace_name"] = String.Format("Lock {0}", documentId);

            // With SuppressDuplicateDetection set to false, the platform's duplicate detection
            // rules apply to the new lock record.
            return new CreateRequest() { Target = lockEntity, ["SuppressDuplicateDetection"] = false };
        }

        /// <summary>
        /// Builds an update that sets or clears the folder and renames the document only when a
        /// name is given.
        /// </summary>
        private OrganizationRequest CreateMoveRequest(Guid documentId, Guid? destinationFolderId, string newName = null)
        {
            Entity e = new Entity();
            e.LogicalName = "ace_document";
            e["ace_documentid"] = documentId;

            // A Guid.Empty folder still becomes a reference here; only a null folder clears the
            // column.
            if (destinationFolderId.HasValue)
            {
                e["ace_folderid"] = new EntityReference("ace_folder", destinationFolderId.Value);
            }
            else
            {
                // Assigning null clears the folder on the record.
                e["ace_folderid"] = null;
            }

            // A null or empty name leaves "ace_name" out, so the current name stays.
            if (!String.IsNullOrEmpty(newName))
            {
                e["ace_name"] = newName;
            }

            return new UpdateRequest() { Target = e };
        }

        /// <summary>
        /// Deletes only the CRM record; the stored content is left alone.
        /// </summary>
        private void DeleteCrmDocument(Guid documentId)
        {
            _crmService.Delete("ace_document", documentId);
        }

        /// <summary>
        /// Deletes content from the store named by the option-set value, or from the default store
        /// when it is null.
        /// </summary>
        private void DeleteStoreDocument(OptionSetValue storeType, string externalId)
        {
            // An unknown store type throws here before any delete.
            var storeCfg = GetStore(storeType);
            var storeInstance = storeCfg.GetStore();
            storeInstance.DeleteDocument(externalId);
        }

        /// <summary>
        /// Turns the caller's extra attribute names into a column set without the key columns.
        /// </summary>
        private static ColumnSet GetCopyColumnSet(string[] attributesToCopy)
        {
            ColumnSet columns = new ColumnSet();

            // Null or empty input gives an empty column set. Copy then adds its own key columns.
            if (attributesToCopy != null && attributesToCopy.Length > 0)
            {
                // Case-insensitive, so "ACE_NAME" is skipped just like "ace_name".
                HashSet<string> ignoreAttributes = new HashSet<string>(_defaultAttributes, StringComparer.OrdinalIgnoreCase);

                // Names are trimmed. Nulls, blanks and key columns are dropped, so {" ace_name ",
                // "ace_x", null, ""} leaves only "ace_x".
                var filtered = attributesToCopy.Where(a => a != null).Select(a => a.Trim()).Where(a => a.Length > 0 && !ignoreAttributes.Contains(a));

                foreach (string attr in filtered)
                {
                    columns.AddColumn(attr);
                }
            }

            return columns;
        }

        /// <summary>
        /// Builds the CreatedBy and LastModifiedAt properties for the current user.
        /// </summary>
        private PropertyCollection GetDefaultProperties()
        {
            // A new collection is built on each call, with the time taken when it is built.
            return new PropertyCollection()
            {
                ["CreatedBy"] = new Dictionary<string, object>() {
                    { "Id", CurrentUser.Id },
                    { "LogicalName", "systemuser" },
                    { "Name", CurrentUser.GetAttributeValue<string>("fullname") }
                },
                ["LastModifiedAt"] = DateTime.Now.ToUniversalTime()
            };
        }

        /// <summary>
        /// Returns the organisation's default store configuration or throws.
        /// </summary>
        private StoreConfiguration GetDefaultStore()
        {
            // Der Standardstore für die Ablage wird aus der Systemversorgung ermittelt.
            StoreConfiguration destStore = _storeCache.GetDefaultStoreConfiguration();

            // If no default is configured, every operation that needs it fails with
            // ErrorDefaultStoreConfigNotFound.
            if (destStore == null)
            {
                throw new ApplicationException(Strings.ErrorDefaultStoreConfigNotFound);
            }

            return destStore;
        }

        /// <summary>
        /// Reads one version, or the latest, of a record's content from its store and rejects
        /// content that does not pass the virus scan.
        /// </summary>
        internal DocumentContent GetDocumentContentInternal(Entity document, int version)
        {
            DocumentContent data = null;

            // The record must carry "ace_storetype" and "ace_externalid" columns. The
            // default-attribute queries load both.
            OptionSetValue sourceStore = document.GetAttributeValue<OptionSetValue>("ace_storetype");

            var cfg = GetStore(sourceStore);
            var instance = cfg.GetStore();

            // Only positive numbers select a stored version. 0 and -1 both read the latest
            // content.
            if (version > 0)
            {
                data = instance.GetDocumentVersion(document.GetAttributeValue<string>("ace_externalid"), version);
            }
            else
            {
                data = instance.GetDocument(document.GetAttributeValue<string>("ace_externalid"));
            }

            // Null content is returned unscanned, and each caller decides what to do with it.
            if (data != null)
            {
                // Any result other than 300 throws. So an unreachable scanner, which ScanFile
                // reports as 109, blocks reading just like a detected virus.
                if (ScanFile(data.Name, data.Content) != 300)
                {
                    throw new ApplicationException("Diese Datei enthält einen Virus oder konnte nicht gescannt werden.");
                }
            }

            return data;
        }

        /// <summary>
        /// Loads the key columns of all listed documents with one Execute call rather than the
        /// paging Iterate.
        /// </summary>
        private IEnumerable<Entity> GetDocumentEntities(IEnumerable<Guid> documentIds)
        {
            // Each Guid is boxed for the In condition. Ids with no record are simply missing from
            // the result.
            return new QueryExpression("ace_document")
                .Where("ace_documentid", ConditionOperator.In, documentIds.Select(id => (Object)id).ToArray())
                .Select(_defaultAttributes)
                .Execute(_crmService)
                .Entities;
        }

        /// <summary>
        /// Loads one document's key columns or throws.
        /// </summary>
        private Entity GetDocumentEntity(Guid documentId)
        {
            Entity document = new QueryExpression("ace_document")
                          .Where("ace_documentid", ConditionOperator.Equal, documentId)
                          .Select(_defaultAttributes)
                          .FirstOrDefault(_crmService);

            // The FileNotFoundException here has no message, unlike the ErrorFileNotFound used for
            // missing content.
            if (document == null)
            {
                throw new FileNotFoundException();
            }

            return document;
        }

        /// <summary>
        /// Resolves a record's store from its option-set value. A null value falls back to the
        /// default store.
        /// </summary>
        private StoreConfiguration GetStore(OptionSetValue storeTypeValue)
        {
            StoreConfiguration sourceCfg = null;

            // A non-null value must match a configured store, or the int overload throws.
            if (storeTypeValue != null)
            {
                // Dokument liegt bei einem explizit hinterlegten Store.
                sourceCfg = GetStore(storeTypeValue.Value);
            }
            else
            {
                // Der Standardstore für die Ablage wird aus der Systemversorgung ermittelt.
                sourceCfg = GetDefaultStore();
            }

            return sourceCfg;
        }

        /// <summary>
        /// Looks up a store configuration by number and never returns null.
        /// </summary>
        private StoreConfiguration GetStore(int storeType)
        {
            StoreConfiguration cfg = _storeCache.GetStoreConfiguration(storeType);

            // An unknown store type becomes ApplicationException with ErrorStoreConfigNotFound.
            if (cfg == null)
            {
                throw new ApplicationException(Strings.ErrorStoreConfigNotFound);
            }

            return cfg;
        }

        /// <summary>
        /// Looks up a store configuration by document id through the cache and never returns null.
        /// </summary>
        private StoreConfiguration GetStoreByDocumentId(Guid documentId)
        {
            // Only CreateVersion uses this lookup. Other paths use the record's "ace_storetype".
            StoreConfiguration cfg = _storeCache.GetStoreConfigurationByDocumentId(documentId);

            if (cfg == null)
            {
                throw new ApplicationException(Strings.ErrorStoreConfigNotFound);
            }

            return cfg;
        }

        /// <summary>
        /// Picks the store for a folder. A null folderId is passed to the cache as is.
        /// </summary>
        private StoreConfiguration GetStoreByFolderId(Guid? folderId)
        {
            // A null result is reported with the default-store message, not with
            // ErrorStoreConfigNotFound.
            StoreConfiguration destCfg = _storeCache.GetStoreConfigurationByFolderId(folderId);

            if (destCfg == null)
            {
                throw new ApplicationException(Strings.ErrorDefaultStoreConfigNotFound);
            }

            return destCfg;
        }

        /// <summary>
        /// Lazily yields one model per found document with name, MIME type and latest content.
        /// Nothing is read until the caller enumerates.
        /// </summary>
        private IEnumerable<DocumentModel> IterateDocumentModels(List<Guid> documentIds)
        {
            // All records are queried at once when enumeration starts, and content is fetched one
            // document at a time as each model is pulled.
            foreach (var doc in GetDocumentEntities(documentIds))
            {
                // Only id, name, MIME type and content are filled; version number and folder stay
                // unset.
                DocumentModel docModel = new DocumentModel()
                {
                    DocumentId = doc.Id,
                    FileName = doc.GetAttributeValue<string>("ace_name")
                };

                // The MIME type is set only when the name gives a non-empty extension.
                if (!String.IsNullOrEmpty(docModel.FileExtension))
                {
                    docModel.MIMEType = MIMEType.GetMimeType(docModel.FileExtension);
                }

                // Each item is virus-scanned. A failed scan throws in the middle of the
                // enumeration, after earlier items have already been yielded.
                var content = GetDocumentContentInternal(doc, -1);

                if (content != null)
                {
                    docModel.Content = content.Content;
                }

                // Content stays null when the store returned nothing, and callers such as
                // AddAsAttachments filter on that.
                yield return docModel;
            }
        }

        /// <summary>
        /// Creates a lock record unconditionally and returns its id.
        /// </summary>
        private Guid LockDocumentInternal(Guid documentId, int lockedForMinutes)
        {
            // The request, and with it the lock's start and end times, is built before the locks
            // are taken.
            CreateRequest request = CreateLockDocumentRequest(documentId, lockedForMinutes);

            CreateResponse response = null;

            // The create runs under the per-document lock and the static lock, the same pair
            // EnsureDocumentLock and TryLockDocument use for their check-then-create.
            using (SmallDocumentLock.TryLockDocuments(new Guid[] { documentId }))
            {
                lock (_syncObject)
                {
                    response = (CreateResponse)_crmService.Execute(request);
                }
            }

            // The id comes from the CreateResponse of this call.
            return response.id;
        }

        /// <summary>
        /// Overwrites the target document's content with the source's and copies source attributes
        /// onto the target record. It returns the target record as read back after the update.
        /// </summary>
        private Entity ReplaceDocumentInternal(Entity sourceDoc, Entity destinationDoc, IEnumerable<string> attributesToCopy)
        {
            Entity newDocument = null;

            // Alle Dokument-Werte kopieren
            PropertyCollection allDocumentProperties = GetDefaultProperties();

            // Every loaded source attribute except id, folder, store type and external id is
            // copied, so the target takes the source's name, size and extra columns.
            AttributeCollection copyDocumentAttributes = new AttributeCollection();
            copyDocumentAttributes.AddRange(sourceDoc.Attributes.IterateSave("ace_documentid", "ace_folderid", "ace_storetype", "ace_externalid"));

            // With no requested names, only the loaded source attributes are copied.
            if (attributesToCopy != null)
            {
                // These are the same key columns that GetCopyColumnSet skipped when loading the
                // source.
                HashSet<string> keyAttributes = new HashSet<string>(_defaultAttributes, StringComparer.OrdinalIgnoreCase);

                foreach (string attr in attributesToCopy)
                {
                    // Requested attributes missing from the source record are added as null, so
                    // the destination value is cleared rather than kept; null names and the key
                    // fields are skipped, as for the loaded columns.
                    if (attr != null && !keyAttributes.Contains(attr) && !copyDocumentAttributes.ContainsKey(attr))
                    {
                        copyDocumentAttributes[attr] = null;
                    }
                }
            }

            // A missing size becomes 0 when it is passed to UpdateCrmDocument below.
            int? fileSize = sourceDoc.GetAttributeValue<int?>("ace_filesize");

            OptionSetValue sourceStoreType = sourceDoc.GetAttributeValue<OptionSetValue>("ace_storetype");
            OptionSetValue destStoreType = destinationDoc.GetAttributeValue<OptionSetValue>("ace_storetype");

            // Source and target can live in different stores; each one resolves from its own
            // record.
            StoreConfiguration sourceStore = GetStore(sourceStoreType);
            StoreConfiguration destStore = GetStore(destStoreType);

            // When the store types match, the store replaces the target's content in place from
            // the source.
            if (sourceStore.StoreType == destStore.StoreType)
            {
                var sourceStoreInstance = sourceStore.GetStore();
                using (var t = sourceStoreInstance.BeginTransaction())
                {
                    string sourceFileId = sourceDoc.GetAttributeValue<string>("ace_externalid");
                    string destinationFileId = destinationDoc.GetAttributeValue<string>("ace_externalid");
                    // Both external ids go to the store, and the returned version's DocumentId
                    // chooses which record is updated.
                    DocumentVersion storeDocument = t.ReplaceDocument(sourceFileId, destinationFileId, allDocumentProperties);

                    // CRM-Dokument aktualisieren
                    newDocument = UpdateCrmDocument(storeDocument.DocumentId, fileSize.HasValue ? fileSize.Value : 0, copyDocumentAttributes);
                    // The commit follows the CRM update, which also reads the record back.
                    t.Commit();
                }
            }
            else
            {
                // Across stores, the source content is read and saved over the target's entry in
                // the target store.
                var sourceStoreInstance = sourceStore.GetStore();
                var destinationStoreInstance = destStore.GetStore();

                // Dokument aus Quellstore holen
                string externalId = sourceDoc.GetAttributeValue<string>("ace_externalid");
                // The whole source content is loaded into memory.
                DocumentContent storeDocument = sourceStoreInstance.GetDocument(externalId);

                // Dokument aufbereiten

                DocumentContent copyDoc = new DocumentContent();
                copyDoc.Content = storeDocument.Content;
                copyDoc.Name = storeDocument.Name;

                // Setting the target's external id and CRM id makes the save write to the target's
                // entry rather than create a new one.
                copyDoc.ExternalId = destinationDoc.GetAttributeValue<string>("ace_externalid");
                // CrmId links the saved content to the target record.
                copyDoc.CrmId = destinationDoc.Id;

                // Alle Eigenschaften übernehmen
                copyDoc.Properties.SetAll(storeDocument.Properties);
                // The replacing user and current time are applied after the source's properties.
                copyDoc.Properties.SetAll(allDocumentProperties);

                using (var tx = destinationStoreInstance.BeginTransaction())
                {
                    // The returned version's DocumentId chooses the record that is updated next.
                    DocumentVersion version = tx.SaveDocument(copyDoc);
                    // The update keeps the target's store type and external id, because the copied
                    // attribute set leaves both out.
                    newDocument = UpdateCrmDocument(version.DocumentId, fileSize.HasValue ? fileSize.Value : 0, copyDocumentAttributes);
                    tx.Commit();
                }
            }

            return newDocument;
        }

        /// <summary>
        /// Durch Aufruf des Virenscanners wird eine Datei auf Viren untersucht.
        /// </summary>
        /// <param name="name">Der Name der zu überprüfenden Datei.</param>
        /// <param name="content">Der Inhalt der zu überprüfenden Datei.</param>
        /// <returns>Der Zahlenwert mit dem Antwortstatus. 300 entspricht ein fehlerfreier Scan.</returns>
        private int ScanFile(string name, byte[] content)
        {
            // Every branch below overwrites this starting value.
            int result = 0;

            // Reading the property may load the configuration once, under the static lock.
            ICAPConfiguration config = ScannerCfg;

            // A scan happens only when a configuration exists, is enabled and has a server URL. In
            // every other case the result is 300 with no scan.
            if (config != null && config.Enabled && config.ServerUrl != null)
            {
                try
                {
                    // Scanvorgang beginnen
                    using (var scanner = ScannerFactory.GetScanner(config))
                    {
                        // A new scanner is created and disposed for each file.
                        result = scanner.ScanFile(name, content);
                    }
                }
                catch
                {
                    // Any exception from creating the scanner or from scanning gives this value.
                    // Callers treat it as a failed scan.
                    result = 109; // Kein Virenscanner
                }
            }
            else
            {
                // Scanner ist deaktiviert
                result = 300;
            }

            return result;
        }

        /// <summary>
        /// Reads a caller-supplied document id from attributes when it is stored as a Guid.
        /// </summary>
        private bool TryGetDocumentId(AttributeCollection attributes, out Guid documentId)
        {
            bool result = false;
            documentId = Guid.Empty;
            Object value = null;

            // Null attributes give false, with documentId left as Guid.Empty.
            if (attributes != null)
            {
                if (attributes.TryGetValue("ace_documentid", out value))
                {
                    // Only a boxed Guid counts. A string or an EntityReference under
                    // "ace_documentid" gives false, and a new id is generated instead.
                    if (value is Guid)
                    {
                        documentId = (Guid)value;
                        result = true;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Deletes every lock record on the document, whatever its owner or end time.
        /// </summary>
        private void UnlockDocumentAdmin2011(Guid documentId)
        {
            // No active-lock filter is applied, so expired records are removed too.
            QueryExpression documentLocksQuery = new QueryExpression("ace_lockinfo")
                .Where("ace_documentid", ConditionOperator.Equal, documentId)
                .Select("ace_lockinfoid");

            lock (_syncObject)
            {
                // IterateAll reads all matches, and each one becomes its own delete in a single
                // batch run under the static lock.
                _crmService.ExecuteMultiple(documentLocksQuery.IterateAll(_crmService)
                    .Select(e => new DeleteRequest() { Target = e.ToEntityReference() })).ThrowIfFaulted();
            }
        }

        /// <summary>
        /// Removes locks through the "ace_unlockdocument" message. What exactly it removes is
        /// decided by the server side.
        /// </summary>
        private void UnlockDocumentAdminInternal(Guid documentId)
        {
            lock (_syncObject)
            {
                // The target document is passed as an entity reference in the message's "document"
                // parameter.
                ace_unlockdocumentRequest unlockRequest = new ace_unlockdocumentRequest();
                unlockRequest.document = new EntityReference("ace_document", documentId);

                // The response is cast but not read any further.
                ace_unlockdocumentResponse unlockResponse = (ace_unlockdocumentResponse)_crmService.Execute(unlockRequest);
            }
        }

        /// <summary>
        /// Updates a document's content metadata, sets it Active and reads it back, all in one
        /// transaction. It returns the read-back entity.
        /// </summary>
        private Entity UpdateCrmDocument(Guid documentId, int? fileSize, AttributeCollection attributes = null, params string[] retrieveUpdatedAttributes)
        {
            Entity e = new Entity();
            e.LogicalName = "ace_document";
            e["ace_documentid"] = documentId;
            // The content-modified time and user are set first. Attributes of the same name below
            // replace them.
            e["ace_contentmodifiedon"] = DateTime.UtcNow;

            // A null size leaves the stored size unchanged.
            if (fileSize.HasValue)
            {
                e["ace_filesize"] = fileSize.Value;
            }

            // The current user is recorded as the last content modifier.
            e["ace_contentmodifiedby"] = CurrentUserId;

            // Prozessfelder
            if (attributes != null && attributes.Count > 0)
            {
                // The id, folder and size are never taken from attributes. So a caller cannot move
                // the record or override the size through attributes.
                foreach (var kv in attributes.IterateSave("ace_documentid", "ace_folderid", "ace_filesize"))
                {
                    e.Attributes[kv.Key] = kv.Value;
                }
            }

            // The update sends only the columns set above.
            UpdateRequest update = new UpdateRequest() { Target = e };

            // The state change runs before the update, so the document is Active when the update
            // applies.
            SetStateRequest disableRequest = new SetStateRequest()
            {
                EntityMoniker = new EntityReference("ace_document", documentId),
                State = new OptionSetValue((int)DocumentHelper.ace_documentEnums.ace_document_statecode.Active),
                Status = new OptionSetValue((int)DocumentHelper.ace_documentEnums.ace_document_statuscode.Active),
            };

            RetrieveRequest retrieveRequest = new RetrieveRequest()
            {
                Target = new EntityReference("ace_document", documentId)
            };

            // With no column names given, all columns are read back.
            if (retrieveUpdatedAttributes == null || retrieveUpdatedAttributes.Length == 0)
            {
                retrieveRequest.ColumnSet = new ColumnSet(true);
            }
            else
            {
                retrieveRequest.ColumnSet = new ColumnSet(retrieveUpdatedAttributes);
            }

            // ExecuteTransaction returns responses in request order. So index 2 is the
            // RetrieveRequest's response, and all three requests succeed or fail together.
            return ((RetrieveResponse)_crmService.ExecuteTransaction(disableRequest, update, retrieveRequest)[2])
                .Entity;
        }

        /// <summary>
        /// Points a record at new store content by writing its external id and store type.
        /// </summary>
        private void UpdateCrmDocumentStore(Guid documentId, int? storeType, string externalId, AttributeCollection attributes = null)
        {
            Entity e = new Entity("ace_document");
            // Prozessfelder
            if (attributes != null && attributes.Count > 0)
            {
                // Attributes are copied first, except the id.
                foreach (var kv in attributes.IterateSave("ace_documentid"))
                {
                    e.Attributes[kv.Key] = kv.Value;
                }
            }
            // These three assignments follow the attribute loop, so id, external id and store type
            // always take the given values.
            e["ace_documentid"] = documentId;
            e["ace_externalid"] = externalId;
            // Aufrufverhalten: Store ist NULL --> Default-Store der Organisation
            if (storeType.HasValue)
            {
                // An explicit store type is written as an option-set value.
                e["ace_storetype"] = new OptionSetValue(storeType.Value);
            }
            else
            {
                // A null store type clears the column.
                e["ace_storetype"] = null;
            }

            // This is a plain update, outside the store transaction, that MoveStore calls before
            // its commits.
            _crmService.Update(e);
        }

        /// <summary>
        /// Uploads new content for an existing document into its current store and updates the CRM
        /// record before the store commit.
        /// </summary>
        private void UploadDocumentInternal(Guid documentId, string fileName, byte[] data, int? version, AttributeCollection attributes = null, IDictionary<string, object> storeProperties = null)
        {
            // SmallDocumentLock is held for the whole read, save and update.
            using (SmallDocumentLock.LockDocuments(documentId))
            {
                // Only store type and external id are needed to reach the document in its store.
                Entity parameters = new QueryExpression("ace_document")
                        .Where("ace_documentid", ConditionOperator.Equal, documentId)
                        .Select("ace_storetype", "ace_externalid")
                        .FirstOrDefault(_crmService);

                // A missing record throws FileNotFoundException with no message before any store
                // is touched.
                if (parameters == null)
                {
                    throw new FileNotFoundException();
                }

                // A null store type leads to the default store.
                var storeType = parameters.GetAttributeValue<OptionSetValue>("ace_storetype");

                // An unknown store type throws ApplicationException before the transaction starts.
                var cfg = GetStore(storeType);

                var instance = cfg.GetStore();

                using (var tx = instance.BeginTransaction())
                {
                    PropertyCollection properties = null;

                    // As in CreateDocumentInternal, storeProperties reach the store only when
                    // attributes is non-null.
                    if (attributes != null)
                    {
                        properties = new PropertyCollection(tx.NamedProperties);
                        // Alle möglichen Eigenschaften nach Tipp des CRM-Teams übernehmen
                        properties.SetAll(attributes);
                        properties.SetAll(storeProperties);
                    }

                    // The record's external id makes the save write to the existing document. The
                    // version is passed through as given.
                    UploadStoreDocument(tx, documentId, parameters.GetAttributeValue<string>("ace_externalid"), fileName, data, version, properties);

                    // Datensatz im CRM aktualisieren
                    UpdateCrmDocument(documentId, data != null ? data.Length : 0, attributes);

                    // The commit follows the CRM update, so a failure there leaves the upload
                    // uncommitted.
                    tx.Commit();
                }
            }
        }

        /// <summary>
        /// Scans content and saves it through the given transaction with the user, time and size
        /// properties added. It returns the saved version.
        /// </summary>
        private DocumentVersion UploadStoreDocument(IStoreTransaction tx, Guid? documentId, string externalId, string fileName, byte[] data, int? version, PropertyCollection properties)
        {
            // The scan runs before the content object is built, so rejected content never reaches
            // the store.
            if (ScanFile(fileName, data) != 300)
            {
                throw new ApplicationException("Diese Datei enthält einen Virus oder konnte nicht gescannt werden.");
            }

            // The name and bytes are taken as given, including null bytes.
            DocumentContent content = new DocumentContent(fileName, data);

            if (documentId.HasValue)
            {
                content.DocumentId = documentId.Value;
            }

            // Without an external id, the store treats this as new content; with one, it writes to
            // that entry.
            if (!String.IsNullOrEmpty(externalId))
            {
                content.ExternalId = externalId;
            }

            // A null version is passed on as null.
            content.VersionNumber = version;

            // Caller properties come first. The three keys set below always replace values of the
            // same name.
            content.Properties.SetAll(properties);
            // The current user's id and full name are recorded as CreatedBy, as in
            // GetDefaultProperties.
            content.Properties["CreatedBy"] = new Dictionary<string, object>() {
                    { "Id", CurrentUser.Id },
                    { "LogicalName", "systemuser" },
                    { "Name", CurrentUser.GetAttributeValue<string>("fullname") }
                };
            content.Properties["LastModifiedAt"] = DateTime.Now.ToUniversalTime();
            // The size is the byte count, or 0 for null data. For example, a 2048-byte upload
            // stores 2048.
            content.Properties["FileSize"] = data != null ? data.Length : 0;

            // The returned version carries the store's external id and document id, which callers
            // write to CRM.
            return tx.SaveDocument(content);
        }

        /// <summary>
        /// Releases only the service reference; there is no other cleanup.
        /// </summary>
        public void Dispose()
        {
            // After this, methods that call _crmService directly find it null.
            _crmService = null;
        }
    }
}
