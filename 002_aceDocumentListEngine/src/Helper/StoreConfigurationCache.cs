/*
 * Caches store configurations loaded through a ConfigRepository, per instance, in two concurrent
 * dictionaries: one keyed by store type and one keyed by a document or folder Guid. Each lookup
 * reads its dictionary without locking, then checks again under the instance lock before querying
 * the repository, so for any key at most one query runs at a time. Every configuration found by id
 * or as the default is also written into the by-type dictionary, so a later GetStoreConfiguration
 * call for that type needs no query. A folder lookup with no folder id falls back to the default
 * store.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

using Microsoft.Xrm.Sdk;
using MSCRM = Microsoft.Xrm.Sdk;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;

using ace.DocumentList.Engine.Repositories;
using ace.DocumentList.Engine.Models;

namespace ace.DocumentList.Engine.Helper
{
    /// <summary>
    /// store configuration을 cache하기 위한 클래스
    /// </summary>
    internal sealed class StoreConfigurationCache : IDisposable
    {
        /// <summary>
        /// A single lock per instance covers every fill path, so a slow repository call for one key
        /// also holds up misses for every other key and for the default store.
        /// </summary>
        private readonly object _syncObj;

        private IOrganizationService _crmService;
        private IConfigRepository _cfgRepository;
        /// <summary>
        /// Null means not loaded yet; when the repository returns null it stays null, so the query
        /// is repeated on each call until a default store exists.
        /// </summary>
        private StoreConfiguration _defaultStore;

        private ConcurrentDictionary<int, StoreConfiguration> _storesByType;
        /// <summary>
        /// Document ids and folder ids share this one dictionary. A null result is stored as well,
        /// so an id without a configuration is queried only once.
        /// </summary>
        private ConcurrentDictionary<Guid, StoreConfiguration> _storesById;

        /// <summary>
        /// StoreConfigurationCache 인스턴스를 생성한다.
        /// </summary>
        /// <param name="crmService">유효한 IOrganizationService 객체</param>
        public StoreConfigurationCache(IOrganizationService crmService)
        {
            this._syncObj = new object();

            this._crmService = crmService;
            this._cfgRepository = new ConfigRepository(this._crmService);
            this._defaultStore = null;

            this._storesById = new ConcurrentDictionary<Guid, StoreConfiguration>();
            this._storesByType = new ConcurrentDictionary<int, StoreConfiguration>();
        }

        /// <summary>
        /// 기본 저장소 설정정보를 조회한다.
        /// </summary>
        /// <returns>StoreConfiguration 인스턴스. 존재하지 않을 경우 null.</returns>
        public StoreConfiguration GetDefaultStoreConfiguration()
        {
            if (this._defaultStore == null)
            {
                lock (this._syncObj)
                {
                    if (this._defaultStore == null)
                    {
                        this._defaultStore = this._cfgRepository.GetDefaultStoreConfiguration();
                        if (this._defaultStore != null)
                        {
                            // Seeding the by-type cache lets GetStoreConfiguration return the
                            // default store for its type without a query.
                            this._storesByType[this._defaultStore.StoreType] = this._defaultStore;
                        }
                    }
                }
            }

            return this._defaultStore;
        }

        /// <summary>
        /// 지정된 Type의 저장소 설정정보를 반환한다.
        /// </summary>
        /// <param name="storeType">저장소 Type</param>
        /// <returns>StoreConfiguration 인스턴스. 존재하지 않을 경우 null.</returns>
        public StoreConfiguration GetStoreConfiguration(int storeType)
        {
            StoreConfiguration retVal = null;
            // The unlocked TryGetValue may overlap a locked write from another thread, which the
            // concurrent dictionaries allow; the second check inside the lock prevents duplicate
            // queries.
            if (!(this._storesByType.TryGetValue(storeType, out retVal)))
            {
                lock (this._syncObj)
                {
                    if (!(this._storesByType.TryGetValue(storeType, out retVal)))
                    {
                        retVal = this._cfgRepository.GetStoreConfiguration(storeType);
                        // A null result is cached too, so an unknown store type is queried only
                        // once.
                        this._storesByType[storeType] = retVal;
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// 지정된 Document를 활용할 수 있는 저장소 설정정보를 반환한다.
        /// </summary>
        /// <param name="documentId">Document GUID</param>
        /// <returns>StoreConfiguration 인스턴스.</returns>
        public StoreConfiguration GetStoreConfigurationByDocumentId(Guid documentId)
        {
            StoreConfiguration retVal = null;
            if (!(this._storesById.TryGetValue(documentId, out retVal)))
            {
                lock (this._syncObj)
                {
                    if (!(this._storesById.TryGetValue(documentId, out retVal)))
                    {
                        retVal = this._cfgRepository.GetStoreConfigurationByDocumentId(documentId);
                        this._storesById[documentId] = retVal;
                        if (retVal != null)
                        {
                            // A store found by id replaces any entry for its type, so the by-type
                            // cache holds the configuration loaded most recently for each type.
                            this._storesByType[retVal.StoreType] = retVal;
                        }
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// 지정된 Folder에 있는 Document들을 활용할 수 있는 저장소 설정정보를 반환한다.
        /// </summary>
        /// <param name="folderId">Folder GUID. Root Folder일 경우 null</param>
        /// <returns>StoreConfiguration 인스턴스.</returns>
        public StoreConfiguration GetStoreConfigurationByFolderId(Guid? folderId)
        {
            StoreConfiguration retVal = null;
            if (folderId.HasValue)
            {
                if (!(this._storesById.TryGetValue(folderId.Value, out retVal)))
                {
                    lock (this._syncObj)
                    {
                        if (!(this._storesById.TryGetValue(folderId.Value, out retVal)))
                        {
                            retVal = this._cfgRepository.GetStoreConfigurationByFolderId(folderId);
                            this._storesById[folderId.Value] = retVal;
                            if (retVal != null)
                            {
                                this._storesByType[retVal.StoreType] = retVal;
                            }
                        }
                    }
                }
            }
            else 
            {
                // The root folder, given as a null id, uses the default store, which is never
                // added to the by-id cache.
                retVal = GetDefaultStoreConfiguration();
            }

            return retVal;
        }

        #region IDisposable 멤버

        /// <summary>
        /// Only drops the references; cached configurations stay readable, but a later miss has no
        /// repository to query.
        /// </summary>
        public void Dispose()
        {
            this._cfgRepository = null;
            this._crmService = null;
        }

        #endregion
    }
}
