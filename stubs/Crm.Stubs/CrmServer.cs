// Stand-in for the Dynamics CRM server's organization (which cannot be had here): its records, its
// users, the metadata it reports, the rights shared on records and the custom messages (ace_*) it
// answers, all held in memory. OrganizationService is the web service in front of it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Metadata;

namespace ace.Stubs.Crm
{
    /// <summary>
    /// An in-memory CRM organization. Records are kept as copies; no caller shares a reference with
    /// what is stored.
    /// </summary>
    public class CrmServer
    {
        private static readonly object _currentSync = new object();
        private static CrmServer _current;

        internal readonly object SyncRoot = new object();
        internal Dictionary<string, Dictionary<Guid, Entity>> Tables = new Dictionary<string, Dictionary<Guid, Entity>>();
        internal Dictionary<Tuple<Guid, Guid>, AccessRights> Access = new Dictionary<Tuple<Guid, Guid>, AccessRights>();
        private readonly Dictionary<string, EntityMetadata> _entityMetadata = new Dictionary<string, EntityMetadata>();
        private readonly Dictionary<string, AttributeMetadata> _attributeMetadata = new Dictionary<string, AttributeMetadata>();
        private readonly Dictionary<Assembly, Dictionary<string, Type>> _proxyTypes = new Dictionary<Assembly, Dictionary<string, Type>>();

        /// <summary>
        /// Creates an organization with its root business unit, the SYSTEM user and one calling user.
        /// </summary>
        public CrmServer()
        {
            OrganizationId = Guid.NewGuid();
            OrganizationName = "StandIn";
            Version = "9.0.0.0";
            MessageHandlers = new Dictionary<string, Func<OrganizationRequest, IOrganizationService, OrganizationResponse>>(StringComparer.OrdinalIgnoreCase);

            BusinessUnitId = Guid.NewGuid();
            var unit = new Entity("businessunit", BusinessUnitId);
            unit["businessunitid"] = BusinessUnitId;
            unit["name"] = OrganizationName;
            unit["statecode"] = new OptionSetValue(0);
            Table("businessunit")[BusinessUnitId] = unit;

            SystemUserId = AddUser("SYSTEM", "SYSTEM");
            CallingUserId = AddUser("Stand-in User", "STANDIN\\user");
        }

        /// <summary>
        /// The organization a parameterless OrganizationServiceFactory (the type named in the
        /// configuration) works on; created on first use.
        /// </summary>
        public static CrmServer Current
        {
            get
            {
                lock (_currentSync)
                {
                    return _current ?? (_current = new CrmServer());
                }
            }
            set
            {
                lock (_currentSync)
                {
                    _current = value;
                }
            }
        }

        public Guid OrganizationId { get; private set; }
        public string OrganizationName { get; set; }
        public Guid BusinessUnitId { get; private set; }

        /// <summary>The SYSTEM user: services created for a null user id run as this user.</summary>
        public Guid SystemUserId { get; private set; }

        /// <summary>The user services run as when no other user is named (Guid.Empty).</summary>
        public Guid CallingUserId { get; set; }

        /// <summary>The version RetrieveVersion reports.</summary>
        public string Version { get; set; }

        /// <summary>
        /// Handlers for messages the server answers beyond the built-in ones (the ace_* messages),
        /// by request name. A handler gets the request and the calling user's service.
        /// </summary>
        public IDictionary<string, Func<OrganizationRequest, IOrganizationService, OrganizationResponse>> MessageHandlers { get; private set; }

        /// <summary>Adds a systemuser record in the root business unit and returns its id.</summary>
        public Guid AddUser(string fullName, string domainName)
        {
            var id = Guid.NewGuid();
            var user = new Entity("systemuser", id);
            user["systemuserid"] = id;
            user["fullname"] = fullName;
            user["domainname"] = domainName;
            user["businessunitid"] = new EntityReference("businessunit", BusinessUnitId);
            user["isdisabled"] = false;
            user["statecode"] = new OptionSetValue(0);
            lock (SyncRoot)
            {
                Table("systemuser")[id] = user;
            }
            return id;
        }

        /// <summary>Returns a service that runs as the given user (null: SYSTEM, empty: the calling user).</summary>
        public IOrganizationService CreateService(Guid? userId = null)
        {
            return new OrganizationServiceFactory(this).CreateOrganizationService(userId ?? Guid.Empty);
        }

        /// <summary>Stores a copy of the record as the calling user would create it; returns its id.</summary>
        public Guid Add(Entity record)
        {
            return CreateService().Create(record);
        }

        /// <summary>A copy of the stored record with all its attributes, or null.</summary>
        public Entity Get(string entityName, Guid id)
        {
            lock (SyncRoot)
            {
                Entity stored;
                return Table(entityName).TryGetValue(id, out stored) ? Copy.Entity(stored) : null;
            }
        }

        /// <summary>Copies of all stored records of one entity.</summary>
        public List<Entity> GetAll(string entityName)
        {
            lock (SyncRoot)
            {
                return Table(entityName).Values.Select(Copy.Entity).ToList();
            }
        }

        /// <summary>The rights shared with the principal on the record (ModifyAccess).</summary>
        public AccessRights GetAccess(EntityReference record, EntityReference principal)
        {
            lock (SyncRoot)
            {
                AccessRights rights;
                return Access.TryGetValue(Tuple.Create(record.Id, principal.Id), out rights) ? rights : AccessRights.None;
            }
        }

        /// <summary>Registers the metadata RetrieveEntity reports for an entity.</summary>
        public EntityMetadata AddEntityMetadata(string logicalName, string displayName, bool isActivity = false)
        {
            var metadata = new EntityMetadata { LogicalName = logicalName, SchemaName = logicalName, DisplayName = Label(displayName), IsActivity = isActivity };
            SetInternal(metadata, "PrimaryIdAttribute", isActivity ? "activityid" : logicalName + "id");
            lock (SyncRoot)
            {
                _entityMetadata[logicalName] = metadata;
            }
            return metadata;
        }

        /// <summary>Registers the metadata RetrieveAttribute reports for an attribute of an entity.</summary>
        public T AddAttributeMetadata<T>(string entityName, string logicalName, string displayName, T metadata) where T : AttributeMetadata
        {
            metadata.LogicalName = logicalName;
            metadata.SchemaName = logicalName;
            metadata.DisplayName = Label(displayName);
            SetInternal(metadata, "EntityLogicalName", entityName);
            lock (SyncRoot)
            {
                _attributeMetadata[entityName + "." + logicalName] = metadata;
            }
            return metadata;
        }

        /// <summary>Registers an option set (picklist) attribute with its options (value, label).</summary>
        public PicklistAttributeMetadata AddOptionSetAttribute(string entityName, string logicalName, string displayName, IDictionary<int, string> options)
        {
            var optionSet = new OptionSetMetadata();
            foreach (var option in options)
            {
                optionSet.Options.Add(new OptionMetadata(Label(option.Value), option.Key));
            }
            return AddAttributeMetadata(entityName, logicalName, displayName, new PicklistAttributeMetadata { OptionSet = optionSet });
        }

        /// <summary>Registers a two-option (boolean) attribute with the labels of false and true.</summary>
        public BooleanAttributeMetadata AddBooleanAttribute(string entityName, string logicalName, string displayName, string falseLabel, string trueLabel)
        {
            var optionSet = new BooleanOptionSetMetadata(new OptionMetadata(Label(trueLabel), 1), new OptionMetadata(Label(falseLabel), 0));
            return AddAttributeMetadata(entityName, logicalName, displayName, new BooleanAttributeMetadata { OptionSet = optionSet });
        }

        /// <summary>A label in the user's language (1033).</summary>
        public static Label Label(string text)
        {
            var localized = new LocalizedLabel(text, 1033);
            return new Label(localized, new[] { localized });
        }

        internal Dictionary<Guid, Entity> Table(string entityName)
        {
            Dictionary<Guid, Entity> table;
            if (!Tables.TryGetValue(entityName, out table))
            {
                table = new Dictionary<Guid, Entity>();
                Tables[entityName] = table;
            }
            return table;
        }

        /// <summary>
        /// Metadata of an entity: the registered one, else a plain one for an entity the server
        /// holds records or attribute metadata of; unknown entities give a fault as on the server.
        /// </summary>
        internal EntityMetadata GetEntityMetadata(string logicalName)
        {
            EntityMetadata metadata;
            if (_entityMetadata.TryGetValue(logicalName, out metadata))
            {
                return metadata;
            }
            Dictionary<Guid, Entity> records;
            if ((Tables.TryGetValue(logicalName, out records) && records.Count > 0) || _attributeMetadata.Keys.Any(k => k.StartsWith(logicalName + ".", StringComparison.Ordinal)))
            {
                metadata = new EntityMetadata { LogicalName = logicalName, SchemaName = logicalName, IsActivity = false };
                SetInternal(metadata, "PrimaryIdAttribute", logicalName + "id");
                return metadata;
            }
            throw Fault(-2147217150, string.Format("Could not find an entity with name {0}", logicalName));
        }

        internal AttributeMetadata GetAttributeMetadata(string entityName, string logicalName)
        {
            AttributeMetadata metadata;
            if (!_attributeMetadata.TryGetValue(entityName + "." + logicalName, out metadata))
            {
                throw Fault(-2147217149, string.Format("Could not find attribute {0} of entity {1}", logicalName, entityName));
            }
            return metadata;
        }

        /// <summary>The early-bound class registered for an entity or a response name, or null.</summary>
        internal Type FindProxyType(string name, bool response, Assembly alsoIn)
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && a.IsDefined(typeof(ProxyTypesAssemblyAttribute), false));
            if (alsoIn != null)
            {
                assemblies = new[] { alsoIn }.Concat(assemblies);
            }

            foreach (var assembly in assemblies)
            {
                Type type;
                if (ProxyTypesOf(assembly).TryGetValue((response ? "response:" : "entity:") + name, out type))
                {
                    return type;
                }
            }
            return null;
        }

        /// <summary>
        /// Hands a copied record out as the server does: its lookups carry the referenced record's
        /// name, and it comes as its early-bound class when an assembly marked ProxyTypesAssembly holds one.
        /// </summary>
        internal Entity Output(Entity entity)
        {
            foreach (var value in entity.Attributes.Values)
            {
                var reference = value as EntityReference ?? (value as AliasedValue)?.Value as EntityReference;
                Dictionary<Guid, Entity> table;
                Entity target;
                if (reference != null && reference.LogicalName != null && Tables.TryGetValue(reference.LogicalName, out table) && table.TryGetValue(reference.Id, out target))
                {
                    // The primary name attribute by the platform's naming: fullname, name or <prefix>_name.
                    var name = new[] { "fullname", "name", reference.LogicalName.Split('_')[0] + "_name" }.FirstOrDefault(target.Attributes.ContainsKey);
                    reference.Name = name == null ? reference.Name : target.GetAttributeValue<string>(name);
                }
            }
            return ToProxyType(entity);
        }

        private Entity ToProxyType(Entity entity)
        {
            var type = FindProxyType(entity.LogicalName, false, null);
            if (type == null || type == entity.GetType())
            {
                return entity;
            }
            var typed = (Entity)Activator.CreateInstance(type);
            typed.LogicalName = entity.LogicalName;
            typed.Id = entity.Id;
            typed.Attributes = entity.Attributes;
            return typed;
        }

        /// <summary>Early-bound entity and response classes of an assembly, by kind and name.</summary>
        private Dictionary<string, Type> ProxyTypesOf(Assembly assembly)
        {
            Dictionary<string, Type> types;
            if (!_proxyTypes.TryGetValue(assembly, out types))
            {
                types = new Dictionary<string, Type>();
                Type[] all;
                try
                {
                    all = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    all = ex.Types.Where(t => t != null).ToArray();
                }

                foreach (var type in all.Where(t => !t.IsAbstract))
                {
                    var entity = type.GetCustomAttribute<EntityLogicalNameAttribute>();
                    if (entity != null && typeof(Entity).IsAssignableFrom(type))
                    {
                        types["entity:" + entity.LogicalName] = type;
                    }
                    var response = type.GetCustomAttribute<ResponseProxyAttribute>();
                    if (response != null && typeof(OrganizationResponse).IsAssignableFrom(type))
                    {
                        types["response:" + response.Name] = type;
                    }
                }
                _proxyTypes[assembly] = types;
            }
            return types;
        }

        internal static FaultException<OrganizationServiceFault> Fault(int errorCode, string message)
        {
            var fault = new OrganizationServiceFault { ErrorCode = errorCode, Message = message };
            return new FaultException<OrganizationServiceFault>(fault, new FaultReason(message));
        }

        private static void SetInternal(object target, string property, object value)
        {
            target.GetType().GetProperty(property).GetSetMethod(true).Invoke(target, new[] { value });
        }
    }
}
