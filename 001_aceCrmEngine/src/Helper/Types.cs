/*
 * Holds typeof(IDisposable) once, for runtime checks such as the service proxy's Dispose.
 */
using Microsoft.Xrm.Sdk;
using System;

namespace ace.Crm.Engine.Helper
{
    internal static class Types
    {
        public static readonly Type IDisposableType;

        static Types()
        {
            IDisposableType = typeof(IDisposable);
        }
    }
}
