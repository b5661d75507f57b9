using System;

namespace Obrotro.Diagnostics
{
    /// <summary>
    /// Marks a method as traced ([Trace]). It carries no data; tracing itself is done with FunctionTrace.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor, Inherited = false)]
    public sealed class TraceAttribute : Attribute
    {
    }
}
