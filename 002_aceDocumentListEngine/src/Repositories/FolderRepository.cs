namespace ace.DocumentList.Engine.Repositories
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.ServiceModel;
    using ace.DocumentList.Engine.Helper;
    using ace.DocumentList.Engine.Messages;
    using ace.DocumentList.Engine.QueryBuilder;
    using ace.DocumentList.Engine.Resources;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Query;

    /// <summary>Provides CRM queries regarding folders.</summary>
    internal sealed class FolderRepository : BaseRepository, IFolderRepository
    {
        #region fields

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static readonly object _syncObj = new object();

        #endregion fields

        #region constructors

        /// <summary>Initializes a new instance of the <see cref="FolderRepository"/> class.</summary>
        /// <param name="crmService">A CRM service client.</param>
        public FolderRepository(IOrganizationService crmService)
            : base(crmService)
        {
        }

        #endregion constructors

        #region IFolderRepository Members

        /// <summary>Sets the state of the folder specified to active.</summary>
        /// <param name="folderId">The ID of the folder that should be activated.</param>
        /// <param name="statusCode">Optional. The status code of the folder (default 1 => active).</param>
        public void ActivateFolder(Guid folderId, int statusCode = 1)
        {
            // Guid.Empty is rejected up front as a missing ID, not sent to the server.
            if (Guid.Empty.Equals(folderId))
            {
                throw new ArgumentNullException("folderId");
            }

            var folder = new Entity("ace_folder", folderId);
            // statecode 0 is the active state; statuscode must be a status valid for that state, 1
            // by default.
            folder["statecode"] = new OptionSetValue((int)FolderHelper.ace_folderEnums.ace_folder_statecode.Active);
            folder["statuscode"] = new OptionSetValue(statusCode);
            this.CrmService.Update(folder);
        }

        /// <summary>Adds the foler to the users favourites list.</summary>
        /// <param name="folderId">The ID of the folder that should be added as favourite.</param>
        /// <param name="name">The name of the folder.</param>
        public void AddToFavourites(Guid folderId, string name)
        {
            // At most one favourite per folder and user is expected; EqualUserId restricts the
            // match to the calling user.
            var existingFavourite = new QueryExpression("ace_favourite")
                                            .Where("ace_folderid", ConditionOperator.Equal, folderId)
                                            .Where("ownerid", ConditionOperator.EqualUserId)
                                            .Select("ace_name")
                                            .FirstOrDefault(this.CrmService);

            if (existingFavourite == null)
            {
                var newFavourite = new Entity("ace_favourite");
                newFavourite.Attributes["ace_folderid"] = new EntityReference("ace_folder", folderId);
                newFavourite.Attributes["ace_name"] = name;
                this.CrmService.Create(newFavourite);
            }
            else
            {
                // Updates only when the name changed, avoiding a needless write.
                if (existingFavourite.GetAttributeValue<string>("ace_name") != name)
                {
                    existingFavourite["ace_name"] = name;
                    this.CrmService.Update(existingFavourite);
                }
            }
        }

        /// <summary>Creates the folder specified.</summary>
        /// <param name="name">The folders name.</param>
        /// <param name="parentFolderId">The ID of the parent folder.</param>
        /// <param name="additionalAttributes">Additional fields.</param>
        /// <returns>Returns the created folder entity.</returns>
        public Entity CreateFolder(string name, Guid parentFolderId, AttributeCollection additionalAttributes = null)
        {
            var folder = BuildFolderEntity(name, additionalAttributes);
            // Guid.Empty means no parent, so the folder is created at root level.
            if (!Guid.Empty.Equals(parentFolderId))
            {
                folder["ace_parentfolderid"] = new EntityReference("ace_folder", parentFolderId);
            }

            return CreateFolderInternal(folder);
        }

        /// <summary>
        /// Creates a root folder for the specific entity and regarding object.
        /// </summary>
        /// <param name="name">The folders name.</param>
        /// <param name="regardingObjectLookupName">
        /// The folder logical name of the lookup that points to the regarding object.
        /// </param>
        /// <param name="regardingObject">The folders regarding object.</param>
        /// <param name="additionalAttributes">Additional fields.</param>
        /// <returns>Returns the created folder entity.</returns>
        public Entity CreateRootFolder(string name, string regardingObjectLookupName, EntityReference regardingObject, AttributeCollection additionalAttributes = null)
        {
            var rootFolder = BuildFolderEntity(name, additionalAttributes);

            // With no lookup name the root folder is created without a link to the regarding
            // object.
            if (!string.IsNullOrEmpty(regardingObjectLookupName))
            {
                rootFolder[regardingObjectLookupName] = regardingObject;
            }

            return CreateFolderInternal(rootFolder);
        }

        /// <summary>
        /// Creates the folder structure defined in the included configurations for the regarding object.
        /// </summary>
        /// <param name="currentEntity">The current entity.</param>
        /// <returns>The root level folders.</returns>
        public IEnumerable<Entity> CreateRootFolders(EntityReference currentEntity)
        {
            var csRequest = new ace_createfolderstructureRequest
            {
                referencedentity = currentEntity
            };

            // Runs the folder structure creation as a custom message; a null createdfolders
            // collection is returned as an empty array.
            var response = (ace_createfolderstructureResponse)this.CrmService.Execute(csRequest);

            if (null != response.createdfolders)
            {
                return response.createdfolders.Entities;
            }

            return new Entity[0];
        }

        /// <summary>Marks the folder specified and all its subfolders as inactive.</summary>
        /// <param name="currentEntity">The parent document of the folder.</param>
        /// <param name="folderId">The ID of the folder that should be deactivated.</param>
        /// <exception cref="System.ArgumentNullException">folderId.</exception>        
        [Obsolete]
        public void DeactivateFolder(EntityReference currentEntity, Guid folderId)
        {
            this.DeactivateFolder(currentEntity, folderId, null, null);
        }

        /// <summary>
        /// Deactivates the folder specified and all its subfolders.
        /// </summary>
        /// <param name="currentEntity">The parent document entity.</param>
        /// <param name="folderId">The current folder id.</param>
        /// <param name="lookupLogicalName">The logical name of the folder lookup on the main entity.</param>
        /// <param name="controlId">The id of the documentlist control on the main form.</param>
        public void DeactivateFolder(EntityReference currentEntity, Guid folderId, string lookupLogicalName, string controlId)
        {
            if (currentEntity == null)
            {
                throw new ArgumentNullException("currentEntity");
            }

            if (Guid.Empty.Equals(folderId))
            {
                throw new ArgumentNullException("folderId");
            }

            var req = new ace_deactivatefoldersRequest
            {
                referencedentity = currentEntity,
                lookuplogicalname = lookupLogicalName,
                controlid = controlId,
                startingfolder = new EntityReference("ace_folder", folderId)
            };

            // The response is not read; a failed deactivation comes back as an exception from
            // Execute.
            var refResponse = (ace_deactivatefoldersResponse)this.CrmService.Execute(req);
        }

        /// <summary>Deletes the folder specified.</summary>
        /// <param name="folderId">The ID of the folder that should be deleted.</param>
        /// <exception cref="System.ArgumentNullException">folderId.</exception>
        public void DeleteFolder(Guid folderId)
        {
            if (Guid.Empty.Equals(folderId))
            {
                throw new ArgumentNullException("folderId");
            }

            this.CrmService.Delete("ace_folder", folderId);
        }

        /// <summary>
        /// Searches for folders with the names specified below the passed parent folder.
        /// </summary>
        /// <param name="folderNames">A list of folders names to search for.</param>
        /// <param name="parentFolderId">The parent folder id to search the folders in.</param>
        /// <exception cref="System.ArgumentNullException">folderNames or parentFolderId is null.</exception>        
        /// <returns>Folder entities.</returns>
        public IEnumerable<Entity> GetExistingFolderNames(List<string> folderNames, Guid parentFolderId)
        {
            if (folderNames == null)
            {
                throw new ArgumentNullException("folderNames");
            }

            // An empty name list yields nothing without querying the server, and without checking
            // parentFolderId.
            if (folderNames.Count > 0)
            {
                if (Guid.Empty.Equals(parentFolderId))
                {
                    throw new ArgumentNullException("parentFolderId");
                }

                QueryExpression query = new QueryExpression("ace_folder")
                        .Select("ace_name", "ace_folderid", "statecode")
                        .Where("ace_parentfolderid", ConditionOperator.Equal, parentFolderId)
                        .Where("ace_name", ConditionOperator.In, folderNames.Select(n => (object)n).ToArray());

                // Yielded lazily, so the checks above run only when enumeration starts, not at the
                // call.
                foreach (var entity in query.IterateAll(this.CrmService))
                {
                    yield return entity;
                }
            }
        }

        /// <summary>
        /// Searches for folders with the names specified below the passed parent entity.
        /// </summary>
        /// <param name="folderNames">A list of folders names to search for.</param>
        /// <param name="regardingObjectId">The parent entity object id to search the folders in.</param>
        /// <param name="folderLookupLogicalName">The logical name of the lookup that points to the parent folder.</param>
        /// <param name="hasParentConfig">Indicates whether or not folders have configured parents.</param>
        /// <exception cref="System.ArgumentNullException">regardingObjectId or folderLookupLogicalName is null.</exception>        
        /// <returns>Folder entities.</returns>
        public IEnumerable<Entity> GetExistingRootFolderNames(List<string> folderNames, Guid regardingObjectId, string folderLookupLogicalName, bool hasParentConfig)
        {
            if (folderNames == null)
            {
                throw new ArgumentNullException("folderNames");
            }

            if (folderNames.Count > 0)
            {
                QueryExpression query = null;

                if (Guid.Empty.Equals(regardingObjectId))
                {
                    throw new ArgumentNullException("regardingObjectId");
                }

                if (string.IsNullOrEmpty(folderLookupLogicalName))
                {
                    throw new ArgumentNullException("folderLookupLogicalName");
                }

                query = new QueryExpression("ace_folder")
                        .Select("ace_name", "ace_folderid", "statecode")
                        .Where(folderLookupLogicalName, ConditionOperator.Equal, regardingObjectId)
                        .Where("ace_name", ConditionOperator.In, folderNames.Select(n => (object)n).ToArray());
                // With a parent configuration, root folders are those whose parent folder lacks
                // the regarding lookup; otherwise they are folders with no parent at all.
                if (hasParentConfig)
                {
                    query.AddLink("ace_folder", "ace_parentfolderid", "ace_folderid", JoinOperator.Inner)
                         .LinkCriteria.AddCondition(folderLookupLogicalName, ConditionOperator.Null);
                }
                else
                {
                    query.Where("ace_parentfolderid", ConditionOperator.Null);
                }

                foreach (var entity in query.IterateAll(this.CrmService))
                {
                    yield return entity;
                }
            }
        }

        /// <summary>Gets a specific folder by it's ID.</summary>
        /// <param name="folderId">The folder's ID.</param>
        /// <param name="additionalAttributes">Names of additional attributes to load.</param>
        /// <returns>Returns the folder entity; or NULL, if folder could not be found.</returns>
        public Entity GetFolder(Guid folderId, params string[] additionalAttributes)
        {
            var query = new QueryExpression("ace_folder")
                            .Select("ace_folderid", "ace_name", "ace_parentfolderid", "statecode")
                            .Where("ace_folderid", ConditionOperator.Equal, folderId);

            // Extra attributes add to the four default columns.
            if (additionalAttributes != null && additionalAttributes.Length > 0)
            {
                query.AddAttributes(additionalAttributes);
            }

            return query.FirstOrDefault(this.CrmService);
        }

        /// <summary>Gets a specific folder by it's ID.</summary>
        /// <param name="folderId">The folder's ID.</param>
        /// <returns>Returns the folder entity; or NULL, if folder could not be found.</returns>
        public Entity GetFolderAllAttributes(Guid folderId)
        {
            return new QueryExpression("ace_folder").SelectAll()
                    .Where("ace_folderid", ConditionOperator.Equal, folderId)
                    .FirstOrDefault(this.CrmService);
        }

        /// <summary>
        /// Iterates all folders and subfolders for the specified entity and configuration from bottom to top.
        /// </summary>
        /// <param name="currentEntity">The entity reference of the main entity.</param>
        /// <param name="loadFolderConfiguration">The folder configuration.</param>
        /// <param name="additionalAttributes">Additional folder attributes to load.</param>
        /// <returns>All folders.</returns>
        public IEnumerable<Entity> IterateAllFolders(EntityReference currentEntity, ILoadFolderConfiguration loadFolderConfiguration, params string[] additionalAttributes)
        {
            return this.IterateAllFolders(currentEntity, loadFolderConfiguration, true, additionalAttributes);
        }

        /// <summary>
        /// Iterates all folders and subfolders for the specified entity and configuration from bottom to top.
        /// </summary>
        /// <param name="currentEntity">The entity reference of the main entity.</param>
        /// <param name="loadFolderConfiguration">The folder configuration.</param>
        /// <param name="includeInactive">
        /// Indicates whether or not folders with status inactive should be included or not.
        /// </param>
        /// <param name="additionalAttributes">Additional folder attributes to load.</param>
        /// <returns>All folders.</returns>
        public IEnumerable<Entity> IterateAllFolders(EntityReference currentEntity, ILoadFolderConfiguration loadFolderConfiguration, bool includeInactive, params string[] additionalAttributes)
        {
            if (currentEntity == null)
            {
                throw new ArgumentNullException("currentEntity");
            }

            if (loadFolderConfiguration == null)
            {
                throw new ArgumentNullException("loadFolderConfiguration");
            }

            LoadRootFoldersRequests requests = this.GetFolderQueryBuilder(loadFolderConfiguration)
                                    .CreateLoadAllFoldersRequests(currentEntity, includeInactive, additionalAttributes);

            return this.ExecuteGetFolderStructure(requests);
        }

        /// <summary>Iterates all folders for the entity.</summary>
        /// <param name="lookupLogicalName">The logical name of the lookup field on the folder.</param>
        /// <param name="referencedEntityId">The ID of the parent entity.</param>
        /// <param name="additionalProperties">The logical names of additional attributes that should be retrieved.</param>
        /// <returns>A colletion of folder entities.</returns>
        public IEnumerable<Entity> IterateFolders(string lookupLogicalName, Guid referencedEntityId, params string[] additionalProperties)
        {
            // Only null is rejected; an empty name reaches the query as it is.
            if (lookupLogicalName == null)
            {
                throw new ArgumentNullException("attributeName");
            }

            var query = new QueryExpression("ace_folder")
                .Select("ace_folderid", "ace_name", "ace_parentfolderid", "statecode", lookupLogicalName)
                .Where(lookupLogicalName, ConditionOperator.Equal, referencedEntityId)
                .OrderBy("ace_folderid");

            if (additionalProperties != null && additionalProperties.Length > 0)
            {
                query.ColumnSet.AddColumns(additionalProperties);
            }

            return query.IterateAll(this.CrmService);
        }

        /// <summary>Gets all favourite folders of the current user.</summary>
        /// <returns>Folder entities.</returns>
        public IEnumerable<Entity> IterateFavouriteFolders()
        {
            return this.IterateFavouriteFolders(null);
        }

        /// <summary>Gets all favourite folders of the current user.</summary>
        /// <param name="expandedFolderIds">The ids of the expanded folders.</param>
        /// <returns>Folder entities.</returns>
        public IEnumerable<Entity> IterateFavouriteFolders(List<Guid> expandedFolderIds)
        {
            var cache = new MetadataCache(this.CrmService);
            // Favourites are not tied to a record, so no entity or extra attributes are passed and
            // inactive folders are excluded.
            var requests = new FavouriteFoldersQueryBuilder(cache)
                .CreateLoadRootFoldersRequests(null, false, expandedFolderIds, null);

            return this.ExecuteGetRootFolders(requests);
        }

        /// <summary>
        /// Iterates the root folders whicht match the specified criteria.
        /// </summary>
        /// <param name="currentEntity">The parent document.</param>
        /// <param name="lookupLogicalName">
        /// The lookup on the folder that points to the entity the folder is used on.
        /// </param>
        /// <param name="hasParentFolder">Indicates whether or not folder have parent folders.</param>
        /// <param name="parentEntityLookupLogicalName">
        /// The lookup logical name on the parent document.
        /// </param>
        /// <param name="folderPath">The path of the root folder to load.</param>
        /// <param name="additionalAttributes">The additional attributes to load.</param>
        /// <returns>The resulting folder entities.</returns>
        public IEnumerable<Entity> IterateRootFolders(EntityReference currentEntity, string lookupLogicalName, bool hasParentFolder, string parentEntityLookupLogicalName, string folderPath, params string[] additionalAttributes)
        {
            RootFoldersQueryBuilderBase builder = null;
            var cache = new MetadataCache(this.CrmService);
            // A parent lookup name selects loading through the referenced entity; otherwise
            // folders are loaded from the entity itself.
            if (!string.IsNullOrEmpty(parentEntityLookupLogicalName))
            {
                builder = new RootFoldersFromReferencedEntityQueryBuilder(cache)
                {
                    LookupLogicalName = lookupLogicalName,
                    HasParentFolder = hasParentFolder,
                    FolderPath = folderPath,
                    ParentEntityLookupLogicalName = parentEntityLookupLogicalName
                };
            }
            else
            {
                builder = new RootFoldersFromEntityQueryBuilder(cache)
                {
                    LookupLogicalName = lookupLogicalName,
                    HasParentFolder = hasParentFolder,
                    FolderPath = folderPath,
                };
            }

            // Inactive folders are always included on this path.
            var requests = builder.CreateLoadRootFoldersRequests(currentEntity, true, null, additionalAttributes);

            return this.ExecuteGetRootFolders(requests);
        }

        /// <summary>Iterates all root folders for the entity and configuration.</summary>
        /// <param name="currentEntity">The entity reference of the main entity.</param>
        /// <param name="loadFolderConfiguration">The folder configuration.</param>
        /// <param name="additionalAttributes">Additional folder attributes to load.</param>
        /// <returns>Root folders.</returns>
        public IEnumerable<Entity> IterateRootFolders(EntityReference currentEntity, ILoadFolderConfiguration loadFolderConfiguration, params string[] additionalAttributes)
        {
            return this.IterateRootFolders(currentEntity, loadFolderConfiguration, true, null, additionalAttributes);
        }

        /// <summary>Iterates all root folders for the entity and configuration.</summary>
        /// <param name="currentEntity">The entity reference of the main entity.</param>
        /// <param name="loadFolderConfiguration">The folder configuration.</param>
        /// <param name="includeInactive">
        /// Indicates whether or not folders with status inactive should be included or not.
        /// </param>
        /// <param name="additionalAttributes">Additional folder attributes to load.</param>
        /// <returns>Root folders.</returns>
        public IEnumerable<Entity> IterateRootFolders(EntityReference currentEntity, ILoadFolderConfiguration loadFolderConfiguration, bool includeInactive, params string[] additionalAttributes)
        {
            return this.IterateRootFolders(currentEntity, loadFolderConfiguration, includeInactive, null, additionalAttributes);
        }

        /// <summary>Iterates all root folders for the entity and configuration.</summary>
        /// <param name="currentEntity">The entity reference of the main entity.</param>
        /// <param name="loadFolderConfiguration">The folder configuration.</param>
        /// <param name="includeInactive">
        /// Indicates whether or not folders with status inactive should be included or not.
        /// </param>
        /// <param name="expandedFolderIds">The ids of expanded folders.</param>
        /// <param name="additionalAttributes">Additional folder attributes to load.</param>
        /// <returns>Root folders.</returns>
        public IEnumerable<Entity> IterateRootFolders(EntityReference currentEntity, ILoadFolderConfiguration loadFolderConfiguration, bool includeInactive, List<Guid> expandedFolderIds, params string[] additionalAttributes)
        {
            if (currentEntity == null)
            {
                throw new ArgumentNullException("CurrentEntity");
            }

            if (loadFolderConfiguration == null)
            {
                throw new ArgumentNullException("CurrentEntity");
            }

            LoadRootFoldersRequests requests = this.GetFolderQueryBuilder(loadFolderConfiguration)
                                    .CreateLoadRootFoldersRequests(currentEntity, includeInactive, expandedFolderIds, additionalAttributes);

            return this.ExecuteGetRootFolders(requests);
        }

        /// <summary>
        /// Loads child folders along with the number of documents and the number of subfolders stored within.
        /// </summary>
        /// <param name="folderId">The parent folder id.</param>
        /// <param name="propertiesToLoad">The properties to retrieve.</param>
        /// <returns>Child folders.</returns>
        public IEnumerable<Entity> IterateSubFoldersWithDocumentCounts(Guid folderId, params string[] propertiesToLoad)
        {
            return this.IterateSubFoldersWithDocumentCounts(folderId, true, propertiesToLoad);
        }

        /// <summary>
        /// Loads child folders along with the number of documents and the number of subfolders stored within.
        /// </summary>
        /// <param name="folderId">The parent folder id.</param>
        /// <param name="includeInactive">Indicates whether or not inactive folders should be included.</param>
        /// <param name="propertiesToLoad">The properties to retrieve.</param>
        /// <returns>Child folders.</returns>
        public IEnumerable<Entity> IterateSubFoldersWithDocumentCounts(Guid folderId, bool includeInactive, params string[] propertiesToLoad)
        {
            // The two count FetchXML templates take the parent folder ID in "D" format
            // (hyphenated, no braces) as format argument 0.
            var fetchFolders = new RetrieveMultipleRequest()
            {
                Query = new FetchExpression(string.Format(FolderHelper.STR_FETCHXML_FOLDERCOUNT_SUBFOLDERS, folderId.ToString("D")))
            };

            var fetchDocs = new RetrieveMultipleRequest()
            {
                Query = new FetchExpression(string.Format(DocumentHelper.STR_FETCHXML_DOCCOUNT_SUBFOLDERS, folderId.ToString("D")))
            };

            var query = new QueryExpression("ace_folder")
                .Select("ace_folderid", "ace_name", "ace_parentfolderid", "statecode")
                .Where("ace_parentfolderid", ConditionOperator.Equal, folderId)
                .OrderBy("ace_name");

            // statecode 0 is treated as active throughout this class, so this keeps only active
            // child folders.
            if (!includeInactive)
            {
                query.Where("statecode", ConditionOperator.Equal, (int)FolderHelper.ace_folderEnums.ace_folder_statecode.Active);
            }

            if (propertiesToLoad != null && propertiesToLoad.Length > 0)
            {
                query.ColumnSet.AddColumns(propertiesToLoad);
            }

            // The order fixes the indices: 0 subfolder counts, 1 doc counts, 2 child folders. The
            // child folder query is the only one whose fault is rethrown; a failed count query
            // only leaves counts unset.
            var res = this.ExecuteMultiple(true, fetchFolders, fetchDocs, query.AsRetrieveMultipleRequest());
            var faultedResponse = res.Responses[2].Fault;
            if (faultedResponse != null)
            {
                throw new FaultException<OrganizationServiceFault>(res.Responses[2].Fault);
            }

            // A capacity of 100 only reduces resizing; the dictionaries still grow beyond it.
            var subFolderCounts = new Dictionary<Guid, AliasedValue>(100);
            if (res.Responses[0].Fault == null)
            {
                ProcessFolderCountResponse((RetrieveMultipleResponse)res.Responses[0].Response, subFolderCounts);
            }

            var docCounts = new Dictionary<Guid, AliasedValue>(100);
            var archivedDocCounts = new Dictionary<Guid, AliasedValue>(100);
            if (res.Responses[1].Fault == null)
            {
                ProcessDocCountResponse((RetrieveMultipleResponse)res.Responses[1].Response, docCounts, archivedDocCounts);
            }

            var folderResponse = (RetrieveMultipleResponse)res.Responses[2].Response;
            // Any further pages beyond the single batched response are not requested here.
            foreach (Entity folder in folderResponse.EntityCollection.Entities)
            {
                FillFolderAttributes(folder, docCounts, archivedDocCounts, subFolderCounts);
                yield return folder;
            }
        }

        /// <summary>Moves a folder to a different destination folder.</summary>
        /// <param name="folderId">ID of the folder that should be moved.</param>
        /// <param name="newParentFolderId">
        /// The new destination folder or NULL, if folder should be moved to root level.
        /// </param>
        public void Move(Guid folderId, Guid? newParentFolderId)
        {
            // Guid.Empty makes the call do nothing instead of throwing.
            if (folderId != Guid.Empty)
            {
                var entity = new Entity("ace_folder");
                entity["ace_folderid"] = folderId;
                // Null or Guid.Empty both move the folder to root level by clearing the parent
                // lookup.
                if (newParentFolderId.HasValue && newParentFolderId.Value != Guid.Empty)
                {
                    entity["ace_parentfolderid"] = new EntityReference("ace_folder", newParentFolderId.Value);
                }
                else
                {
                    entity["ace_parentfolderid"] = null;
                }

                this.CrmService.Update(entity);
            }
        }

        /// <summary>Renames a folder.</summary>
        /// <param name="folderId">ID of the folder that should be renamed.</param>
        /// <param name="renameTo">The new name of the folder.</param>
        /// <exception cref="System.ArgumentNullException">
        /// renameTo is null or contains only whitespace characters.
        /// </exception>
        public void Rename(Guid folderId, string renameTo)
        {
            if (renameTo == null)
            {
                throw new ArgumentNullException("renameTo");
            }

            // Trimmed the same way as on creation, so a whitespace-only name is rejected.
            renameTo = renameTo.Trim();
            if (renameTo.Length == 0)
            {
                throw new ArgumentNullException("renameTo");
            }

            var entity = new Entity("ace_folder");
            entity["ace_folderid"] = folderId;
            entity["ace_name"] = renameTo;
            this.CrmService.Update(entity);
        }

        /// <summary>
        /// Removes a folder from the users favourites list.
        /// </summary>
        /// <param name="folderId">The ID of the folder.</param>
        public void RemoveFromFavourites(Guid folderId)
        {
            var favourite = new QueryExpression("ace_favourite")
              .Where("ace_folderid", ConditionOperator.Equal, folderId)
              .Where("ownerid", ConditionOperator.EqualUserId)
              .FirstOrDefault(this.CrmService);

            // Removing a folder that is not a favourite does nothing.
            if (favourite != null)
            {
                this.CrmService.Delete(favourite.LogicalName, favourite.Id);
            }
        }

        #endregion IFolderRepository Members

        /// <summary>Creates the folder entity.</summary>
        /// <param name="folder">The folder to create.</param>
        /// <returns>Returns the created folder entity.</returns>
        private Entity CreateFolderInternal(Entity folder)
        {
            // Create and retrieve run in one batch so the returned entity holds every column as
            // stored, including values set by the server. The retrieve works because
            // BuildFolderEntity already assigned the ID.
            var res = this.ExecuteMultiple(
                new CreateRequest() { Target = folder },
                new RetrieveRequest() { Target = folder.ToEntityReference(), ColumnSet = new ColumnSet(true) });

            // A failed create also makes the retrieve fail, so any fault is raised before index 1
            // is read.
            res.ThrowIfFaulted();
            return ((RetrieveResponse)res.Responses[1].Response).Entity;
        }

        /// <summary>
        /// Executes the get root folder request and returns the resulting folders with fillend additional attributes.
        /// </summary>
        /// <param name="requests">The requests to execute.</param>
        /// <returns>The requested folders.</returns>
        private IEnumerable<Entity> ExecuteGetRootFolders(LoadRootFoldersRequests requests)
        {
            // Executes every count and folder query in one round trip. ContinueOnError lets a
            // failed count query leave its counts empty instead of failing the whole load; only a
            // fault in the root folder query (index 4) is rethrown.
            ExecuteMultipleRequest multipleReq = new ExecuteMultipleRequest
            {
                Settings = new ExecuteMultipleSettings
                {
                    ContinueOnError = true,
                    ReturnResponses = true
                },
                Requests = new OrganizationRequestCollection()
            };

            // The response indices below depend on this exact order: 0 root doc counts, 1
            // first-level doc counts, 2 subfolder counts, 3 first-level subfolders, 4 root
            // folders, then optionally 5 expanded doc counts, 6 expanded subfolder counts, 7
            // expanded folders. Reordering or inserting a request shifts every index read below.
            multipleReq.Requests.Add(requests.RootDocCountRequest);
            multipleReq.Requests.Add(requests.FirstSubDocCountRequest);
            multipleReq.Requests.Add(requests.SecondSubFolderCountRequest);
            multipleReq.Requests.Add(requests.FirstSubFoldersRequest);
            multipleReq.Requests.Add(requests.RootFoldersRequest);
            // The three expanded requests are added together, keyed on ExpandedFolderRequest
            // alone, so the Count > 5, > 6 and > 7 checks further down hold for all three or none.
            if (requests.ExpandedFolderRequest != null)
            {
                multipleReq.Requests.Add(requests.ExpandedDocCountRequest);
                multipleReq.Requests.Add(requests.ExpandedSubFolderCountRequest);
                multipleReq.Requests.Add(requests.ExpandedFolderRequest);
            }

            var res = (ExecuteMultipleResponse)this.CrmService.Execute(multipleReq);

            // Both doc-count responses write into the same dictionaries; a folder present in both
            // keeps the value from the later response.
            Dictionary<Guid, AliasedValue> docCounts = new Dictionary<Guid, AliasedValue>(100);
            Dictionary<Guid, AliasedValue> archivedDocCounts = new Dictionary<Guid, AliasedValue>(100);
            if (res.Responses[0].Fault == null)
            {
                ProcessDocCountResponse((RetrieveMultipleResponse)res.Responses[0].Response, docCounts, archivedDocCounts);
            }

            if (res.Responses[1].Fault == null)
            {
                ProcessDocCountResponse((RetrieveMultipleResponse)res.Responses[1].Response, docCounts, archivedDocCounts);
            }

            // Exp folder
            if (res.Responses.Count > 5 && res.Responses[5].Fault == null)
            {
                ProcessDocCountResponse((RetrieveMultipleResponse)res.Responses[5].Response, docCounts, archivedDocCounts);
            }

            Dictionary<Guid, AliasedValue> subFolderCounts = new Dictionary<Guid, AliasedValue>(100);
            if (res.Responses[2].Fault == null)
            {
                ProcessFolderCountResponse((RetrieveMultipleResponse)res.Responses[2].Response, subFolderCounts);
            }

            if (res.Responses.Count > 6 && res.Responses[6].Fault == null)
            {
                ProcessFolderCountResponse((RetrieveMultipleResponse)res.Responses[6].Response, subFolderCounts);
            }

            // Maps a parent folder ID to the folders loaded beneath it, so each folder can be
            // given its children through RelatedEntities.
            Dictionary<Guid, List<Entity>> childMap = new Dictionary<Guid, List<Entity>>();
            List<Entity> overall = new List<Entity>();
            // Expanded folders are processed before first-level subfolders, so a folder returned
            // by both is kept once, as the entity from the expanded response.
            HashSet<Guid> allIds = new HashSet<Guid>();

            // exp folder
            if (res.Responses.Count > 7 && res.Responses[7].Fault == null)
            {
                foreach (var f in ((RetrieveMultipleResponse)res.Responses[7].Response).EntityCollection.Entities)
                {
                    // HashSet.Add returns false for a folder already seen, which skips duplicates
                    // across the responses.
                    if (allIds.Add(f.Id))
                    {
                        var parentRef = f.GetAttributeValue<EntityReference>("ace_parentfolderid");
                        // Only folders with a parent are registered as children and get counts
                        // here; root folders get their counts when the root response is
                        // enumerated.
                        if (parentRef != null)
                        {
                            List<Entity> children = null;
                            if (!childMap.TryGetValue(parentRef.Id, out children))
                            {
                                children = new List<Entity>();
                                childMap[parentRef.Id] = children;
                            }

                            children.Add(f);
                            FillFolderAttributes(f, docCounts, archivedDocCounts, subFolderCounts);
                        }

                        // Folders without a parent still go into the overall list so their own
                        // children can be attached below.
                        overall.Add(f);
                    }
                }
            }

            if (res.Responses[3].Fault == null)
            {
                foreach (var f in ((RetrieveMultipleResponse)res.Responses[3].Response).EntityCollection.Entities)
                {
                    if (allIds.Add(f.Id))
                    {
                        var parentRef = f.GetAttributeValue<EntityReference>("ace_parentfolderid");
                        if (parentRef != null)
                        {
                            List<Entity> children = null;
                            if (!childMap.TryGetValue(parentRef.Id, out children))
                            {
                                children = new List<Entity>();
                                childMap[parentRef.Id] = children;
                            }

                            children.Add(f);
                            FillFolderAttributes(f, docCounts, archivedDocCounts, subFolderCounts);
                        }

                        overall.Add(f);
                    }
                }
            }

            // Children are attached only after all folders are collected, so a child listed before
            // its parent is still linked.
            foreach (var f in overall)
            {
                List<Entity> children = null;
                if (childMap.TryGetValue(f.Id, out children))
                {
                    f.RelatedEntities[FolderHelper.Relations.ReferencedFolders] = new EntityCollection(children);
                }
            }

            // Root folders are fetched separately from the subfolder responses, so their children
            // are looked up again in childMap here.
            if (res.Responses[4].Fault == null)
            {
                var rootFolderResponse = (RetrieveMultipleResponse)res.Responses[4].Response;
                foreach (Entity folder in rootFolderResponse.EntityCollection.Entities)
                {
                    List<Entity> children = null;
                    if (childMap.TryGetValue(folder.Id, out children))
                    {
                        folder.RelatedEntities[FolderHelper.Relations.ReferencedFolders] = new EntityCollection(children);
                    }

                    FillFolderAttributes(folder, docCounts, archivedDocCounts, subFolderCounts);
                    yield return folder;
                }
            }
            else
            {
                // The fault of the root folder query is rethrown with its message; faults of the
                // count and subfolder queries are ignored and only leave counts or children unset.
                throw new FaultException<OrganizationServiceFault>(res.Responses[4].Fault, res.Responses[4].Fault.Message);
            }
        }

        /// <summary>
        /// Executes the get folder structure with the specified request and returns the resulting folders.
        /// </summary>
        /// <param name="requests">The loap requests to execute.</param>
        /// <returns>The requested folders.</returns>
        private IEnumerable<Entity> ExecuteGetFolderStructure(LoadRootFoldersRequests requests)
        {
            // Only root doc counts and the folder query run in the batch; subfolder counts are not
            // loaded, so FillFolderAttributes receives null for them.
            var multipleReq = new ExecuteMultipleRequest
            {
                Settings = new ExecuteMultipleSettings
                {
                    ContinueOnError = true,
                    ReturnResponses = true
                },
                Requests = new OrganizationRequestCollection()
            };

            multipleReq.Requests.Add(requests.RootDocCountRequest);
            multipleReq.Requests.Add(requests.RootFoldersRequest);

            var res = (ExecuteMultipleResponse)this.CrmService.Execute(multipleReq);

            Dictionary<Guid, AliasedValue> docCounts = new Dictionary<Guid, AliasedValue>(100);
            Dictionary<Guid, AliasedValue> archivedDocCounts = new Dictionary<Guid, AliasedValue>(100);
            if (res.Responses[0].Fault == null)
            {
                ProcessDocCountResponse((RetrieveMultipleResponse)res.Responses[0].Response, docCounts, archivedDocCounts);
            }

            if (res.Responses[1].Fault == null)
            {
                var rootFolderResponse = (RetrieveMultipleResponse)res.Responses[1].Response;
                foreach (Entity folder in rootFolderResponse.EntityCollection.Entities)
                {
                    FillFolderAttributes(folder, docCounts, archivedDocCounts, null);
                    yield return folder;
                }

                // A batched RetrieveMultiple returns only the first page; further pages are
                // fetched one by one using the paging cookie. The cast assumes RootFoldersRequest
                // carries a QueryExpression.
                if (rootFolderResponse.EntityCollection.MoreRecords)
                {
                    bool hasMoreRecords = true;
                    // Page 1 came from the batch, so paging continues at 2, then 3, and so on.
                    int page = 2;
                    var query = (QueryExpression)requests.RootFoldersRequest.Query;
                    query.PageInfo.PagingCookie = rootFolderResponse.EntityCollection.PagingCookie;
                    query.PageInfo.PageNumber = page;
                    while (hasMoreRecords)
                    {
                        // Folders on later pages still take counts from the single doc-count
                        // response made earlier.
                        var nextRes = this.CrmService.RetrieveMultiple(query);

                        foreach (var folder in nextRes.Entities)
                        {
                            FillFolderAttributes(folder, docCounts, archivedDocCounts, null);
                            yield return folder;
                        }

                        hasMoreRecords = nextRes.MoreRecords;
                        // The page number is advanced after every page; without a cookie the next
                        // page is asked for by its number alone.
                        if (nextRes.PagingCookie != null)
                        {
                            query.PageInfo.PagingCookie = nextRes.PagingCookie;
                        }
                        query.PageInfo.PageNumber = ++page;
                    }
                }
            }
            else
            {
                throw new FaultException<OrganizationServiceFault>(res.Responses[1].Fault, res.Responses[1].Fault.Message);
            }
        }

        /// <summary>
        /// Gets the folder query builder understanding the configuration specified.
        /// </summary>
        /// <param name="loadFolderConfig">The configuration which specified the folder structure.</param>
        /// <returns>A suitable folder query builder.</returns>
        private RootFoldersQueryBuilderBase GetFolderQueryBuilder(ILoadFolderConfiguration loadFolderConfig)
        {
            var cache = new MetadataCache(this.CrmService);
            RootFoldersQueryBuilderBase builder = null;

            // ShowFoldersFrom must have a value; its integer is cast to the option, and any value
            // not handled here throws.
            switch ((ace_documentcontrolconfig.ace_documentcontrolconfigEnums.ace_documentcontrolconfig_ace_showfoldersfrom)loadFolderConfig.ShowFoldersFrom.Value)
            {
                case ace_documentcontrolconfig.ace_documentcontrolconfigEnums.ace_documentcontrolconfig_ace_showfoldersfrom.Entity:
                    builder = new RootFoldersFromEntityQueryBuilder(cache)
                    {
                        LookupLogicalName = loadFolderConfig.FolderLookupLogicalName,
                        HasParentFolder = loadFolderConfig.ParentConfigurationId != null,
                        FolderPath = loadFolderConfig.FolderPath
                    };

                    break;
                case ace_documentcontrolconfig.ace_documentcontrolconfigEnums.ace_documentcontrolconfig_ace_showfoldersfrom.ReferencedEntity:
                    string parentLookup = null;
                    // The parent lookup applies only when the referenced entity differs from the
                    // entity itself, compared without case; otherwise it stays null.
                    if (loadFolderConfig.ReferencedEntityLogicalName != null && !string.Equals(loadFolderConfig.ReferencedEntityLogicalName, loadFolderConfig.EntityLogicalName, StringComparison.OrdinalIgnoreCase))
                    {
                        parentLookup = loadFolderConfig.ParentEntityLookupLogicalName;
                    }

                    builder = new RootFoldersFromReferencedEntityQueryBuilder(cache)
                    {
                        LookupLogicalName = loadFolderConfig.FolderLookupLogicalName,
                        HasParentFolder = loadFolderConfig.ParentConfigurationId != null,
                        ParentEntityLookupLogicalName = parentLookup,
                        FolderPath = loadFolderConfig.FolderPath
                    };

                    break;
                case ace_documentcontrolconfig.ace_documentcontrolconfigEnums.ace_documentcontrolconfig_ace_showfoldersfrom.FolderIDAttribute:
                    builder = new RootFoldersFromFolderIdAttributeQueryBuilder(cache)
                    {
                        RootFolderIdAttributeLogicalName = loadFolderConfig.RootFolderIdAttributeLogicalName
                    };

                    break;
                default:
                    throw new ApplicationException(Strings.ErrorUnknownConfiguration);
            }

            return builder;
        }

        /// <summary>
        /// Fills the additional attributes stored in the resulting dictionaries to the corresponding folder instances.
        /// </summary>
        /// <param name="entity">The folder instance.</param>
        /// <param name="docCounts">The dictionary with the document count attributes.</param>
        /// <param name="archivedDocCounts">The dictionary with the archived document count attributes.</param>
        /// <param name="subFolderCounts">The dictionary with the sub folder count attributes.</param>
        private static void FillFolderAttributes(Entity entity, Dictionary<Guid, AliasedValue> docCounts,
            Dictionary<Guid, AliasedValue> archivedDocCounts,
            Dictionary<Guid, AliasedValue> subFolderCounts)
        {
            // A folder missing from a dictionary gets no count attribute at all rather than a
            // zero; readers must treat an absent attribute as no data.
            AliasedValue resultCount = null;
            if (docCounts.TryGetValue(entity.Id, out resultCount))
            {
                entity.Attributes["ace_document_count"] = resultCount;
            }

            AliasedValue archivedResultCount = null;
            if (archivedDocCounts.TryGetValue(entity.Id, out archivedResultCount))
            {
                entity.Attributes["ace_archivedocument_count"] = archivedResultCount;
            }

            // Null means subfolder counts were not loaded for this call, which is what
            // ExecuteGetFolderStructure passes.
            if (subFolderCounts != null)
            {
                AliasedValue folderResultCount = null;
                if (subFolderCounts.TryGetValue(entity.Id, out folderResultCount))
                {
                    entity.Attributes["ace_subfolder_count"] = folderResultCount;
                }
            }
        }

        /// <summary>
        /// Builds the folder entity containing the specified name and additional folder attributes.
        /// </summary>
        /// <param name="name">The name of the folder.</param>
        /// <param name="additionalAttributes">The optional additional folder attributes.</param>
        /// <returns>The folder entity ready to persist.</returns>
        private static Entity BuildFolderEntity(string name, AttributeCollection additionalAttributes)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            // Names are stored trimmed; a name of only whitespace is rejected like null.
            name = name.Trim();
            if (name.Length == 0)
            {
                throw new ArgumentNullException("name");
            }

            // A caller may fix the new folder's ID by passing a Guid under ace_folderid; otherwise
            // a new one is generated.
            var id = GetIdFromAttributes(additionalAttributes);
            var folder = new Entity("ace_folder");
            folder.Id = id;

            if (additionalAttributes != null && additionalAttributes.Count > 0)
            {
                // Added before ace_name so an ace_name among the extra attributes is overwritten
                // by the trimmed name.
                folder.Attributes.AddRange(additionalAttributes);
            }

            folder["ace_name"] = name;
            return folder;
        }

        /// <summary>
        /// Gets the id of the folder entity from the optional additional folder attributes.
        /// </summary>
        /// <param name="additionalAttributes">The optional additional folder attributes.</param>
        /// <returns>A proposal for the new id. Either the unique identifier passed with the entity attributes or a new unique identifier.</returns>
        private static Guid GetIdFromAttributes(AttributeCollection additionalAttributes)
        {
            if (additionalAttributes == null)
            {
                return Guid.NewGuid();
            }

            object id = null;
            // Only a value of type Guid is used; any other type under that key falls back to a new
            // ID.
            if (additionalAttributes.TryGetValue("ace_folderid", out id) && id is Guid)
            {
                return (Guid)id;
            }

            return Guid.NewGuid();
        }

        /// <summary>
        /// Processes the document count response and adds the counts of documents to their folders.
        /// </summary>
        /// <param name="docCountsResponse">The folder count response.</param>
        /// <param name="docCounts">The document counts per folder.</param>
        /// <param name="archivedDocCounts">The archived document counts.</param>
        private static void ProcessDocCountResponse(RetrieveMultipleResponse docCountsResponse, Dictionary<Guid, AliasedValue> docCounts,
            Dictionary<Guid, AliasedValue> archivedDocCounts)
        {
            if (docCountsResponse != null)
            {
                foreach (Entity entity in docCountsResponse.EntityCollection.Entities)
                {
                    // The statecode of the aggregated document decides the bucket: 0 counts as
                    // active, any other value as archived.
                    if (((OptionSetValue)entity.GetAttributeValue<AliasedValue>("statecode").Value).Value == (int)DocumentHelper.ace_documentEnums.ace_document_statecode.Active)
                    {
                        // Keyed on the folder the documents belong to; a later row for the same
                        // folder and state overwrites an earlier one.
                        docCounts[((EntityReference)entity.GetAttributeValue<AliasedValue>("ace_folderid").Value).Id] = entity.GetAttributeValue<AliasedValue>("ace_document_count");
                    }
                    else
                    {
                        archivedDocCounts[((EntityReference)entity.GetAttributeValue<AliasedValue>("ace_folderid").Value).Id] = entity.GetAttributeValue<AliasedValue>("ace_document_count");
                    }
                }
            }
        }

        /// <summary>
        /// Processes the folder count response and adds the counts of subfolders to their parent folders.
        /// </summary>
        /// <param name="folderCountResponse">The folder count response.</param>
        /// <param name="subFolderCounts">The sub folder counts.</param>
        private static void ProcessFolderCountResponse(RetrieveMultipleResponse folderCountResponse, Dictionary<Guid, AliasedValue> subFolderCounts)
        {
            if (folderCountResponse != null)
            {
                foreach (Entity entity in folderCountResponse.EntityCollection.Entities)
                {
                    // Keyed on the parent folder, so the value is the number of children that
                    // parent has.
                    subFolderCounts[((EntityReference)entity.GetAttributeValue<AliasedValue>("ace_parentfolderid").Value).Id] = entity.GetAttributeValue<AliasedValue>("ace_subfolder_count");
                }
            }
        }
    }
}
