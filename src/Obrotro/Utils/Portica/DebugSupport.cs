using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;

namespace Obrotro.Utils.Portica
{
    /// <summary>
    /// Lets a developer attach a debugger at service start: when the DWORD DebugPICASvcWaitForDebuggerAttached
    /// under HKLM\RegistryPath is non-zero, WaitForDebuggerAttached blocks until a debugger is attached.
    /// </summary>
    public static class DebugSupport
    {
        private const string WaitForDebuggerValue = "DebugPICASvcWaitForDebuggerAttached";

        public static string RegistryPath { get; set; }

        public static void WaitForDebuggerAttached()
        {
            if (string.IsNullOrEmpty(RegistryPath))
            {
                return;
            }

            object value;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryPath))
            {
                value = key == null ? null : key.GetValue(WaitForDebuggerValue);
            }

            if (value is int && (int)value != 0)
            {
                Trace.WriteLine("PicaSvc::Waiting for a debugger to attach (" + WaitForDebuggerValue + ").");
                while (!Debugger.IsAttached)
                {
                    Thread.Sleep(1000);
                }
            }
        }
    }
}
