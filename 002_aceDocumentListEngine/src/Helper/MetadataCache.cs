/*
 * Caches entity metadata and a server-version flag for an organization service in static state
 * that every MetadataCache instance shares. An instance only supplies the service that fills a
 * miss. GetMetadata looks the name up in a case-insensitive dictionary and, on a miss, asks the
 * service for that entity's metadata and stores it. IsCrm2011 queries the server version once
 * under a lock and keeps the answer for the process.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

using Microsoft.Xrm.Sdk;
using MSCRM = Microsoft.Xrm.Sdk;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;

namespace ace.DocumentList.Engine.Helper
{
    /// <summary>
    /// metadata query 결과를 cache하기 위한 클래스
    /// </summary>
    public sealed class MetadataCache
    {
        private readonly static object _syncObj;
        /// <summary>
        /// Null until first read and never reset afterwards, so the version reported by the service
        /// of whichever instance reads it first holds for every instance.
        /// </summary>
        private static Boolean? _isCrm2011;

        /// <summary>
        /// Keys compare ordinally ignoring case, so "Account" and "account" share one entry;
        /// entries are never removed.
        /// </summary>
        private static ConcurrentDictionary<string, EntityMetadata> _cache;

        private IOrganizationService _crmService;

        static MetadataCache()
        {
            _cache = new ConcurrentDictionary<string, EntityMetadata>(StringComparer.OrdinalIgnoreCase);
            _syncObj = new object();
        }

        public MetadataCache(IOrganizationService crmService)
        {
            // A null service is rejected at construction, so both lookups can call the service
            // without checking it.
            if (crmService == null) { throw new ArgumentNullException(); }
            this._crmService = crmService;
        }

        internal bool IsCrm2011
        {
            get
            {
                if (!_isCrm2011.HasValue)
                {
                    lock (_syncObj)
                    {
                        if (!_isCrm2011.HasValue)
                        {
                            RetrieveVersionRequest versionRequest = new RetrieveVersionRequest();
                            RetrieveVersionResponse response =
                                (RetrieveVersionResponse)this._crmService.Execute(versionRequest);
                            // True only when the reported version string starts with "5."; for
                            // example "5.0.1" gives true and "9.2.1" gives false.
                            _isCrm2011 = response.Version.StartsWith("5.");
                        }
                    }
                }

                return _isCrm2011.Value;
            }
        }

        /// <summary>
        /// EntityMetadata 인스턴스를 반환한다.
        /// </summary>
        /// <param name="entityLogicalName">DB테이블 논리명</param>
        /// <returns>EntityMetadata 인스턴스</returns>
        public EntityMetadata GetMetadata(string entityLogicalName)
        {
            if (String.IsNullOrEmpty(entityLogicalName))
            {
                throw new ArgumentNullException("entityLogicalName");
            }

            // Unlike IsCrm2011, this shared dictionary is read and written without the lock; it is
            // a concurrent one, so concurrent callers may both query the service, and the last
            // write wins.
            EntityMetadata entityMeta = null;
            if (!_cache.TryGetValue(entityLogicalName, out entityMeta))
            {
                entityMeta = GetMetadataFromService(entityLogicalName);
                _cache[entityLogicalName] = entityMeta;
            }

            return entityMeta;
        }
        private EntityMetadata GetMetadataFromService(string entityLogicalName)
        {
            RetrieveEntityRequest queryReq = new RetrieveEntityRequest();
            // Asks for entity-level metadata only, so the cached EntityMetadata carries no
            // attribute or relationship details.
            queryReq.EntityFilters = EntityFilters.Entity;
            queryReq.LogicalName = entityLogicalName;

            return ((RetrieveEntityResponse)this._crmService.Execute(queryReq)).EntityMetadata;
        }
    }
}
