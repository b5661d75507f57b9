using System.Reflection;
using Microsoft.Win32;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    /// <summary>
    /// Client audio redirection through the audio redirector driver (\\.\PicaAudio), used instead of the
    /// legacy CDM audio redirector when that driver's service is installed.
    /// </summary>
    internal class AudioRedirector : VirtualChannelDriver
    {
        private const string ServiceKey = @"SYSTEM\CurrentControlSet\Services\PicaAudio";

        public AudioRedirector()
            : base("AudioRedirector", @"\\.\PicaAudio")
        {
        }

        // True when the audio redirector driver service is registered on this machine.
        public static bool IsAvailable()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bool available = false;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServiceKey))
            {
                available = key != null;
            }

            trace.Exit("Result: {0}", available);
            return available;
        }
    }
}
