// Stand-in for the service control manager's wait hints (Windows host).
// Mono leaves System.ServiceProcess.ServiceBase.RequestAdditionalTime unimplemented, so PorticaService's
// base class is this one: declared in Obrotro.Portica, it is the ServiceBase that the service sees first.
namespace Obrotro.Portica
{
    public class ServiceBase : System.ServiceProcess.ServiceBase
    {
        /// <summary>
        /// Asks the SCM for more start or stop time. No SCM waits on this process here, so there is nobody to ask.
        /// </summary>
        protected new void RequestAdditionalTime(int milliseconds)
        {
        }
    }
}
