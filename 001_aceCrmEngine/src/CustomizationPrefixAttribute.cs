/*
 * Assembly-level attribute holding one customization prefix; the constructor throws
 * ArgumentNullException for null or empty input, so Prefix is never empty.
 */
using System;

namespace ace.Crm.Engine
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
    public class CustomizationPrefixAttribute : Attribute
    {
        public string Prefix { get; private set; }


        public CustomizationPrefixAttribute(string prefix)
        {
            if (string.IsNullOrEmpty(prefix))
            {
                throw new ArgumentNullException("prefix");
            }
            Prefix = prefix;
        }
    }
}
