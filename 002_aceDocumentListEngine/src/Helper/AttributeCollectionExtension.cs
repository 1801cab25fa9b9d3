using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xrm.Sdk;

namespace ace.DocumentList.Engine.Helper
{
    /// <summary>
    /// Extension methods for AttributeCollection.
    /// </summary>
    internal static class AttributeCollectionExtension
    {
        /// <summary>
        /// Returns the attribute value as T, or default(T) when the collection is null, the
        /// attribute is missing or holds null.
        /// </summary>
        public static T GetAttributeValue<T>(this AttributeCollection attributes, string attributeName)
        {
            object value;
            if (attributes != null && attributes.TryGetValue(attributeName, out value) && value != null)
            {
                return (T)value;
            }

            return default(T);
        }

        /// <summary>
        /// Iterates over a snapshot of the attributes, leaving out the given names (compared
        /// without case), so the caller may change the collection meanwhile.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, object>> IterateSave(this AttributeCollection attributes, params string[] excludedAttributes)
        {
            HashSet<string> excluded = new HashSet<string>(excludedAttributes ?? new string[0], StringComparer.OrdinalIgnoreCase);
            return attributes.Where(kv => !excluded.Contains(kv.Key)).ToList();
        }
    }
}
