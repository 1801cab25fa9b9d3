using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ace.DocumentList.Engine.Repositories
{
    /// <summary>
    /// Folder records tied to CRM records and to the current user's favourites.
    /// </summary>
    public interface IFolderRepository
    {
        /// <summary>
        /// Status code 1 is the default used to reactivate the folder.
        /// </summary>
        void ActivateFolder(Guid folderId, int statusCode = 1);
        void AddToFavourites(Guid folderId, string name);
        /// <summary>
        /// Creates an additional folder to the directory 
        /// </summary>
        /// <param name="name">Name of the folder (is also unique directory ID)</param>
        /// <param name="parentFolderId">Parent folder Id of the new folder</param>
        /// <returns>Id of the new folder</returns>
        Entity CreateFolder(string name, Guid parentFolderId,
                                      AttributeCollection additionalAttributes = null);
        /// <summary>
        /// Creates an additional folder to the directory 
        /// </summary>
        /// <param name="name">Name of the folder (is also unique directory ID)</param>
        /// <param name="regardingObjectLookupName">Lookup logical name of folder in record of type provided in regardingObject param</param>
        /// <param name="regardingObject">Sets owner to the parent document</param>
        /// <returns>Id of the new folder</returns>
        Entity CreateRootFolder(string name, string regardingObjectLookupName, EntityReference regardingObject, AttributeCollection additionalAttributes = null);

        IEnumerable<Entity> CreateRootFolders(EntityReference currentEntity);

        /// <summary>
        /// Replaced by the overload that also takes the lookup name and control id.
        /// </summary>
        [Obsolete]
        void DeactivateFolder(EntityReference currentEntity, Guid folderId);

        void DeactivateFolder(EntityReference currentEntity, Guid folderId, string lookupLogicalName, string controlId);

        /// <summary>
        /// Delete folder
        /// </summary>
        /// <param name="folderId"></param>
        void DeleteFolder(Guid folderId);

        /// <summary>
        /// Returns only the folders whose names already exist under the parent, so callers can skip
        /// duplicates before creating.
        /// </summary>
        IEnumerable<Entity> GetExistingFolderNames(List<string> folderNames, Guid parentFolderId);

        /// <summary>
        /// hasParentConfig changes whether folders of a parent record are included in the search.
        /// </summary>
        IEnumerable<Entity> GetExistingRootFolderNames(List<string> folderNames, Guid regardingObjectId, string folderLookupLogicalName, bool hasParentConfig);

        /// <summary>
        /// Gets folder with specified Id. 
        /// </summary>
        /// <param name="folderId"></param>
        /// <param name="additionalAttributes">Name attribute will be always loaded</param>
        /// <returns></returns>
        Entity GetFolder(Guid folderId, params string[] additionalAttributes);
        /// <summary>
        /// Loads every column; use GetFolder with a column list when only a few are needed.
        /// </summary>
        Entity GetFolderAllAttributes(Guid folderId);
        /// <summary>
        /// Returns a list of folders with all descendats 
        /// </summary>
        /// <param name="currentEntity">entity reference of which folders should be seached for</param>
        /// <param name="additionalAttributes">Additional propertis to load</param>
        /// <returns>List of folders</returns>
        IEnumerable<Entity> IterateAllFolders(EntityReference currentEntity, ILoadFolderConfiguration loadFolderConfiguration, params string[] additionalAttributes);

        /// <summary>
        /// Same as the overload without the flag, but inactive folders can be included.
        /// </summary>
        IEnumerable<Entity> IterateAllFolders(EntityReference currentEntity, ILoadFolderConfiguration loadFolderConfiguration, bool includeInactive, params string[] additionalAttributes);

        /// <summary>
        /// Loads folders all related folders.
        /// 
        /// If referenced record has a parent, the folders of that record will also be loaded.
        /// 
        /// </summary>
        /// <param name="lookupLogicalName"></param>
        /// <param name="referencedEntityId"></param>
        /// <param name="additionalProperties"></param>
        /// <returns></returns>
        IEnumerable<Entity> IterateFolders(string lookupLogicalName, Guid referencedEntityId, params string[] additionalProperties);

        /// <summary>
        /// Gets a list of folders which are marked as favourite by the Id of the current user. 
        /// </summary>
        /// <returns>List of folders</returns>
        IEnumerable<Entity> IterateFavouriteFolders();

        /// <summary>
        /// Gets a list of folders which are marked as favourite by the Id of the current user and expanded.
        /// These are also the only folders sent to the GUI treeview control.
        /// Will return all descendants of the expanded folders each. This avoids queries being sent to the CRM.
        /// </summary>
        /// <param name="expandedFolderIds"> Ids of favourite folders expanded in the GUI and those that should be loaded</param>
        /// <returns>List of expanded favourite foders in the tree structure and their descendants</returns>
        IEnumerable<Entity> IterateFavouriteFolders(List<Guid> expandedFolderIds);


        /// <summary>
        /// Replaced by the overloads that take an ILoadFolderConfiguration.
        /// </summary>
        [Obsolete]
        IEnumerable<Entity> IterateRootFolders(EntityReference currentEntity, string lookupLogicalName, bool hasParentFolder, string parentEntityLookupLogicalName, string folderPath, params string[] additionalAttributes);
        /// <summary>
        /// Gets all root folders which are directly related to the entity
        /// </summary>
        /// <param name="currentEntity"></param>
        /// <returns>List of folders</returns>
        IEnumerable<Entity> IterateRootFolders(EntityReference currentEntity, ILoadFolderConfiguration loadFolderConfiguration, params string[] additionalAttributes);
        /// <summary>
        /// Gets all root folders which are directly related to the entity
        /// </summary>
        /// <param name="currentEntity">Current entity the list was loaded for</param>
        /// <param name="includeInactive">Include inactive folders</param>
        /// <returns>List of folders</returns>
        IEnumerable<Entity> IterateRootFolders(EntityReference currentEntity, ILoadFolderConfiguration loadFolderConfiguration, bool includeInactive, params string[] additionalAttributes);

        /// <summary>
        /// Gets all root folders which are directly related to the entity and expanded
        /// </summary>
        /// <param name="currentEntity">Current entity the list was loaded for</param>
        /// <param name="includeInactive">Include inactive folders</param>
        /// <param name="expandedFolderIds"> Ids of folders expanded in the GUI and those that should be loaded</param>
        /// <returns>List of folders with their subfolders</returns>
        IEnumerable<Entity> IterateRootFolders(EntityReference currentEntity, ILoadFolderConfiguration loadFolderConfiguration, bool includeInactive, List<Guid> expandedFolderIds, params string[] additionalAttributes);

        /// <summary>
        /// Gets the subfolders of a parent folder and the number of active and inactive documents that are in the folder
        /// </summary>
        /// <param name="parentFolderId">Folder Id</param>
        /// <returns>List of active and inactive document counts for subfolders</returns>
        IEnumerable<Entity> IterateSubFoldersWithDocumentCounts(Guid parentFolderId, params string[] propertiesToLoad);

        /// <summary>
        /// Overload that controls whether inactive subfolders are counted.
        /// </summary>
        IEnumerable<Entity> IterateSubFoldersWithDocumentCounts(Guid parentFolderId, bool includeInactive, params string[] propertiesToLoad);

        /// <summary>
        /// Moves the folder to another Parent Folder 
        /// </summary>
        /// <param name="folderId"></param>
        /// <param name="newParentFolderId"></param>
        void Move(Guid folderId, Guid? newParentFolderId);

        /// <summary>
        /// Sets a new name of the folder 
        /// </summary>
        /// <param name="folderId"></param>
        /// <param name="folderName"></param>
        void Rename(Guid folderId, string folderName);

        /// <summary>
        /// Removes a folder from the current users list of favourites 
        /// </summary>
        /// <param name="folderId"></param>
        void RemoveFromFavourites(Guid folderId);
    }
}
