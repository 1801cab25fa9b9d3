using System;
using System.Collections.Generic;

namespace ace.DBStore.Engine
{
    /// <summary>
    /// The properties of a document version by name; names compare without case. A collection
    /// made with the store's NamedProperties spells names as the store already keeps them.
    /// </summary>
    public class PropertyCollection : Dictionary<string, object>
    {
        private readonly NamedProperties _namedProperties;

        public PropertyCollection()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public PropertyCollection(NamedProperties namedProperties)
            : this()
        {
            _namedProperties = namedProperties;
        }

        /// <summary>
        /// Returns null for a name that is not set.
        /// </summary>
        public new object this[string name]
        {
            get
            {
                object value;
                return TryGetValue(name, out value) ? value : null;
            }
            set
            {
                string key = _namedProperties != null ? _namedProperties.GetName(name) : name;
                Remove(key);
                Add(key, value);
            }
        }

        /// <summary>
        /// Sets every given property (a PropertyCollection, an IDictionary&lt;string, object&gt; or
        /// an AttributeCollection), replacing those of the same name; null sets nothing.
        /// </summary>
        public void SetAll(IEnumerable<KeyValuePair<string, object>> properties)
        {
            if (properties != null)
            {
                foreach (var property in properties)
                {
                    this[property.Key] = property.Value;
                }
            }
        }
    }

    /// <summary>
    /// The names a store keeps properties under (table ace_dbstore_propertyname), each in the
    /// spelling it was first saved with.
    /// </summary>
    public class NamedProperties
    {
        private readonly Dictionary<string, string> _names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal NamedProperties(IEnumerable<string> names)
        {
            foreach (string name in names)
            {
                if (!_names.ContainsKey(name))
                {
                    _names.Add(name, name);
                }
            }
        }

        /// <summary>
        /// Returns the store's spelling of the name, or the name itself when the store does not
        /// know it yet.
        /// </summary>
        public string GetName(string name)
        {
            string storeName;
            return name != null && _names.TryGetValue(name, out storeName) ? storeName : name;
        }
    }
}
