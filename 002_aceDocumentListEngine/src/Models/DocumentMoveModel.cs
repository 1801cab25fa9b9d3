using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace ace.DocumentList.Engine.Models
{
    /// <summary>
    /// Describes the move of a document.
    /// </summary>
    [DataContract]
    public class DocumentMoveModel
    {
        /// <summary>
        /// Initializes an empty document move model
        /// </summary>
        [ExcludeFromCodeCoverage]
        public DocumentMoveModel()
        {
        }

        /// <summary>
        /// Initializes a document move model with the given documentId
        /// </summary>
        /// <param name="documentId"></param>
        public DocumentMoveModel(Guid documentId)
        {
            // Only the moved document is set. ReplaceDocumentId stays Guid.Empty and
            // DestinationFolderId stays null.
            MoveDocumentId = documentId;
        }

        /// <summary>
        /// The document being moved.
        /// </summary>
        [DataMember]
        public Guid MoveDocumentId { get; set; }

        /// <summary>
        /// The document that will be replaced.
        /// </summary>
        [ExcludeFromCodeCoverage]
        [DataMember]
        public Guid ReplaceDocumentId { get; set; }

        /// <summary>
        /// The destination folder for the destination document.
        /// </summary>
        [ExcludeFromCodeCoverage]
        [DataMember]
        public Guid? DestinationFolderId { get; set; }

        /// <summary>
        /// Independent of DocumentModel.FileName; nothing is derived from it here.
        /// </summary>
        [ExcludeFromCodeCoverage]
        [DataMember]
        public string FileName { get; set; }
    }
}
