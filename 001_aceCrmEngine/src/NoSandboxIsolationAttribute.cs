/*
 * Parameterless assembly-level marker attribute; it holds no data, so only its presence counts.
 */
using System;

namespace ace.Crm.Engine
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
    public class NoSandboxIsolationAttribute : Attribute
    {

        public NoSandboxIsolationAttribute()
        {
        }

    }
}
