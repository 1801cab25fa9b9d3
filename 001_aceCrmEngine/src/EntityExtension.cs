using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using System.Linq;
using Microsoft.Crm.Sdk.Messages;

namespace ace.Crm.Engine
{
    public static class EntityExtension
    {
        public static object GetAliasedValue(this AttributeCollection attribs, string aliasedEntityName, string attributeName)
        {
            if (aliasedEntityName == null)
                throw new ArgumentNullException("aliasedEntityName");
            if (attributeName == null)
                throw new ArgumentNullException("attributeName");

            // Builds the "alias.attribute" key, e.g. ("a", "name") looks up "a.name".
            return attribs.GetAliasedValue(string.Format("{0}.{1}", aliasedEntityName, attributeName));
        }

        public static T GetAliasedValue<T>(this AttributeCollection attribs, string aliasedEntityName, string attributeName)
        {
            if (aliasedEntityName == null)
                throw new ArgumentNullException("aliasedEntityName");
            if (attributeName == null)
                throw new ArgumentNullException("attributeName");

            return attribs.GetAliasedValue<T>(string.Format("{0}.{1}", aliasedEntityName, attributeName));
        }

        /// <summary>
        /// Returns null when the key is missing or the value is not an AliasedValue, so a plain
        /// attribute of the same name is ignored.
        /// </summary>
        public static object GetAliasedValue(this AttributeCollection attribs, string name) 
        {
            if (name == null)
                throw new ArgumentNullException("name");

            object value = null;
            if (attribs.Contains(name))
            {
                var rawValue = attribs[name];
                if (rawValue != null && rawValue is AliasedValue)
                {
                    value = ((AliasedValue)rawValue).Value;
                }
            }
            return value;
        }

        public static T GetAliasedValue<T>(this AttributeCollection attribs, string name) 
        {
            if (name == null)
                throw new ArgumentNullException("name");

            object value = null;
            if (attribs.Contains(name))
            {
                var rawValue = attribs[name];
                if (rawValue != null && rawValue is AliasedValue)
                {
                    value = ((AliasedValue)rawValue).Value;
                }
            }
            // Casting null works for reference and nullable types but throws for a non-nullable
            // value type such as int.
            return (T)value;
        }

        /// <summary>
        /// Gets the partial entity (of the same type) with only the changes.
        /// Method checks all attributes in <see cref="Entity.Attributes"/>,
        /// so if your entity was retrieved partially with a ColumnSet, the changes may not be valid.
        /// </summary>
        /// <typeparam name="T">
        /// The type of entity to compare to.
        /// </typeparam>
        /// <param name="target">
        /// The updated entity of type <typeparamref name="T"/>. If null exception is thrown.
        /// </param>
        /// <param name="preImage">
        /// The previous version of the updated entity of type <typeparamref name="T"/>.
        /// </param>
        public static T GetChanges<T>(this T target, T preImage) where T : Entity, new()
        {
            // Returns null when nothing differs; a missing preImage counts every target attribute
            // as changed.
            if (target == null)
                throw new ArgumentNullException("target");

            T result = default(T);
            if (preImage == null)
            {
                
                result = new T();
                // The copy holds target's attribute values and the new entity gets no Id or
                // logical name.
                result.Attributes.AddRange(target.Attributes);
            } 
            else
            {
                var changedAttributes = new AttributeCollection();
                foreach (var attrib in target.Attributes)
                {
                    object preValue = null;
                    preImage.Attributes.TryGetValue(attrib.Key, out preValue);

                    // Value equality uses Equals, so reference types without value equality (e.g.
                    // EntityReference, OptionSetValue) compare as changed unless the type
                    // overrides Equals. A key missing from preImage reads as null.
                    if (attrib.Value != null  && !attrib.Value.Equals(preValue) ||
                        attrib.Value == null && preValue != null)
                    {
                        changedAttributes[attrib.Key] = attrib.Value;
                    }
                }

                if (changedAttributes.Count > 0)
                {
                    result = new T();
                    // Only attributes are set; the result carries no Id or logical name, so
                    // callers must set them before an update.
                    result.Attributes = changedAttributes;
                }
            }
            return result;
        }




        /// <summary>
        /// Get joined <see cref="Entity"/> attributes and returns in a new entity with all <see cref="AliasedValue"/> attributes.
        /// Fx. when you perform an inner join, multiple aliasedvalues from one entity is often returned.
        /// </summary>
        /// <typeparam name="T">
        /// The joined returned <see cref="Entity"/> object type.
        /// This uses C# default constructor. If returned type is a custom <see cref="Entity"/> object, it should have a default constructor.
        /// </typeparam>
        /// <param name="entity">
        /// The entity on which to search for the specific aliased entity object.
        /// If the specified entity object is null then null is returned as well.
        /// </param>
        /// <param name="entityAlias">
        /// The entity alias that should be searched for.
        /// If no entity alias is given, null is returned.
        /// </param>
        /// <returns>
        /// Returns a joined entity of type <typeparamref name="T"/> or null if no aliased attributes are found or if entity is null.
        /// </returns>
        public static T GetJoinedEntity<T>(this Entity entity, string entityAlias) where T : Entity, new()
        {
            T result = null;
            if (entity != null)
            {
                var attribs = new AttributeCollection();
                // The dot stops one alias matching another, e.g. alias "c" matches "c.name" but
                // not "cc.name". A null alias gives prefix "." and matches nothing.
                var aliasStart = entityAlias + ".";
                foreach (var alias in entity.Attributes.Where(e => e.Value is AliasedValue && e.Key.StartsWith(aliasStart)))
                {
                    var value = (AliasedValue)alias.Value;
                    // Stored under the attribute's logical name, not the aliased key, so two
                    // aliases for the same column keep only the last one seen.
                    attribs[value.AttributeLogicalName] = value.Value;
                }
                if (attribs.Count > 0)
                {
                    result = new T();
                    result.Attributes = attribs;
                }
            }
            return result;
        }

        /// <summary>
        /// Get joined <see cref="Entity"/> attributes and returns in a new entity with all <see cref="AliasedValue"/> attributes given in the attributes array.
        /// Fx. when you perform an inner join, multiple aliasedvalues from one entity is often returned.
        /// </summary>
        /// <typeparam name="T">
        /// The joined returned <see cref="Entity"/> object type.
        /// This uses C# default constructor. If returned type is a custom <see cref="Entity"/> object, it should have a default constructor.
        /// </typeparam>
        /// <param name="entity">
        /// The entity on which to search for the specific aliased entity object.
        /// If the specified entity object is null then null is returned as well.
        /// </param>
        /// <param name="entityAlias">
        /// The entity alias that should be searched for.
        /// If no entity alias is given, null is returned.
        /// </param>
        /// <param name="attributes">
        /// A series of <see cref="AliasedValue"/> attribute names that should be searched for. These will be the only attibutes transferred to the new entity.
        /// </param>
        /// <returns>
        /// Returns a joined entity of type <typeparamref name="T"/> or null if no aliased attributes are found or if entity is null.
        /// </returns>
        public static T GetJoinedEntity<T>(this Entity entity, string entityAlias, params string[] attributes) where T : Entity, new()
        {
            T result = null;
            if (entity != null)
            {
                var attribs = new AttributeCollection();
                // A null attributes array makes the HashSet constructor throw; duplicate names are
                // harmless.
                var attribNames = new HashSet<string>(attributes);
                var aliasStart = entityAlias + ".";
                foreach (var alias in entity.Attributes.Where(e => e.Value is AliasedValue && e.Key.StartsWith(aliasStart)))
                {
                    var value = (AliasedValue)alias.Value;
                    if (attribNames.Contains(value.AttributeLogicalName))
                    {
                        attribs[value.AttributeLogicalName] = value.Value;
                    }
                }
                if (attribs.Count > 0)
                {
                    result = new T();
                    result.Attributes = attribs;
                }
            }
            return result;
        }

        /// <summary>
        /// Assigns the entity reference to the specified user or team.
        /// </summary>
        /// <param name="target"> The entity reference.</param>
        /// <param name="crmService">The IOrganizationService to use.</param>
        /// <param name="assignee">The user or team to assign the entity to.</param>
        public static void Assign(this EntityReference target, IOrganizationService crmService, EntityReference assignee) 
        {
            // Sends an AssignRequest; the caller's service identity must have assign rights, and
            // failures come back as service exceptions.
            var assignRequest = new AssignRequest
            {
                Target = target,
                Assignee = assignee
            };

            crmService.Execute(assignRequest);
        }

		/// <summary>
		/// Share specified entity with a user or team.
		/// </summary>
		public static void Share(this EntityReference entity, IOrganizationService crmService, PrincipalAccess principalAccess)
		{
			// Grants or changes the rights named in principalAccess for one principal on the
			// record.
			var request = new ModifyAccessRequest();
			request.Target = entity;
			request.PrincipalAccess = principalAccess;
            crmService.Execute(request);
		}

    }
}
