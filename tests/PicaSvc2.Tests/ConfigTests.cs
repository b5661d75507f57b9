/*
 * Reads configuration values through the PicaConfig facade after ConfigurationManager has
 * initialized the shared singleton, and checks typed reads, COM errors and merged updates. The
 * on-disk test builds its own manager after pointing a registry value at a temporary folder, and
 * its finally block restores that value. The policy test writes values through PolicyWriter and
 * reads them back through fresh accessors. It then removes the session key and the published value
 * even when an assertion fails.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Obrotro.GroupPolicy.Accessors;
using Obrotro.ICA;
using Obrotro.Portica;
using Obrotro.Portica.Base;
using Obrotro.Portica.Configuration;
using Xunit;

namespace PicaSvc2.Tests
{
    /// <summary>
    /// The configuration as the config facade reads it (PicaConfig over ConfigurationManager, from the shipped
    /// schema and default document), its updates and on-disk override; and a policy value published by
    /// PolicyWriter and read back through its accessor.
    /// </summary>
    public class ConfigTests
    {
        /// <summary>
        /// HRESULT the facade throws for a value name the configuration does not contain.
        /// </summary>
        private const int E_INVALIDARG = unchecked((int)0x80070057);
        /// <summary>
        /// HRESULT the facade throws when a value exists but is read as the wrong kind.
        /// </summary>
        private const int E_FAIL = unchecked((int)0x80004005);

        /// <summary>
        /// Initialize is called on the shared singleton before each facade is created, because the
        /// facade reads through that manager.
        /// </summary>
        private static PicaConfig InitializedConfig()
        {
            Assert.True(Singleton<ConfigurationManager>.Instance.Initialize());
            return new PicaConfig();
        }

        [Fact]
        public void DefaultDocument_ServesEveryValueKindWithItsType()
        {
            PicaConfig config = InitializedConfig();

            config.GetBoolValue(ConfigSystem.EnableAdaptiveBuffer, out bool adaptive);
            config.GetNumberValue(ConfigSystem.CgpPortNumber, out uint cgpPort);
            config.GetStringValue(ConfigSession.Protocol, out string protocol);
            config.GetPolicyState(ConfigSystem.TurnOffWallpaper, out uint wallpaper);
            config.GetMultiStringValue(ConfigSession.SessionTimezoneHookSettings, out string hookSettings);
            config.GetValueType(ConfigPortica.ThreadShutdownTimeout, out uint type);
            // Child names come back as one string with each name followed by a NUL, for example
            // "LogLevel\0LogPath\0".
            config.GetChildNames("/Portica/LogFile", out string children);

            Assert.True(adaptive);
            Assert.Equal(2598u, cgpPort);
            Assert.Equal("ICA", protocol);
            // A policy the default document does not set reads as notconfigured.
            Assert.Equal((uint)PolicyState.notconfigured, wallpaper);
            Assert.Equal(string.Empty, hookSettings);
            Assert.Equal((uint)Obrotro.Portica.Configuration.ValueType.PVT_NUMBER, type);
            Assert.Equal("LogLevel\0LogPath\0", children);
        }

        [Fact]
        public void MissingValueAndWrongType_GiveTheFacadesComErrors()
        {
            PicaConfig config = InitializedConfig();

            // The facade turns a failed read into a COMException; the HRESULT tells a missing name
            // from a number read as a bool.
            var missing = Assert.Throws<COMException>(() => config.GetStringValue("/Portica/Session/NoSuchValue", out string value));
            var wrongType = Assert.Throws<COMException>(() => config.GetBoolValue(ConfigSystem.CgpPortNumber, out bool value));

            Assert.Equal(E_INVALIDARG, missing.ErrorCode);
            Assert.Equal(E_FAIL, wrongType.ErrorCode);
        }

        [Fact]
        public void ClientDataUpdate_IsMerged_AndAnUpdateTheSchemaRejectsRaisesAndChangesNothing()
        {
            PicaConfig config = InitializedConfig();
            ConfigurationManager manager = Singleton<ConfigurationManager>.Instance;

            // As IcaSession writes a connected client's data
            var client = new ConfigurationDocument();
            // Each value's kind follows the C# type passed to Set: string, uint and bool.
            client.Set(ConfigClient.Name, "client-7");
            client.Set(ConfigClient.MaxColorDepth, 24u);
            client.Set(ConfigClient.MousePresent, true);
            // Serialized under the root "Config" in the Portica.xsd namespace, the same form as
            // the update that is rejected below.
            manager.Update(client.CreateXml("Config", "Portica.xsd"));

            // "deep" in a number node fails schema validation, and the assertions below show the
            // earlier client values survived.
            var rejected = Assert.Throws<ConfigurationException>(() => manager.Update(
                "<Config xmlns='Portica.xsd'><Portica><Client><MaxColorDepth>deep</MaxColorDepth></Client></Portica></Config>"));

            config.GetStringValue(ConfigClient.Name, out string name);
            config.GetNumberValue(ConfigClient.MaxColorDepth, out uint depth);
            config.GetBoolValue(ConfigClient.MousePresent, out bool mouse);
            config.GetNumberValue(ConfigSystem.PCMSamplesPerSec, out uint samples);
            Assert.Equal(ConfigurationException.ReasonEnum.SchemaValidationFailed, rejected.Reason);
            Assert.Equal("client-7", name);
            Assert.Equal(24u, depth);
            Assert.True(mouse);
            // A value that no update touched keeps its default from the default document.
            Assert.Equal(44100u, samples);
        }

        [Fact]
        public void OnDiskOverride_IsMergedAndItsLogSettingsRead()
        {
            // A GUID-named folder, so runs never share or overwrite the override file.
            string dir = Path.Combine(Path.GetTempPath(), "picacfg-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "PorticaConfig.xml"),
                "<Config xmlns='Portica.xsd'><Portica><System><CgpPortNumber>3001</CgpPortNumber></System>" +
                "<FunctionTrace><LogLevel>5</LogLevel></FunctionTrace><LogFile><LogLevel>2</LogLevel><LogPath>/tmp/pica.log</LogPath></LogFile>" +
                "</Portica></Config>");
            RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Obrotro\Portica");
            // Saved so the finally block can put back any value that existed before.
            object previous = key.GetValue("PorticaConfigPath");
            try
            {
                key.SetValue("PorticaConfigPath", dir + "/");
                // A new manager rather than the singleton, so the override does not reach the
                // other tests.
                var manager = new ConfigurationManager();
                Assert.True(manager.Initialize());

                uint port = 0;
                uint timeout = 0;
                Assert.Equal(Status.Success, manager.GetNumberValue(ConfigSystem.CgpPortNumber, ref port));
                Assert.Equal(Status.Success, manager.GetNumberValue(ConfigSystem.CgpTimeout, ref timeout));
                Assert.Equal(3001u, port);
                // CgpTimeout is not in the override file, so it keeps its default of 180 while
                // CgpPortNumber becomes 3001.
                Assert.Equal(180u, timeout);
                Assert.Equal(5, manager.OnDiskTraceLevel);
                Assert.Equal(2, manager.OnDiskLogFileLevel);
                Assert.Equal("/tmp/pica.log", manager.OnDiskLogFilePath);
            }
            finally
            {
                // The earlier value is restored if there was one; otherwise the test's value is
                // deleted, and a missing value raises no error.
                if (previous != null)
                {
                    key.SetValue("PorticaConfigPath", previous);
                }
                else
                {
                    key.DeleteValue("PorticaConfigPath", false);
                }
                key.Close();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void PolicyWriterValues_AreReadBackThroughTheAccessors()
        {
            const int sessionId = 4242;
            try
            {
                // IcaSession stores the client's name on an accessor; the session machine reads it through a cached one.
                PolicyWriter.SetSetting(new PicaSessionParametersAccessors(), "ClientName", "client-7");
                // A locked, session-cached accessor still reads the value just written through a
                // plain accessor.
                var cached = new PicaSessionParametersAccessors((LockSetting)SettingLockType.LOCKED, (CacheSetting)CacheType.SESSION_CACHED);
                Assert.Equal("client-7", cached.ClientName);

                // A per-session value, until the session's values are cleaned (then not configured: the default)
                PolicyWriter.SetSetting(typeof(VCPoliciesAccessors), sessionId, "AllowDriveRedir", false);
                Assert.False(new VCPoliciesAccessors(sessionId).AllowDriveRedir);
                // Session 4243 has no value of its own, so it reads the default of true.
                Assert.True(new VCPoliciesAccessors(sessionId + 1).AllowDriveRedir);

                PolicyWriter.CleanRegistry(typeof(VCPoliciesAccessors), sessionId);
                Assert.True(new VCPoliciesAccessors(sessionId).AllowDriveRedir);
                // A second clean of the same session throws IOException.
                Assert.Throws<IOException>(() => PolicyWriter.CleanRegistry(typeof(VCPoliciesAccessors), sessionId));
            }
            finally
            {
                // Runs even after a failed assertion, so neither the session key nor the published
                // ClientName value is left in the registry.
                NativeRegistryMethods.RemoveRegKeyPath(PolicyAccessor.SessionRoot + @"\" + sessionId);
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(PolicyAccessor.PublishedKey(typeof(PicaSessionParametersAccessors)), true))
                {
                    key?.DeleteValue("ClientName", false);
                }
            }
        }
    }
}
