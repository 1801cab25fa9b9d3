/*
 * Carries the separate retrieve requests that one folder-tree load needs: the folder lists, the
 * aggregate document and subfolder counts, and the optional queries for folders the user has
 * expanded. Properties a builder does not set stay null, so consumers must check each one before
 * running it.
 */
namespace ace.DocumentList.Engine.QueryBuilder
{
    using Microsoft.Xrm.Sdk.Messages;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    public class LoadRootFoldersRequests
    {
        public RetrieveMultipleRequest RootFoldersRequest { get; set; }
        public RetrieveMultipleRequest FirstSubFoldersRequest { get; set; }
        public RetrieveMultipleRequest RootDocCountRequest { get; set; }
        public RetrieveMultipleRequest FirstSubDocCountRequest { get; set; }
        public RetrieveMultipleRequest SecondSubFolderCountRequest { get; set; }
        public RetrieveMultipleRequest ExpandedSubFolderCountRequest { get; set; }
        public RetrieveMultipleRequest ExpandedDocCountRequest { get; set; }
        public RetrieveMultipleRequest ExpandedFolderRequest { get; set; }
    }
}
