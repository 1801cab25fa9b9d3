/*
 * Fetches configuration by executing custom ace_get*configuration request messages through the
 * organization service and turns the returned records into engine models. Flat list iteration is
 * the exception: it queries ace_documentcontrolconfig directly. Every store configuration passes
 * through ToStoreConfiguration, which settles the store type and turns a missing record into null.
 */
namespace ace.DocumentList.Engine.Repositories
{
    using System;
    using System.Collections.Generic;
    using ace.DocumentList.Engine.Messages;
    using ace.DocumentList.Engine.Models;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;

    /// <summary>
    /// Reads the store, control and ICAP configuration through the ace_get*configuration messages
    /// that the CRM server answers.
    /// A store configuration comes back as an entity (the ace_documentconfig record) holding
    /// ace_dbstoreconnectionstring; its store type is its ace_storetype value, else the type asked
    /// for, else its ace_defaultstore value, else 0 (option set values or integers).
    /// </summary>
    internal class ConfigRepository : BaseRepository, IConfigRepository
    {
        public ConfigRepository(IOrganizationService crmService)
            : base(crmService)
        {
        }

        public ControlConfiguration GetControlConfiguration(string entityLogicalName, string controlId = null)
        {
            var request = new ace_getcontrolconfigurationRequest() { entitylogicalname = entityLogicalName };
            // controlid is left unset when no control id is given.
            if (controlId != null)
            {
                request.controlid = controlId;
            }

            var configuration = ((ace_getcontrolconfigurationResponse)this.CrmService.Execute(request)).configuration;
            // A missing record yields null rather than an empty configuration.
            return configuration != null ? new ControlConfiguration(configuration) : null;
        }

        public StoreConfiguration GetDefaultStoreConfiguration()
        {
            var response = (ace_getdefaultstoreconfigurationResponse)this.CrmService.Execute(new ace_getdefaultstoreconfigurationRequest());
            // No type was asked for, so the record's own fields decide the type.
            return ToStoreConfiguration(response.configuration, null);
        }

        public StoreConfiguration GetStoreConfiguration(int storeType)
        {
            var response = (ace_getstoreconfigurationResponse)this.CrmService.Execute(new ace_getstoreconfigurationRequest() { storetype = storeType });
            // The type asked for is used when the record carries no ace_storetype.
            return ToStoreConfiguration(response.configuration, storeType);
        }

        public StoreConfiguration GetStoreConfigurationByFolderId(Guid? folderId)
        {
            // A null folder id is sent as a null folderid.
            var request = new ace_getstoreconfigurationbyfolderidRequest() { folderid = folderId?.ToString() };
            var response = (ace_getstoreconfigurationbyfolderidResponse)this.CrmService.Execute(request);
            return ToStoreConfiguration(response.configuration, null);
        }

        public StoreConfiguration GetStoreConfigurationByDocumentId(Guid documentId)
        {
            var request = new ace_getstoreconfigurationbydocumentidRequest() { documentid = documentId.ToString() };
            var response = (ace_getstoreconfigurationbydocumentidResponse)this.CrmService.Execute(request);
            return ToStoreConfiguration(response.configuration, null);
        }

        public Dictionary<int, StoreConfiguration> GetStoreConfigurations()
        {
            var response = (ace_getstoreconfigurationsResponse)this.CrmService.Execute(new ace_getstoreconfigurationsRequest());
            var result = new Dictionary<int, StoreConfiguration>();
            if (response.configurations != null)
            {
                foreach (Entity configuration in response.configurations.Entities)
                {
                    StoreConfiguration store = ToStoreConfiguration(configuration, null);
                    // Keyed by store type, so a later record of the same type replaces an earlier
                    // one.
                    result[store.StoreType] = store;
                }
            }

            return result;
        }

        /// <summary>
        /// The control configurations that share the given flat list configuration.
        /// </summary>
        public IEnumerable<Entity> IterateFlatListConfig(Guid flatListConfigId)
        {
            // Only active control configurations are returned.
            return new QueryExpression(ace_documentcontrolconfig.EntityLogicalName)
                .SelectAll()
                .Where(ace_documentcontrolconfig.AttrNames.ace_flatlistconfigid, ConditionOperator.Equal, flatListConfigId)
                .Where(ace_documentcontrolconfig.AttrNames.statecode, ConditionOperator.Equal, (int)ace_documentcontrolconfig.ace_documentcontrolconfigEnums.ace_documentcontrolconfig_statecode.Active)
                .IterateAll(this.CrmService);
        }

        /// <summary>
        /// Scanning is on when the record's ace_icapenabled is true and ace_icapserverurl is set;
        /// without a record it is off.
        /// </summary>
        public ICAPConfiguration GetICAPConfiguration()
        {
            var response = (ace_geticapconfigurationResponse)this.CrmService.Execute(new ace_geticapconfigurationRequest());
            Entity configuration = response.configuration;
            if (configuration == null)
            {
                return new ICAPConfiguration();
            }

            var result = new ICAPConfiguration(configuration.GetAttributeValue<string>(ace_documentconfig.AttrNames.ace_icapserverurl));
            // Both conditions must hold; a missing ace_icapenabled reads as false and turns
            // scanning off.
            result.Enabled = result.Enabled && configuration.GetAttributeValue<bool>(ace_documentconfig.AttrNames.ace_icapenabled);
            return result;
        }

        private static StoreConfiguration ToStoreConfiguration(Entity configuration, int? storeType)
        {
            if (configuration == null)
            {
                return null;
            }

            // Examples: a record without ace_storetype, asked for type 2, gives 2 even when
            // ace_defaultstore is 1. Asked for no type with ace_defaultstore set to 1, it gives 1.
            // With neither, it gives 0.
            int type = GetInt(configuration, "ace_storetype") ?? storeType ?? GetInt(configuration, ace_documentconfig.AttrNames.ace_defaultstore) ?? 0;
            return new StoreConfiguration(type, configuration.GetAttributeValue<string>(ace_documentconfig.AttrNames.ace_dbstoreconnectionstring));
        }

        private static int? GetInt(Entity entity, string attributeName)
        {
            object value = entity.Contains(attributeName) ? entity[attributeName] : null;
            // An OptionSetValue gives its Value and a boxed int gives itself; a missing attribute
            // or any other type gives null.
            return value is OptionSetValue ? ((OptionSetValue)value).Value : value as int?;
        }
    }
}
