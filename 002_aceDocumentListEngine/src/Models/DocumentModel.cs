using ace.DocumentList.Engine.Helper;
using System;
using System.IO;
using System.Runtime.Serialization;

namespace ace.DocumentList.Engine.Models
{
    /// <summary>
    /// Holds the main file content.
    /// </summary>
    [DataContract]
    public class DocumentModel
    {
        private string _fileName;
        private string _fileExtension;
        private string _documentName;
        private string _mimeType;

        /// <summary>
        /// Initializes an empty document model
        /// </summary>
        public DocumentModel()
        {
        }

        /// <summary>
        /// Initializes a document model with the given documentId
        /// </summary>
        /// <param name="documentId"></param>
        public DocumentModel(Guid documentId)
        {
            DocumentId = documentId;
        }

        /// <summary>
        /// Returns or sets the ID of the document
        /// </summary>
        [DataMember]
        public Guid DocumentId { get; set; }

        /// <summary>
        /// Returns or sets the name of the file
        /// </summary>
        [DataMember]
        public string FileName 
        { 
            get
            { 
                return _fileName;
            } 
            set 
            {
                // Setting the same name again does nothing, so a MIME type set by hand stays until
                // the name really changes.
                if (!string.Equals(this._fileName, value))
                {
                    _fileName = value;
                    if (!string.IsNullOrEmpty(_fileName))
                    {
                        // For "report.pdf" this gives "report", ".pdf" and the MIME type looked up
                        // for ".pdf".
                        _documentName = Path.GetFileNameWithoutExtension(_fileName);
                        _fileExtension = Path.GetExtension(_fileName);
                        // This overwrites any MIMEType set earlier, so when data is deserialized
                        // the result depends on the order in which FileName and MIMEType are
                        // applied.
                        _mimeType = ace.DocumentList.Engine.MIMEType.GetMimeType(_fileExtension);
                    }
                    else
                    {
                        // A null or empty name clears all derived values, including the MIME type.
                        _documentName = null;
                        _fileExtension = null;
                        _mimeType = null;
                    }
                }
            }
        }


        /// <summary>
        /// Not a data member; it is derived from FileName on the receiving side.
        /// </summary>
        public string DocumentName { get { return _documentName; } }

        public string FileExtension { get { return _fileExtension; } }

        /// <summary>
        /// Returns or sets the MIME type of the document.
        /// </summary>
        [DataMember]
        public string MIMEType { get { return _mimeType; } set { _mimeType = value; } }

        /// <summary>
        /// Returns or sets the document content.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        [DataMember]
        public byte[] Content { get; set; }

        /// <summary>
        /// Null means no folder is given.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        [DataMember]
        public Guid? FolderId { get; set; }

        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        [DataMember]
        public int? VersionNumber { get; set; }
    }
}
