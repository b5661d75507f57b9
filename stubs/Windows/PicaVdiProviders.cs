// Stand-in for the VDI providers library's IsVM (is this machine a virtual machine rather than a physical PC?).
// Answered from the host: the CPU's hypervisor flag, the DMI vendor/product names of the common hypervisors,
// or a Xen/hypervisor node in sysfs/procfs.
using System;
using System.IO;

namespace Obrotro.Portica.Interop
{
    internal static class PicaVdiProviders
    {
        private static readonly string[] HypervisorVendors =
        {
            "QEMU", "KVM", "VMware", "VirtualBox", "innotek", "Xen", "Microsoft Corporation Virtual", "Virtual Machine",
            "Bochs", "Parallels", "Amazon EC2", "Google Compute Engine", "OpenStack", "BHYVE"
        };

        public static bool IsVM()
        {
            if (Directory.Exists("/proc/xen") || File.Exists("/sys/hypervisor/type"))
            {
                return true;
            }

            string dmi = Read("/sys/class/dmi/id/sys_vendor") + " " + Read("/sys/class/dmi/id/product_name");
            foreach (string vendor in HypervisorVendors)
            {
                if (dmi.IndexOf(vendor, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            foreach (string line in ReadLines("/proc/cpuinfo"))
            {
                if (line.StartsWith("flags") && (" " + line + " ").Contains(" hypervisor "))
                {
                    return true;
                }
            }
            return false;
        }

        private static string Read(string path)
        {
            try
            {
                return File.ReadAllText(path).Trim();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private static string[] ReadLines(string path)
        {
            try
            {
                return File.ReadAllLines(path);
            }
            catch (Exception)
            {
                return new string[0];
            }
        }
    }
}
