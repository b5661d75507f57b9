/*
 * Copies the connecting client's name, IP address and WAN scaler flag from a PICADDAPI_CONFIG into
 * registry values, once under a machine policy key and once under a session policy key, where the
 * trace says a filter evidence DLL looks them up. Process first picks each key path by process
 * bitness and stores it in static fields. It then makes six writes in a fixed order: three machine
 * values, then the same three user values. Any exception ends the sequence, is handed to the trace
 * and is not rethrown, so writes made before it stay in place.
 */
using System;
using System.Linq;
using System.Reflection;
using Obrotro.Utils.Diagnostics;
using System.Net.Sockets;
using Microsoft.Win32;
using System.Net;
using Obrotro.Portica.ICA;
using Obrotro.Portica.Base;


namespace Obrotro.Portica
{
    internal static class FilterEvidence
    {
        private const string regKeyUserFilterEvidence32 = @"Software\Obrotro\Portica\Policy\Session\PolicyInputValues";
        /// <summary>
        /// The 64-bit variants go through WOW6432Node; Process picks them only when Is64BitProcess
        /// is true.
        /// </summary>
        private const string regKeyUserFilterEvidence64 = @"Software\WOW6432Node\Obrotro\Portica\Policy\Session\PolicyInputValues";

        private const string regKeyMachineFilterEvidence32 = @"Software\Obrotro\Portica\Policy\Machine\PolicyInputValues";
        private const string regKeyMachineFilterEvidence64 = @"Software\WOW6432Node\Obrotro\Portica\Policy\Machine\PolicyInputValues";

        private const string _clientName = "ClientName";
        private const string _clientAddress = "ClientIP";
        private const string _wanScalersPresent = "WanScalersPresent";

        /// <summary>
        /// Reassigned on every Process call, so these hold only the path chosen by the latest call.
        /// </summary>
        private static string _regKeyUserFilterEvidence;
        private static string _regKeyMachineFilterEvidence;

        private static bool Is64BitProcess
        {
            // Pointer size is 8 bytes in a 64-bit process and 4 in a 32-bit one.
            get { return IntPtr.Size == 8; }
        }

        public static void Process(PICADDAPI_CONFIG clientConfig)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            try
            {
                // Read before any registry write, so if taking the address throws, no value is
                // written at all.
                IPAddress remoteAddress = clientConfig.ClientSockAddress.IPAddress;

                _regKeyMachineFilterEvidence = Is64BitProcess ? regKeyMachineFilterEvidence64 : regKeyMachineFilterEvidence32;
                ft.Log("_regKeyMachineFilterEvidence: {0}", _regKeyMachineFilterEvidence);

                _regKeyUserFilterEvidence = Is64BitProcess ? regKeyUserFilterEvidence64 : regKeyUserFilterEvidence32;
                ft.Log("_regKeyUserFilterEvidence: {0}", _regKeyUserFilterEvidence);

                ft.Log(@"Updating registry with group policy values for PortICA filter evidence DLL to find them...");

                ft.Log(@"Updating Machine policies: ClientName");
                RegistryUtilities.SetRegValue(_regKeyMachineFilterEvidence, _clientName, clientConfig.ClientName,
                    RegistryValueKind.String);

                ft.Log(@"Updating Machine policies: ClientIP");
                RegistryUtilities.SetRegValue(_regKeyMachineFilterEvidence, _clientAddress, remoteAddress.ToString(),
                    RegistryValueKind.String);

                ft.Log(@"Updating Machine policies: WanScalersPresent");
                // The boolean is stored as a DWORD: true becomes 1 and false becomes 0.
                RegistryUtilities.SetRegValue(_regKeyMachineFilterEvidence, _wanScalersPresent,
                    clientConfig.bWanScalersPresent ? 1 : 0, RegistryValueKind.DWord);

                ft.Log(@"Updating User policies: ClientName");
                RegistryUtilities.SetRegValue(_regKeyUserFilterEvidence, _clientName, clientConfig.ClientName,
                    RegistryValueKind.String);

                ft.Log(@"Updating User policies: ClientIP");
                RegistryUtilities.SetRegValue(_regKeyUserFilterEvidence, _clientAddress, remoteAddress.ToString(),
                    RegistryValueKind.String);

                ft.Log(@"Updating User policies: WanScalersPresent");
                RegistryUtilities.SetRegValue(_regKeyUserFilterEvidence, _wanScalersPresent,
                    clientConfig.bWanScalersPresent ? 1 : 0, RegistryValueKind.DWord);
            }
            catch (Exception e)
            {
                // The exception is logged and swallowed, so the caller cannot tell a partial or
                // failed update from a full one.
                ft.Except(e);
            }
            finally
            {
                // Runs on success and failure alike, closing the trace opened by Enter.
                ft.Exit();
            }
        }
    }
}
