using System;

namespace ace.DBStore.Engine
{
    /// <summary>
    /// The content of one document version as it is saved to or read from the store.
    /// </summary>
    public class DocumentContent
    {
        public DocumentContent()
        {
            Properties = new PropertyCollection();
        }

        public DocumentContent(string name, byte[] content)
            : this()
        {
            Name = name;
            Content = content;
        }

        public string Name { get; set; }

        public byte[] Content { get; set; }

        /// <summary>
        /// Never null.
        /// </summary>
        public PropertyCollection Properties { get; private set; }

        /// <summary>
        /// The store's id of the document; empty for a document not yet stored.
        /// </summary>
        public string ExternalId { get; set; }

        /// <summary>
        /// Id of the CRM document record; Guid.Empty when not known, and a new document then
        /// gets a new id from the store.
        /// </summary>
        public Guid DocumentId { get; set; }

        /// <summary>
        /// The same id as DocumentId.
        /// </summary>
        public Guid CrmId
        {
            get { return DocumentId; }
            set { DocumentId = value; }
        }

        /// <summary>
        /// On save: null adds a new version, a number saves that version. On read: the version
        /// read.
        /// </summary>
        public int? VersionNumber { get; set; }
    }
}
