/*
 * Assembly-level attribute naming the solution; the name is stored without a check, so null or
 * empty is kept as given.
 */
using System;

namespace ace.Crm.Engine
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
    public class SolutionAttribute : Attribute
    {
        public string Name { get; private set; }

        public SolutionAttribute(string name)
        {
            Name = name;
        }
    }
}
