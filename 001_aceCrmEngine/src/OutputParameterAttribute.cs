/*
 * Repeatable class attribute declaring an output parameter; name, value type and required flag
 * (false by default) go to the shared base.
 */
using System;

namespace ace.Crm.Engine
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class OutputParameterAttribute : ParameterAttribute
    {
        public OutputParameterAttribute(string name, ParameterValueType type, bool isRequired = false)
            : base(name, type, isRequired)
        {
        }
    }
}
