/*
 * Checks host-facing components against the values they leave behind. HotCache fields are read
 * straight from its mapped view at the offsets of its nested CacheData layout. PrintManager's
 * state is read from the same section of the shared HotCache singleton. RemotePc and
 * EnforceAutoLogonHelper are fed registry values that the tests create. FirstMissingKey records
 * which part of each path a test creates, so cleanup removes only keys that did not exist before.
 * RemotePc's static properties are saved before the test and restored afterwards.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Obrotro.Portica;
using Obrotro.Portica.Base;
using Obrotro.Portica.Configuration;
using Xunit;

namespace PicaSvc2.Tests
{
    /// <summary>
    /// The service's components that sit on the Windows host stand-ins: HotCache's shared section, PrintManager's
    /// print state, and the registry settings of RemotePc and EnforceAutoLogonHelper.
    /// </summary>
    public class WinHostTests
    {
        /// <summary>A value of HotCache's shared section, where the native ICA side reads it.</summary>
        private static int ReadSection(HotCache cache, string field)
        {
            // Takes the private view pointer and the private nested struct by reflection; a field
            // name that CacheData does not declare makes Marshal.OffsetOf throw ArgumentException.
            IntPtr view = (IntPtr)typeof(HotCache).GetField("_viewOfFile", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(cache);
            Type cacheData = typeof(HotCache).GetNestedType("CacheData", BindingFlags.NonPublic);
            // Every field is read as a 32-bit integer, so booleans appear as 1 and enum states as
            // their numeric values.
            return Marshal.ReadInt32(view, Marshal.OffsetOf(cacheData, field).ToInt32());
        }

        /// <summary>The first key of <paramref name="path"/> under HKLM that does not exist yet (null if all do): what a test that creates the path deletes after.</summary>
        private static string FirstMissingKey(string path)
        {
            string[] parts = path.Split('\\');
            // Prefixes grow one segment at a time, e.g. for A\B\C with A present and B absent it
            // returns A\B, and deleting that tree later removes both B and C.
            for (int i = 1; i <= parts.Length; i++)
            {
                string prefix = string.Join(@"\", parts, 0, i);
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(prefix))
                {
                    if (key == null)
                    {
                        return prefix;
                    }
                }
            }
            return null;
        }

        [Fact]
        public void HotCache_ValuesWrittenThroughUpdateAndSetAreReadBack()
        {
            Assert.True(Singleton<ConfigurationManager>.Instance.Initialize());
            // The configured rate must be nonzero, so reading it back from the section cannot pass
            // on a zero-filled view.
            uint samplesPerSec = 0;
            Singleton<ConfigurationManager>.Instance.GetNumberValue(ConfigSystem.PCMSamplesPerSec, ref samplesPerSec);
            Assert.NotEqual(0u, samplesPerSec);

            using (HotCache cache = new HotCache())
            {
                cache.UpdatePCMSamplesPerSec();
                cache.State = StackManager.StackState.Connected;
                cache.SessionId = 42;
                cache.IsSmartCard = true;
                // Sets both the running flag and the session id in one call; they are read back
                // below as IsIcaSessionRunning and IcaSessionId.
                cache.SetIsIcaSessionRunning(true, 7);

                Assert.Equal((int)samplesPerSec, ReadSection(cache, "PCMSamplesPerSec"));
                Assert.Equal((int)StackManager.StackState.Connected, ReadSection(cache, "PorticaState"));
                // Only checked as nonzero; the test does not fix the value.
                Assert.NotEqual(0, ReadSection(cache, "ConnectTimeHi"));
                Assert.Equal(42, ReadSection(cache, "SessionId"));
                Assert.Equal(1, ReadSection(cache, "IsSmartCard"));
                Assert.True(cache.IsSmartCard);
                Assert.Equal(1, ReadSection(cache, "IsIcaSessionRunning"));
                Assert.Equal(7, ReadSection(cache, "IcaSessionId"));
                Assert.True(cache.GetIsIcaSessionRunning());
            }
        }

        [Fact]
        public void PrintManager_KeepsTheRemoteConsoleSessionsPrintState()
        {
            const string userSid = "S-1-22-1-1000";
            PrintManager printManager = new PrintManager();
            // The print state is observed through the shared singleton's section, not through
            // PrintManager itself.
            HotCache cache = Singleton<HotCache>.Instance;
            Func<PrintManager.SessionState> printState = () => (PrintManager.SessionState)ReadSection(cache, "PrintSessionState");

            printManager.NotifyNewRemoteConsoleSession(5);
            printManager.NotifyRemoteConsoleLogon(userSid);
            // After logon but before the shell starts, the state is Idle.
            Assert.Equal(PrintManager.SessionState.Idle, printState());

            printManager.NotifyRemoteConsoleLaunchShell();
            Assert.Equal(PrintManager.SessionState.Connected, printState());

            // The stack leaves Connected while the user stays logged on: printers disconnected (native ctxprn64).
            printManager.SetStackState(StackManager.StackState.Idle);
            Assert.Equal(PrintManager.SessionState.Disconnected, printState());

            // Launching the shell again from Disconnected gives Reconnected rather than Connected.
            printManager.NotifyRemoteConsoleLaunchShell();
            Assert.Equal(PrintManager.SessionState.Reconnected, printState());

            // The user logged off before the stack went down: the print session ends.
            printManager.NotifyRemoteConsoleLogoff(userSid);
            printManager.SetStackState(StackManager.StackState.Idle);
            Assert.Equal(PrintManager.SessionState.Ended, printState());
        }

        [Fact]
        public void RemotePc_ReadsItsRegistrySettings()
        {
            const string keyPath = @"SOFTWARE\Obrotro\Portica\RemotePC";
            Type remotePc = typeof(RemotePc);
            // Computed before the key is created, so cleanup deletes only what this test adds.
            string created = FirstMissingKey(keyPath);
            PropertyInfo timeout = remotePc.GetProperty("RpcaTimeOut");
            PropertyInfo mode = remotePc.GetProperty("RpcaMode");
            PropertyInfo sasNotification = remotePc.GetProperty("IsEnabled_SasNotification");
            // Static properties keep their values across tests, so they are saved here and
            // restored in finally.
            object[] saved = { timeout.GetValue(null), mode.GetValue(null), sasNotification.GetValue(null) };

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath))
            {
                key.SetValue("RpcaTimeout", 60, RegistryValueKind.DWord);
                key.SetValue("RpcaMode", (int)RpcaModes.LocalUserWins, RegistryValueKind.DWord);
                key.SetValue("SasNotification", 1, RegistryValueKind.DWord);
            }
            try
            {
                remotePc.GetMethod("ReadPolicySettings", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);

                // The timeout read back is the registry value plus 4: writing 60 gives 64.
                Assert.Equal(60 + 4, RemotePc.RpcaTimeOut);
                Assert.Equal(RpcaModes.LocalUserWins, RemotePc.RpcaMode);
                Assert.True(RemotePc.IsEnabled_SasNotification);
            }
            finally
            {
                // When every key on the path already existed, created is null and the RemotePC key
                // path itself is deleted.
                Registry.LocalMachine.DeleteSubKeyTree(created ?? keyPath, false);
                timeout.SetValue(null, saved[0]);
                mode.SetValue(null, saved[1]);
                sasNotification.SetValue(null, saved[2]);
            }
        }

        [Fact]
        public void EnforceAutoLogonHelper_FindsAThirdPartyCredentialProviderInTheRegistry()
        {
            const string providersPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers";
            const string windowsPasswordProvider = "{60b78e88-ead8-445c-9cfd-0b87f74ea6cd}";
            const string thirdPartyProvider = "{0f1e2d3c-4b5a-6978-8796-a5b4c3d2e1f0}";
            string created = FirstMissingKey(providersPath);

            try
            {
                using (RegistryKey providers = Registry.LocalMachine.CreateSubKey(providersPath))
                {
                    providers.CreateSubKey(windowsPasswordProvider).Close();
                }
                // With only the password provider's key present, no third-party provider is
                // reported.
                Assert.False(EnforceAutoLogonHelper.Win8Has3rdPartyCredentialProviderInstalled());

                using (RegistryKey providers = Registry.LocalMachine.CreateSubKey(providersPath))
                {
                    providers.CreateSubKey(thirdPartyProvider).Close();
                }
                // Adding a provider key other than the password provider's makes the check report
                // one.
                Assert.True(EnforceAutoLogonHelper.Win8Has3rdPartyCredentialProviderInstalled());
            }
            finally
            {
                // If the providers key already existed, only the two subkeys this test added are
                // removed and other providers stay; otherwise the whole branch the test created is
                // deleted.
                if (created == null)
                {
                    using (RegistryKey providers = Registry.LocalMachine.OpenSubKey(providersPath, true))
                    {
                        providers.DeleteSubKeyTree(windowsPasswordProvider, false);
                        providers.DeleteSubKeyTree(thirdPartyProvider, false);
                    }
                }
                else
                {
                    Registry.LocalMachine.DeleteSubKeyTree(created, false);
                }
            }
        }
    }
}
