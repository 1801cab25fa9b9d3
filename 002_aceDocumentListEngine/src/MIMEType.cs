using System.Web;

namespace ace.DocumentList.Engine
{
    /// <summary>
    /// Maps file extensions to MIME types.
    /// </summary>
    public static class MIMEType
    {
        /// <summary>
        /// Returns the MIME type registered for the extension (".pdf" or "pdf"); an unknown
        /// extension gives "application/octet-stream".
        /// </summary>
        public static string GetMimeType(string fileExtension)
        {
            return MimeMapping.GetMimeMapping("file." + (fileExtension ?? string.Empty).TrimStart('.'));
        }
    }
}
