// Stand-in for the server side of the document list solution on the CRM server (its plug-ins for
// the custom messages ace.DocumentList.Engine sends), which cannot be had here: each handler
// computes its answer from the records the stand-in holds. Late-bound, so Crm.Stubs needs nothing
// of ace.DocumentList.Engine.
//   store configuration: ace_documentconfig records. The one without ace_storetype is the main
//     record (settings, ICAP); its ace_defaultstore names the default store type. A store type is
//     served by the record with that ace_storetype, the default type also by the main record.
//   control configuration: ace_documentcontrolconfig records by ace_entitylogicalname/ace_controlid.
//   folder structure: template folders are ace_folder records with ace_controlconfigurationid set
//     and no record lookup; ace_createfolderstructure copies their tree for a record.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace ace.Stubs.Crm
{
    /// <summary>
    /// Handlers for the ace_* messages of the document list.
    /// </summary>
    public static class DocumentListMessages
    {
        /// <summary>Registers the handlers on the server's MessageHandlers.</summary>
        public static void Register(CrmServer server)
        {
            var handlers = server.MessageHandlers;
            handlers["ace_getdefaultstoreconfiguration"] = (r, s) => Result("configuration", Store(s, null));
            handlers["ace_getstoreconfiguration"] = (r, s) => Result("configuration", Store(s, (int?)Parameter(r, "storetype")));
            handlers["ace_getstoreconfigurationbyfolderid"] = (r, s) => Result("configuration", StoreOfFolder(s, (string)Parameter(r, "folderid")));
            handlers["ace_getstoreconfigurationbydocumentid"] = (r, s) => Result("configuration", StoreOfDocument(s, (string)Parameter(r, "documentid")));
            handlers["ace_getstoreconfigurations"] = (r, s) => Result("configurations", new EntityCollection(StoreConfigurations(s)));
            handlers["ace_geticapconfiguration"] = (r, s) => Result("configuration", MainConfiguration(StoreConfigurations(s)));
            handlers["ace_getcontrolconfiguration"] = (r, s) => Result("configuration",
                ControlConfigurations(s, (string)Parameter(r, "entitylogicalname"), (string)Parameter(r, "controlid")).FirstOrDefault());
            handlers["ace_unlockdocument"] = UnlockDocument;
            handlers["ace_createfolderstructure"] = CreateFolderStructure;
            handlers["ace_deactivatefolders"] = DeactivateFolders;
        }

        private static object Parameter(OrganizationRequest request, string name)
        {
            return request.Parameters.Contains(name) ? request.Parameters[name] : null;
        }

        private static OrganizationResponse Result(string name, object value)
        {
            var response = new OrganizationResponse();
            response.Results[name] = value;
            return response;
        }

        private static List<Entity> Active(IOrganizationService service, string entityName, params ConditionExpression[] conditions)
        {
            var query = new QueryExpression(entityName) { ColumnSet = new ColumnSet(true) };
            query.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);
            foreach (var condition in conditions)
            {
                query.Criteria.AddCondition(condition);
            }
            query.AddOrder("createdon", OrderType.Ascending);
            return service.RetrieveMultiple(query).Entities.ToList();
        }

        private static int? IntOf(Entity entity, string attribute)
        {
            object value = entity != null && entity.Contains(attribute) ? entity[attribute] : null;
            return value is OptionSetValue ? ((OptionSetValue)value).Value : value as int?;
        }

        private static List<Entity> StoreConfigurations(IOrganizationService service)
        {
            return Active(service, "ace_documentconfig");
        }

        private static Entity MainConfiguration(List<Entity> configurations)
        {
            return configurations.FirstOrDefault(c => IntOf(c, "ace_storetype") == null) ?? configurations.FirstOrDefault();
        }

        /// <summary>The record serving the store type (null: the default store), or null.</summary>
        private static Entity Store(IOrganizationService service, int? storeType)
        {
            var configurations = StoreConfigurations(service);
            var main = MainConfiguration(configurations);
            int defaultType = IntOf(main, "ace_defaultstore") ?? 0;
            int type = storeType ?? defaultType;
            return configurations.FirstOrDefault(c => IntOf(c, "ace_storetype") == type)
                ?? (type == defaultType && IntOf(main, "ace_storetype") == null ? main : null);
        }

        /// <summary>A folder's store is its own ace_storetype, else its parent's; at the top the default store.</summary>
        private static Entity StoreOfFolder(IOrganizationService service, string folderId)
        {
            Guid id;
            if (!Guid.TryParse(folderId, out id))
            {
                return Store(service, null);
            }
            for (var seen = new HashSet<Guid>(); seen.Add(id);)
            {
                var folder = Find(service, "ace_folder", id);
                if (folder == null)
                {
                    return null;
                }
                var type = IntOf(folder, "ace_storetype");
                var parent = folder.GetAttributeValue<EntityReference>("ace_parentfolderid");
                if (type != null || parent == null)
                {
                    return Store(service, type);
                }
                id = parent.Id;
            }
            return null;
        }

        /// <summary>A document without ace_storetype lies in the default store.</summary>
        private static Entity StoreOfDocument(IOrganizationService service, string documentId)
        {
            Guid id;
            var document = Guid.TryParse(documentId, out id) ? Find(service, "ace_document", id) : null;
            return document == null ? null : Store(service, IntOf(document, "ace_storetype"));
        }

        private static Entity Find(IOrganizationService service, string entityName, Guid id)
        {
            var query = new QueryExpression(entityName) { ColumnSet = new ColumnSet(true) };
            query.Criteria.AddCondition(entityName + "id", ConditionOperator.Equal, id);
            return service.RetrieveMultiple(query).Entities.FirstOrDefault();
        }

        private static IEnumerable<Entity> ControlConfigurations(IOrganizationService service, string entityName, string controlId)
        {
            return Active(service, "ace_documentcontrolconfig", new ConditionExpression("ace_entitylogicalname", ConditionOperator.Equal, entityName))
                .Where(c => controlId == null || string.Equals(c.GetAttributeValue<string>("ace_controlid"), controlId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Removes every lock of the document, whoever holds it.</summary>
        private static OrganizationResponse UnlockDocument(OrganizationRequest request, IOrganizationService service)
        {
            var document = (EntityReference)request.Parameters["document"];
            var query = new QueryExpression("ace_lockinfo");
            query.Criteria.AddCondition("ace_documentid", ConditionOperator.Equal, document.Id);
            foreach (var lockInfo in service.RetrieveMultiple(query).Entities)
            {
                service.Delete("ace_lockinfo", lockInfo.Id);
            }
            return Result("success", true);
        }

        /// <summary>
        /// Copies the template folder trees of the record's control configurations under the record
        /// (through the configuration's folder lookup); a root folder of the same name that the
        /// record already has is left as it is. Answers the root folders created.
        /// </summary>
        private static OrganizationResponse CreateFolderStructure(OrganizationRequest request, IOrganizationService service)
        {
            var record = (EntityReference)request.Parameters["referencedentity"];
            var created = new EntityCollection();
            foreach (var configuration in ControlConfigurations(service, record.LogicalName, null))
            {
                var lookup = configuration.GetAttributeValue<string>("ace_folderlookuplogicalname");
                if (string.IsNullOrEmpty(lookup))
                {
                    continue;
                }
                var templates = Active(service, "ace_folder", new ConditionExpression("ace_controlconfigurationid", ConditionOperator.Equal, configuration.Id))
                    .Where(f => !f.Contains(lookup)).ToList();
                foreach (var template in templates.Where(f => !f.Contains("ace_parentfolderid")))
                {
                    var existing = Active(service, "ace_folder",
                        new ConditionExpression(lookup, ConditionOperator.Equal, record.Id),
                        new ConditionExpression("ace_parentfolderid", ConditionOperator.Null),
                        new ConditionExpression("ace_name", ConditionOperator.Equal, template.GetAttributeValue<string>("ace_name")));
                    if (existing.Count == 0)
                    {
                        created.Entities.Add(CopyFolder(service, template, templates, null, lookup, record));
                    }
                }
            }
            return Result("createdfolders", created);
        }

        private static Entity CopyFolder(IOrganizationService service, Entity template, List<Entity> templates, EntityReference parent, string lookup, EntityReference record)
        {
            var folder = new Entity("ace_folder");
            folder["ace_name"] = template.GetAttributeValue<string>("ace_name");
            folder[lookup] = record;
            folder["ace_parentfolderid"] = parent;
            folder["ace_storetype"] = template.GetAttributeValue<OptionSetValue>("ace_storetype");
            folder.Id = service.Create(folder);
            foreach (var child in templates.Where(f => f.GetAttributeValue<EntityReference>("ace_parentfolderid")?.Id == template.Id))
            {
                CopyFolder(service, child, templates, folder.ToEntityReference(), lookup, record);
            }
            return folder;
        }

        /// <summary>Sets the starting folder and all folders below it inactive; answers them.</summary>
        private static OrganizationResponse DeactivateFolders(OrganizationRequest request, IOrganizationService service)
        {
            var start = (EntityReference)request.Parameters["startingfolder"];
            var processed = new EntityCollection();
            var pending = new Queue<Guid>(new[] { start.Id });
            while (pending.Count > 0)
            {
                var id = pending.Dequeue();
                var folder = new Entity("ace_folder", id) { ["statecode"] = new OptionSetValue(1), ["statuscode"] = new OptionSetValue(2) };
                service.Update(folder);
                processed.Entities.Add(folder);
                var children = new QueryExpression("ace_folder");
                children.Criteria.AddCondition("ace_parentfolderid", ConditionOperator.Equal, id);
                foreach (var child in service.RetrieveMultiple(children).Entities)
                {
                    pending.Enqueue(child.Id);
                }
            }
            return Result("processedfolders", processed);
        }
    }
}
