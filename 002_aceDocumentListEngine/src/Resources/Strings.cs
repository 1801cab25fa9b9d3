/*
 * Exposes the engine's messages as static properties. Each property looks up its text in the
 * embedded Strings resources by the property's own name at the moment it is read.
 */
using System.Globalization;
using System.Resources;

namespace ace.DocumentList.Engine.Resources
{
    /// <summary>
    /// Messages of the engine, read from Strings.resx for the current UI culture.
    /// </summary>
    internal static class Strings
    {
        /// <summary>
        /// Created once. The base name must match the embedded resource, or every lookup throws
        /// MissingManifestResourceException.
        /// </summary>
        private static readonly ResourceManager _resources = new ResourceManager("ace.DocumentList.Engine.Resources.Strings", typeof(Strings).Assembly);

        private static string Get(string name)
        {
            // Read on every access, so the thread's UI culture at that moment picks the language;
            // a name with no entry gives null.
            return _resources.GetString(name, CultureInfo.CurrentUICulture);
        }

        internal static string ErrorCopyFile => Get(nameof(ErrorCopyFile));
        internal static string ErrorDefaultStoreConfigNotFound => Get(nameof(ErrorDefaultStoreConfigNotFound));
        internal static string ErrorDeleteFile => Get(nameof(ErrorDeleteFile));
        internal static string ErrorDeleteFiles => Get(nameof(ErrorDeleteFiles));
        internal static string ErrorDocumentNotFound => Get(nameof(ErrorDocumentNotFound));
        internal static string ErrorFileLocked => Get(nameof(ErrorFileLocked));
        internal static string ErrorFileNotFound => Get(nameof(ErrorFileNotFound));
        internal static string ErrorInvalidEntityLogicalName => Get(nameof(ErrorInvalidEntityLogicalName));
        internal static string ErrorMoveFile => Get(nameof(ErrorMoveFile));
        internal static string ErrorOneFileLocked => Get(nameof(ErrorOneFileLocked));
        internal static string ErrorOnlyLastVersionCanBeUpdated => Get(nameof(ErrorOnlyLastVersionCanBeUpdated));
        internal static string ErrorStoreConfigNotFound => Get(nameof(ErrorStoreConfigNotFound));
        internal static string ErrorStringContainsInvalidChars => Get(nameof(ErrorStringContainsInvalidChars));
        internal static string ErrorUnknownConfiguration => Get(nameof(ErrorUnknownConfiguration));
    }
}
