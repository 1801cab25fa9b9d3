/*
 * Shared base for the input and output parameter attributes, plus the value type enum. Name, type
 * and required flag are fixed at construction, while entity and description stay settable.
 */
using System;

namespace ace.Crm.Engine
{
    public abstract class ParameterAttribute : Attribute
    {
        public string Name { get; private set; }
        public ParameterValueType Type { get; private set; }
        public bool IsRequired { get; private set; }

        public string Entity { get; set; }

        public string Description { get; set; }

        protected ParameterAttribute(string name, ParameterValueType type, bool isRequired = false)
        {
            Name = name;
            Type = type;
            IsRequired = isRequired;
        }
    }

    /// <summary>
    /// Numbering starts at 1, so the enum's default zero value names no member.
    /// </summary>
    public enum ParameterValueType
    {
        Boolean = 1,
        DateTime = 2,
        Decimal = 3,
        Entity = 4,
        EntityCollection = 5,
        EntityReference = 6,
        Integer = 7,
        Float = 8,
        OptionSet = 9,
        Money = 10,
        String = 11
    }
}
