using System;

namespace ace.DBStore.Engine
{
    /// <summary>
    /// One stored version of a document, as a save returns it and a list of versions shows it.
    /// </summary>
    public class DocumentVersion
    {
        public string ExternalDocumentId { get; set; }

        /// <summary>
        /// Id of the CRM document record the stored document belongs to.
        /// </summary>
        public Guid DocumentId { get; set; }

        public int VersionNumber { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Size of the content in bytes.
        /// </summary>
        public long Size { get; set; }

        public DateTime ModifiedOn { get; set; }

        /// <summary>
        /// The version's properties, e.g. Comment, CreatedBy, LastModifiedAt and FileSize.
        /// </summary>
        public PropertyCollection Properties { get; set; }
    }
}
