using System;

namespace Obrotro.Diagnostics
{
    /// <summary>
    /// Names the trace module that a TraceModule installer registers, and its GUID.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class TracingModuleAttribute : Attribute
    {
        private readonly string _name;
        private readonly string _guid;

        public TracingModuleAttribute(string name, string guid)
        {
            _name = name;
            _guid = guid;
        }

        public string Name
        {
            get { return _name; }
        }

        public string Guid
        {
            get { return _guid; }
        }
    }
}
