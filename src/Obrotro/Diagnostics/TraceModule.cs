using System.Configuration.Install;

namespace Obrotro.Diagnostics
{
    /// <summary>
    /// Base of the installer that registers a trace module (see TracingModuleAttribute on the derived class).
    /// It is added to the service's Installers; Dispose(bool) is the Component one.
    /// </summary>
    public class TraceModule : Installer
    {
        public TraceModule()
        {
        }
    }
}
