/*
 * Reads configuration models: control settings per entity, ICAP settings, flat list config
 * entities, and store settings, which resolve as the default, by int store type, by folder, by
 * document, or all at once keyed by int.
 */
using ace.DocumentList.Engine.Models;
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;

namespace ace.DocumentList.Engine.Repositories
{
    public interface IConfigRepository
    {
        ControlConfiguration GetControlConfiguration(string entityLogicalName, string controlId = null);
        StoreConfiguration GetDefaultStoreConfiguration();
        StoreConfiguration GetStoreConfiguration(int storeType);
        StoreConfiguration GetStoreConfigurationByFolderId(Guid? folderId);
        StoreConfiguration GetStoreConfigurationByDocumentId(Guid documentId);
        Dictionary<int, StoreConfiguration> GetStoreConfigurations();
        IEnumerable<Entity> IterateFlatListConfig(Guid flatListConfigId);
        ICAPConfiguration GetICAPConfiguration();
    }
}
