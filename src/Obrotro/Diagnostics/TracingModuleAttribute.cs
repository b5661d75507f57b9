using System;

namespace Obrotro.Diagnostics
{
    /// <summary>
    /// Names the trace module that a TraceModule installer registers, and its GUID.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class TracingModuleAttribute : Attribute
    {
        public TracingModuleAttribute(string name, string guid)
        {
        }
    }
}
