// Part of the CRM server stand-in: copies records and attribute values the way the trip over the
// wire does, so the server and its callers never share an object.
using System.Linq;
using Microsoft.Xrm.Sdk;

namespace ace.Stubs.Crm
{
    /// <summary>
    /// Entity and Value recurse into each other, so nested records, entity collections and aliased
    /// values are copied throughout, while a value of any type not listed is returned unchanged.
    /// </summary>
    internal static class Copy
    {
        /// <summary>A plain (late-bound) copy of the record with copies of its values.</summary>
        public static Entity Entity(Entity source)
        {
            var copy = new Entity(source.LogicalName) { Id = source.Id };
            foreach (var attribute in source.Attributes)
            {
                copy.Attributes[attribute.Key] = Value(attribute.Value);
            }
            return copy;
        }

        public static object Value(object value)
        {
            var reference = value as EntityReference;
            if (reference != null)
            {
                return new EntityReference(reference.LogicalName, reference.Id) { Name = reference.Name };
            }
            var option = value as OptionSetValue;
            if (option != null)
            {
                return new OptionSetValue(option.Value);
            }
            var money = value as Money;
            if (money != null)
            {
                return new Money(money.Value);
            }
            var options = value as OptionSetValueCollection;
            if (options != null)
            {
                return new OptionSetValueCollection(options.Select(o => new OptionSetValue(o.Value)).ToList());
            }
            var collection = value as EntityCollection;
            if (collection != null)
            {
                return new EntityCollection(collection.Entities.Select(Entity).ToList()) { EntityName = collection.EntityName };
            }
            var entity = value as Entity;
            if (entity != null)
            {
                return Entity(entity);
            }
            var aliased = value as AliasedValue;
            if (aliased != null)
            {
                return new AliasedValue(aliased.EntityLogicalName, aliased.AttributeLogicalName, Value(aliased.Value));
            }
            var bytes = value as byte[];
            if (bytes != null)
            {
                return bytes.Clone();
            }
            return value;
        }
    }
}
