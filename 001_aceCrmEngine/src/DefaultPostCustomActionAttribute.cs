/*
 * Class-level attribute carrying an optional Guid id; text that does not parse as a Guid, null
 * included, leaves Id null instead of throwing.
 */
using System;

namespace ace.Crm.Engine
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class DefaultPostCustomActionAttribute : Attribute
    {
        public Guid? Id { get; private set; }

        public DefaultPostCustomActionAttribute(string id)
        {
            Guid customActionId;
            if (Guid.TryParse(id, out customActionId))
            {
                Id = customActionId;
            }
        }
    }
}
