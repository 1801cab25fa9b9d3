/*
 * Read-only settings passed to IFolderRepository's folder-loading calls: entity and lookup names
 * that link folders to records, an optional parent configuration, a folder path, and whether to
 * load the full structure.
 */
using System;

namespace ace.DocumentList.Engine
{
    public interface ILoadFolderConfiguration
    {
        string EntityLogicalName { get; }
        string FolderLookupLogicalName { get; }
        string FolderPath { get; }
        bool LoadFullFolderStructure { get; }
        Guid? ParentConfigurationId { get; }
        string ParentEntityLookupLogicalName { get; }
        string ReferencedEntityLogicalName { get; }
        string RootFolderIdAttributeLogicalName { get; }
        int? ShowFoldersFrom { get; }
    }
}
