using System;

namespace ace.DBStore.Engine
{
    /// <summary>
    /// A transaction on the document store. What it writes becomes visible with Commit; disposed
    /// without Commit it rolls back.
    /// </summary>
    public interface IStoreTransaction : IDisposable
    {
        /// <summary>
        /// The names the store keeps properties under.
        /// </summary>
        NamedProperties NamedProperties { get; }

        /// <summary>
        /// Without ExternalId: stores a new document. With ExternalId: adds a new version, or
        /// with VersionNumber saves that version, where only the latest version may be replaced.
        /// </summary>
        DocumentVersion SaveDocument(DocumentContent content);

        /// <summary>
        /// Stores the current content of the document as a new document with a new CRM id.
        /// </summary>
        DocumentVersion CopyDocument(string externalId, PropertyCollection properties);

        /// <summary>
        /// Adds the current content of the source document as a new version of the destination.
        /// </summary>
        DocumentVersion ReplaceDocument(string sourceExternalId, string destinationExternalId, PropertyCollection properties);

        void DeleteDocument(string externalId);

        void Commit();
    }
}
