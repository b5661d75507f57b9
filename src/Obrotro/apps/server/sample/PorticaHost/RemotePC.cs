/*
 * Works out once whether the RemotePC feature and its SAS notification are on, along with the
 * timeout and mode, and exposes them as read-only static properties. The on/off default comes from
 * whether the machine is a VM, which a service force flag can reverse. Valid DWORD values under an
 * HKLM policy key then replace the fixed defaults. The static constructor runs on first access to
 * any member, so every value is settled before it is read and does not change afterwards.
 */
#region Using Directives

using System;
using Obrotro.Utils.Diagnostics;
using Microsoft.Win32;
using System.Reflection;

#endregion

namespace Obrotro.Portica
{
    static class RemotePc
    {
        #region Constructors
        /// <summary>
        /// Defaults are assigned before ReadPolicySettings, so any missing or rejected registry
        /// value leaves its default in place. The IsEnabled check runs after the read, so a policy
        /// turning SAS notification on has no effect while the feature is off.
        /// </summary>
        static RemotePc()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // RemotePC function is only available on Physical PC
            if (Interop.PicaVdiProviders.IsVM())
            {
                // In test automation VM environment, user could use evaluation policy to force enable the function
                IsEnabled = false;
                if (PorticaService.IsForceEnableRemotePC)
                {
                    IsEnabled = true;
                }
            }
            else
            {
                IsEnabled = true;
                // In test automation physical PC environment, user could use evaluation policy to force disable the function
                if (PorticaService.IsForceDisableRemotePC)
                {
                    IsEnabled = false;
                }
            }

            IsEnabled_SasNotification = false;

            // Default RPCA timeout is 30 seconds
            RpcaTimeOut = 30+4;
            RpcaMode = RpcaModes.RemoteUserWins;

            ReadPolicySettings();

            // If user does not enable RPCA, also disable sas notification
            if (IsEnabled == false)
            {
                IsEnabled_SasNotification = false;
            }

            trace.Log("IsEnabled={0}", IsEnabled);
            trace.Log("IsEnabled_SasNotification={0}", IsEnabled_SasNotification);
            trace.Log("RpcaTimeout={0}", RpcaTimeOut);
            trace.Log("RpcaMode={0}", RpcaMode);
        }
        #endregion

        
        #region Private Methods
        /// <summary>
        /// Each of the three values is read on its own, so one absent or mistyped value does not
        /// block the others. Any exception is logged and swallowed, and values not yet read keep
        /// their defaults.
        /// </summary>
        private static void ReadPolicySettings()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            const string netSoftwareObrotroSubkey = @"SOFTWARE\Obrotro\Portica\RemotePC";
            const string rpcaModeName = "RpcaMode";
            const string rpcaTimeoutName = "RpcaTimeout";
            const string sasNotificationName = "SasNotification";
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(netSoftwareObrotroSubkey))
                {
                    if (key != null)
                    {
                        object value = key.GetValue(rpcaTimeoutName);
                        if (value != null && key.GetValueKind(rpcaTimeoutName) == RegistryValueKind.DWord)
                        {
                            // Only values above 30 are accepted: 45 gives 49, while 20 or 30 leave
                            // 34. The int cast holds because a DWORD is returned as Int32.
                            if ((int)value > 30)
                            {
                                RpcaTimeOut = (int)value + 4;
                            }
                        }
                        else
                        {
                            trace.Log("Failed to get registry key name value: " + rpcaTimeoutName);
                        }

                        value = key.GetValue(rpcaModeName);
                        if (value != null && key.GetValueKind(rpcaModeName) == RegistryValueKind.DWord)
                        {
                            // Only the two RpcaModes numbers are accepted; any other value is
                            // logged and RemoteUserWins stays.
                            if ((int)value == (int)RpcaModes.RemoteUserWins)
                            {
                                RpcaMode = RpcaModes.RemoteUserWins;
                            }
                            else if ((int)value == (int)RpcaModes.LocalUserWins)
                            {
                                RpcaMode = RpcaModes.LocalUserWins;
                            }
                            else
                            {
                                trace.Log("Invalid value found for RpcaMode");
                            }
                        }

                        value = key.GetValue(sasNotificationName);
                        if (value != null && key.GetValueKind(sasNotificationName) == RegistryValueKind.DWord)
                        {
                            // Only 1 turns notification on; 0 keeps it off and any other number is
                            // logged and ignored.
                            if ((int)value == 0)
                            {
                                IsEnabled_SasNotification = false;
                            }
                            else if ((int)value == 1)
                            {
                                IsEnabled_SasNotification = true;
                            }
                            else
                            {
                                trace.Log("Invalid value found for SasNotification");
                            }
                        }
                    }
                    else
                    {
                        trace.Log("Failed to open subkey");
                    }
                }
            }
            catch (Exception ex)
            {
                trace.Except(ex);
            }
        }
        #endregion


        #region Public Properties
        public static bool IsEnabled { get; private set; }
        public static bool IsEnabled_SasNotification { get; private set; }
        public static int RpcaTimeOut { get; private set; }
        public static RpcaModes RpcaMode { get; private set; }
        #endregion
    }
}
