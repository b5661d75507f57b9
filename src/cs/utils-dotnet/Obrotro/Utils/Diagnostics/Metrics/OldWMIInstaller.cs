/*
 * Lets installer tools register this assembly's WMI instrumentation classes through the default
 * management installer.
 */
using System.ComponentModel;
using System.Management.Instrumentation;

namespace Obrotro.Diagnostics.Wmi
{
    [RunInstaller(true)]
    public class OldInstaller : DefaultManagementProjectInstaller { }
}
