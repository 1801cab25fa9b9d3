/*
 * Declares the document operations a caller runs through one context: creating, uploading,
 * versioning, copying, moving, renaming, archiving and deleting documents, reading content, hashes
 * and models, managing locks, and sending documents as email attachments. Because it extends
 * IDisposable, callers should dispose the context, for example with a using block. Lock calls hand
 * back a Guid, while UnlockDocument and UpdateLock take a lock id and UnlockDocumentAdmin takes
 * the document id instead.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Microsoft.Crm.Sdk.Messages;
using ace.DBStore.Engine;
using ace.DocumentList.Engine.ICAP;
using System.Diagnostics.CodeAnalysis;
using ace.DocumentList.Engine.Repositories;
using ace.DocumentList.Engine.Models;

namespace ace.DocumentList.Engine
{
    public interface IDocumentContext : IDisposable
    {
        void AddAsAttachments(Guid emailId, List<Guid> documentIds);

        [SuppressMessage("Microsoft.Design", "CA1062:Validieren Sie Argumente öffentlicher Methoden", Justification = "<Ausstehend>")]
        void Archive(Guid[] documentIds, bool archive);

        [SuppressMessage("Microsoft.Design", "CA1062:Validieren Sie Argumente öffentlicher Methoden", Justification = "<Ausstehend>")]
        [SuppressMessage("Microsoft.Design", "CA1822:Markieren Sie Member als statisch", Justification = "<Ausstehend>")]
        Dictionary<Guid, Entity> Copy(List<DocumentMoveModel> copyDocuments, params string[] attributesToCopy);

        Guid Create(string fileName, Guid? folderId, byte[] data, AttributeCollection attributes = null, IDictionary<string, object> storeProperties = null);

        /// <summary>
        /// Same as the overload above, but with an explicit int store type.
        /// </summary>
        Guid Create(string fileName, Guid? folderId, byte[] data, int storeType, AttributeCollection attributes = null, IDictionary<string, object> storeProperties = null);

        Guid CreateEmailWithAttachments(List<Guid> documentIds, Guid? fromUserId, string subject, EntityReference regardingObject);

        int CreateVersion(Guid documentId, int? versionNumber, string comment);

        int Delete(params Guid[] documentIds);

        /// <summary>
        /// The lock entry points share a document id and a duration in minutes; LockDocumentEx adds
        /// canBeLockedByMyself, and TryLockDocument reports the outcome as a bool with lock info in
        /// an out entity instead of a Guid.
        /// </summary>
        Guid EnsureDocumentLock(Guid documentId, int lockedForMinutes);

        /// <summary>
        /// Marked obsolete, so the compiler warns at every call site; the same holds for the
        /// Guid-array Move below.
        /// </summary>
        [Obsolete]
        DocumentContent GetDocument(Guid? documentId, int version = -1);

        /// <summary>
        /// Content, hash and model reads share a nullable document id and a version that defaults
        /// to -1.
        /// </summary>
        byte[] GetDocumentContent(Guid? documentId, int version = -1);

        string GetDocumentHash(Guid? documentId, int version = -1);

        Entity GetDocumentLockInfo(Guid documentId, params string[] attrNames);

        DocumentModel GetDocumentModel(Guid? documentId, int version = -1);

        List<DocumentModel> GetDocumentModels(List<Guid> documentIds);

        bool HasDocumentLocks(params Guid[] documentIds);

        IEnumerable<DocumentVersion> IterateDocumentAllVersionsInformation(Guid? documentId);

        Guid LockDocument(Guid documentId, int lockedForMinutes);

        Guid LockDocumentEx(Guid documentId, int lockedForMinutes, bool canBeLockedByMyself);

        [Obsolete]
        void Move(Guid[] documentIds, Guid? destinationFolderId);

        void Move(List<DocumentMoveModel> moveDocuments);

        string MoveStore(Guid documentId, int? storeType, AttributeCollection attributes = null, IDictionary<string, object> storeProperties = null);

        [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "ace.DocumentList.Engine.EntityExtensions.ServiceHelper.Execute", Justification = "<Ausstehend>")]
        [SuppressMessage("Microsoft.Design", "CA1062:Validieren Sie Argumente öffentlicher Methoden", Justification = "<Ausstehend>")]
        void Rename(Guid? documentId, string fileName);

        bool TryLockDocument(Guid documentId, int lockedForMinutes, out Entity lockInfo);

        void UnlockDocument(Guid lockId);

        void UnlockDocumentAdmin(Guid documentId);

        void UpdateLock(Guid lockId, int lockedForMinutes);

        void UploadDocument(Guid documentId, string fileName, byte[] data, AttributeCollection attributes = null, IDictionary<string, object> storeProperties = null);

        /// <summary>
        /// Adds a nullable version to the upload; the overload above leaves it out.
        /// </summary>
        void UploadDocument(Guid documentId, string fileName, byte[] data, int? version, AttributeCollection attributes = null, IDictionary<string, object> storeProperties = null);
    }
}
