/*
 * Provides helper logic for a session state machine in three groups. The first checks whether a
 * user token belongs to the local Administrators group or to a group whose SID is read from the
 * registry. The second manages a SAS warning whose state (_SasWarningIssued, _LastSasWarning) is
 * shared by three methods under _lockSasWarning. The third records CEIP usage events in pairs. The
 * disconnect and session-terminate loggers do nothing unless the matching connect or session-start
 * logger has already set its flag, so the calls must come in that order.
 */
using Obrotro.GroupPolicy.Accessors;
using Microsoft.Win32;
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Obrotro.Utils.WTSApi32;
using System.ServiceProcess;
using System.Security.Principal;
using Obrotro.Portica.ICA;
using Obrotro.Portica.Base;
using Obrotro.Utils.Advapi32;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Win32;
using Obrotro.Utils.Kernel32;
using Obrotro.WindowStationSettings;
using Obrotro.GroupPolicy.Accessors.PolicyAccessors;

namespace Obrotro.Portica
{
    abstract partial class WinBaseFsm : FsmActiveFsm, IDisposable
    {
        /// <summary>
        /// The values run 0 through 5, which is a different numeric scale from ClientEL below, so
        /// values of the two enums cannot be compared or cast directly.
        /// </summary>
        protected enum PolicyEL
        {
            PN_ENCRYPTIONLEVEL_NONE = 0,
            PN_ENCRYPTIONLEVEL_BASIC = 1,
            PN_ENCRYPTIONLEVEL_RC5_LOGIN = 2,
            PN_ENCRYPTIONLEVEL_RC5_40 = 3,
            PN_ENCRYPTIONLEVEL_RC5_56 = 4,
            PN_ENCRYPTIONLEVEL_RC5_128 = 5
        }

        /// <summary>
        /// The RC5 levels step by 10 (10, 20, 30, 40), while the non-RC5 levels use 0 to 2.
        /// </summary>
        protected enum ClientEL
        {
            CRYPT_LEVEL_NONE = 0,
            CRYPT_LEVEL_BASIC_NONE = 1,
            CRYPT_LEVEL_BASIC_BASIC = 2,
            CRYPT_LEVEL_RC5_0 = 10,
            CRYPT_LEVEL_RC5_40 = 20,
            CRYPT_LEVEL_RC5_56 = 30,
            CRYPT_LEVEL_RC5_128 = 40
        }

        protected enum ClientCredentialsLogonUserStatus
        {
            NotCalled = 0,
            CallLogonUserSucceeded,
            CallLogonUserFailed
        }

        protected enum RemoteSessionValidateConnectionStatus
        {
            NotCalled = 0,
            CalledFromBrokeredTicketEventWithSuccess,
            CalledFromBrokeredTicketEventWithFailure
        }

        /// <summary>
        /// Matches a callback that takes flags and a user token handle and returns an int status.
        /// </summary>
        protected delegate int ObrotroProcessGroupPolicyDelegate(int flags, IntPtr userTokenHandle);

        /// <summary>
        /// INDETERMINATE is -1 so that 0 and 1 can map directly to false and true for the two
        /// decided outcomes.
        /// </summary>
        public enum UserIdentityResult
        {
            INDETERMINATE = -1,
            DIFFERENT_USER = 0,
            SAME_USER = 1
        }

        /// <summary>
        /// A bit set in which callers combine capabilities with OR and test them with AND.
        /// </summary>
        [Flags]
        public enum EndSessionCaps
        {
            StopStackMgr = 0x1,
            IssueLockWorkstation = 0x2,
            ProcessAcr = 0x4,
            /// <summary>
            /// This is an alias for the same 0x4 bit as ProcessAcr, so setting or testing either
            /// one sets or tests both.
            /// </summary>
            StopAcrTransient = ProcessAcr,
            StopListeners = 0x8,
            /// <summary>
            /// 0x1 | 0x2 | 0x4 | 0x8 = 0xF.
            /// </summary>
            All = (IssueLockWorkstation | ProcessAcr | StopStackMgr | StopListeners),
            /// <summary>
            /// Equal to 0xD, which is All without the 0x2 lock bit.
            /// </summary>
            AllWithoutLockWorstation = (ProcessAcr | StopStackMgr | StopListeners)
        }

        /// <summary>
        /// Returns true only if the token, or for a limited UAC token its linked full token, is in
        /// BUILTIN\Administrators. A limited token carries that group as deny-only, so IsInRole on
        /// it alone would report false. A zero handle throws before the try block and reaches the
        /// caller; any later failure is logged and yields false.
        /// </summary>
        protected bool IsUserPartOfAdministratorsGroup(IntPtr userTokenHandle)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            if (userTokenHandle == IntPtr.Zero)
                throw new ArgumentException("userTokenHandle == IntPtr.Zero");
            bool result = false;
            IntPtr ptr1 = IntPtr.Zero;
            IntPtr ptr2 = IntPtr.Zero;
            IntPtr zero = IntPtr.Zero;
            try
            {
                // TOKEN_ELEVATION_TYPE is a 32-bit enum, so a 4-byte buffer is enough and is read
                // back with ReadInt32.
                uint ReturnLength = 4U;
                ptr1 = Marshal.AllocHGlobal((int)ReturnLength);
                if (!Advapi32.GetTokenInformation(userTokenHandle, Advapi32.TOKEN_INFORMATION_CLASS.TokenElevationType, ptr1, ReturnLength, out ReturnLength))
                {
                    int lastWin32Error = Marshal.GetLastWin32Error();
                    functionTrace.Log(FunctionTraceLevel.Error, "Advapi32.GetTokenInformation(TokenElevationType) failed with last error: {0}", (object)lastWin32Error);
                    throw new ApplicationException("Advapi32.GetTokenInformation(TokenElevationType) failed with last error: " + (object)lastWin32Error);
                }
                Advapi32.TOKEN_ELEVATION_TYPE elevationType = (Advapi32.TOKEN_ELEVATION_TYPE)Marshal.ReadInt32(ptr1);
                functionTrace.Log(FunctionTraceLevel.Debug, "TokenElevationType: {0}", (object)elevationType);
                // Default and Full elevation types fall to the else branch and are checked on the
                // token as given.
                if (elevationType == Advapi32.TOKEN_ELEVATION_TYPE.TokenElevationTypeLimited)
                {
                    // TokenLinkedToken returns a handle, so the buffer is pointer-sized: 8 bytes
                    // in a 64-bit process and 4 bytes in a 32-bit one.
                    uint ReturnLength2 = (uint)IntPtr.Size;
                    ptr2 = Marshal.AllocHGlobal((int)ReturnLength2);
                    if (!Advapi32.GetTokenInformation(userTokenHandle, Advapi32.TOKEN_INFORMATION_CLASS.TokenLinkedToken, ptr2, ReturnLength2, out ReturnLength2))
                    {
                        int lastWin32Error = Marshal.GetLastWin32Error();
                        functionTrace.Log(FunctionTraceLevel.Error, "Advapi32.GetTokenInformation(TokenLinkedToken) failed with last error: {0}", (object)lastWin32Error);
                        throw new ApplicationException("Advapi32.GetTokenInformation(TokenLinkedToken) failed with last error: " + (object)lastWin32Error);
                    }
                    // The linked token is a new handle owned by this method; the finally block
                    // closes it after the WindowsIdentity built from it has been disposed.
                    zero = Marshal.ReadIntPtr(ptr2);
                    using (WindowsIdentity identity = new WindowsIdentity(zero))
                        result = new WindowsPrincipal(identity).IsInRole(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, (SecurityIdentifier)null));
                }
                else
                {
                    using (WindowsIdentity identity = new WindowsIdentity(userTokenHandle))
                        result = new WindowsPrincipal(identity).IsInRole(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, (SecurityIdentifier)null));
                }
            }
            catch (Exception ex)
            {
                // The ApplicationExceptions thrown above are caught here as well, so a failed
                // token query leaves result false rather than propagating.
                functionTrace.Except(ex);
            }
            finally
            {
                if (ptr1 != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptr1);
                    ptr1 = IntPtr.Zero;
                }
                if (ptr2 != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptr2);
                    ptr2 = IntPtr.Zero;
                }
                // The variable holds the linked token handle, not a zero value; it is only
                // non-zero when the limited-token branch got that far.
                if (zero != IntPtr.Zero)
                    Kernel32.CloseHandle(zero);
            }
            functionTrace.Log(FunctionTraceLevel.Debug, "IsUserPartOfAdministratorsGroup: {0}", (object)result);
            functionTrace.Exit();
            return result;
        }

        /// <summary>
        /// result starts as true, so it stays true if the key or GroupSid value is missing, if the
        /// value is not REG_SZ, or if any exception occurs. An invalid SID string is one such case,
        /// because the SecurityIdentifier constructor throws on it. Only a completed IsInRole check
        /// can return false.
        /// </summary>
        protected bool IsUserPartOfDirectAccessUsersGroup(IntPtr userTokenHandle)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // As in the administrators check, a zero handle throws to the caller instead of being
            // absorbed by the catch block.
            if (userTokenHandle == IntPtr.Zero)
                throw new ArgumentException("userTokenHandle == IntPtr.Zero");
            bool result = true;
            try
            {
                string groupSid = string.Empty;
                using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Obrotro\\PortICA\\DirectAccessUsers"))
                {
                    if (registryKey != null)
                    {
                        object obj = registryKey.GetValue("GroupSid");
                        if (obj != null)
                        {
                            // Only REG_SZ is accepted; a REG_EXPAND_SZ or multi-string value
                            // leaves groupSid empty and takes the error-log path.
                            if (registryKey.GetValueKind("GroupSid") == RegistryValueKind.String)
                                groupSid = (string)obj;
                        }
                    }
                }
                if (groupSid != string.Empty)
                {
                    // Unlike the administrators check, no linked token is used here; membership is
                    // tested on the token exactly as passed.
                    using (WindowsIdentity identity = new WindowsIdentity(userTokenHandle))
                        result = new WindowsPrincipal(identity).IsInRole(new SecurityIdentifier(groupSid));
                }
                else
                    functionTrace.Log(FunctionTraceLevel.Error, "Failed to retrieve REG_SZ registry value [HKLM\\SOFTWARE\\Obrotro\\PortICA\\DirectAccessUsers\\GroupSid]. Does the DirectAccessUsers local security group exists?");
            }
            catch (Exception ex)
            {
                functionTrace.Except(ex);
            }
            functionTrace.Log(FunctionTraceLevel.Debug, "IsUserPartOfDirectAccessUsersGroup: {0}", (object)result);
            functionTrace.Exit();
            return result;
        }

        /// <summary>
        /// Acts as a two-stage gate. The first SAS while no warning is active switches to the SAS
        /// desktop, asks the winlogon hook to take over, filters keys, starts the timer and returns
        /// true. Further SAS events within 10 seconds return true and are ignored. A SAS 10 seconds
        /// or more later tears the warning down and returns false. For example, events at t=0, 4
        /// and 12 s give warn, ignore, release.
        /// </summary>
        protected bool HandleSasNotification()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool result = false;
            try
            {
                // With the feature disabled, the method returns false without reading or changing
                // any warning state.
                if (RemotePc.IsEnabled_SasNotification)
                {
                    object lockSasWarning = this._lockSasWarning;
                    bool lockTaken = false;
                    try
                    {
                        // The same lock is taken by CleanupSasWarning and StopSasWarning, so
                        // testing the flag and performing its side effects happen as one step
                        // against those methods.
                        System.Threading.Monitor.Enter(lockSasWarning, ref lockTaken);
                        if (System.Threading.Interlocked.Read(ref this._SasWarningIssued) == 0L)
                        {
                            // If the hook is not registered or the desktop cannot be enabled, the
                            // flag stays 0 and result stays false, so the next SAS tries the first
                            // stage again.
                            if (Singleton<CommunicationChannelsFacade>.Instance.WinlogonHookIsRegistered(this.SessionId))
                            {
                                if (this.DisplayManager.EnableSasDesktop())
                                {
                                    MsgRpcaTakeoverControlReq takeoverControlRequest = new MsgRpcaTakeoverControlReq(RpcaRequestType.TakeoverRequest);
                                    // The flag and timestamp are set before the timer starts and
                                    // the request is sent, so the 10-second window is measured
                                    // from this point.
                                    System.Threading.Interlocked.Exchange(ref this._SasWarningIssued, 1L);
                                    this._LastSasWarning = DateTime.UtcNow;
                                    StartSasWarningTimer();
                                    Singleton<CommunicationChannelsFacade>.Instance.WinlogonHookSendMessage(this.SessionId, takeoverControlRequest);
                                    Singleton<KVMControl>.Instance.EnableKeyFilter(1);
                                    result = true;
                                }
                                else
                                    functionTrace.Log("The display manager failed to enable the SAS display");
                            }
                            else
                                functionTrace.Log("WinlogonHook is not registered for this session");
                        }
                        else
                        {
                            // Both sides use UtcNow, so changes to local time such as daylight
                            // saving do not shift the window.
                            if (DateTime.UtcNow - this._LastSasWarning < new TimeSpan(0, 0, 10))
                            {
                                functionTrace.Log("Ignoring SAS event for 10 seconds");
                                result = true;
                            }
                            else
                            {
                                functionTrace.Log("Local user will be taking over the PC...");
                                // Clearing the flag first means a later SAS begins a fresh
                                // warning; the teardown steps match those in CleanupSasWarning and
                                // StopSasWarning.
                                System.Threading.Interlocked.Exchange(ref this._SasWarningIssued, 0L);
                                Singleton<KVMControl>.Instance.DisableKeyFilter(1);
                                StopSasTimer();
                                this.DisplayManager.DisableSasDesktop();
                                // The release request is sent only if the hook is still registered
                                // at this moment; otherwise the local desktop is released without
                                // any message.
                                if (Singleton<CommunicationChannelsFacade>.Instance.WinlogonHookIsRegistered(this.SessionId))
                                {
                                    MsgRpcaTakeoverControlReq takeoverControlRequest = new MsgRpcaTakeoverControlReq(RpcaRequestType.ReleaseDesktopRequest);
                                    Singleton<CommunicationChannelsFacade>.Instance.WinlogonHookSendMessage(this.SessionId, takeoverControlRequest);
                                }
                            }
                        }
                    }
                    finally
                    {
                        if (lockTaken)
                            System.Threading.Monitor.Exit(lockSasWarning);
                    }
                }
            }
            catch (Exception ex)
            {
                functionTrace.Except(ex);
            }
            functionTrace.Exit();
            return result;
        }

        /// <summary>
        /// Performs the same teardown as StopSasWarning but never sends a ReleaseDesktopRequest to
        /// the winlogon hook and reports nothing back. It does nothing when no warning is active or
        /// the feature is disabled.
        /// </summary>
        protected void CleanupSasWarning()
        {
            try
            {
                if (RemotePc.IsEnabled_SasNotification)
                {
                    // Tracing starts only when the feature is enabled, so the normal exit trace is
                    // skipped when it is disabled.
                    FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
                    object lockSasWarning = this._lockSasWarning;
                    bool lockTaken = false;
                    try
                    {
                        System.Threading.Monitor.Enter(lockSasWarning, ref lockTaken);
                        if (System.Threading.Interlocked.Read(ref this._SasWarningIssued) == 1L)
                        {
                            functionTrace.Log("Canceling SAS warning...");
                            System.Threading.Interlocked.Exchange(ref this._SasWarningIssued, 0L);
                            Singleton<KVMControl>.Instance.DisableKeyFilter(1);
                            StopSasTimer();
                            this.DisplayManager.DisableSasDesktop();
                        }
                    }
                    finally
                    {
                        if (lockTaken)
                            System.Threading.Monitor.Exit(lockSasWarning);
                    }
                    functionTrace.Exit();
                }
            }
            catch (Exception ex)
            {
                // A fresh trace is created here because the earlier one is scoped inside the if
                // block and may never have been created.
                FunctionTrace.Enter(MethodBase.GetCurrentMethod()).Except(ex);
            }
        }

        /// <summary>
        /// Returns true only if an active warning was found and torn down. It returns false when
        /// the feature is disabled, no warning is active, or an exception occurs.
        /// </summary>
        protected bool StopSasWarning()
        {
            bool result = false;
            try
            {
                if (RemotePc.IsEnabled_SasNotification)
                {
                    FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
                    object lockSasWarning = this._lockSasWarning;
                    bool lockTaken = false;
                    try
                    {
                        System.Threading.Monitor.Enter(lockSasWarning, ref lockTaken);
                        if (System.Threading.Interlocked.Read(ref this._SasWarningIssued) == 1L)
                        {
                            functionTrace.Log("Stoping SAS warning...");
                            System.Threading.Interlocked.Exchange(ref this._SasWarningIssued, 0L);
                            Singleton<KVMControl>.Instance.DisableKeyFilter(1);
                            StopSasTimer();
                            this.DisplayManager.DisableSasDesktop();
                            // The release request is conditional; when the hook is gone, the
                            // method still returns true because the local teardown has completed.
                            if (Singleton<CommunicationChannelsFacade>.Instance.WinlogonHookIsRegistered(this.SessionId))
                            {
                                MsgRpcaTakeoverControlReq takeoverControlRequest = new MsgRpcaTakeoverControlReq(RpcaRequestType.ReleaseDesktopRequest);
                                Singleton<CommunicationChannelsFacade>.Instance.WinlogonHookSendMessage(this.SessionId, takeoverControlRequest);
                            }
                            result = true;
                        }
                    }
                    finally
                    {
                        if (lockTaken)
                            System.Threading.Monitor.Exit(lockSasWarning);
                    }
                    functionTrace.Exit();
                }
            }
            catch (Exception ex)
            {
                // The exception is logged through a new trace for the same reason as in
                // CleanupSasWarning, and result keeps whatever value it had reached.
                FunctionTrace.Enter(MethodBase.GetCurrentMethod()).Except(ex);
            }
            return result;
        }

        /// <summary>
        /// Stamps the connection start and reads the client product ID under the IcaSession lock,
        /// then logs exactly one event. ACR takes precedence over _lastIsReconnect, and a plain
        /// Connect is logged otherwise. Setting the flag afterwards arms CeipLogDisconnectEvent; if
        /// a CEIP call throws, the flag keeps its previous value.
        /// </summary>
        protected void CeipLogConnectEvent(bool bAcrConnection)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                int iEdeProductId = 0;
                this._ConnectionStartTime = DateTime.Now;
                // The session lock is held only while the product ID is copied out; the CEIP calls
                // run after it has been released.
                using (LockedItem<IcaSession> lockedItem = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                    iEdeProductId = lockedItem.Item.ClientConfig.ClientProductId;
                if (bAcrConnection)
                    Singleton<Obrotro.GalretiaCeip.GalretiaCeipProv>.Instance.CeipSetEvent("Hostcore", "WS", "ACR", Obrotro.GalretiaCeip.CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE, iEdeProductId);
                else if (this._lastIsReconnect)
                    Singleton<Obrotro.GalretiaCeip.GalretiaCeipProv>.Instance.CeipSetEvent("Hostcore", "WS", "Reconnect", Obrotro.GalretiaCeip.CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE, iEdeProductId);
                else
                    Singleton<Obrotro.GalretiaCeip.GalretiaCeipProv>.Instance.CeipSetEvent("Hostcore", "WS", "Connect", Obrotro.GalretiaCeip.CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE, iEdeProductId);
                this._CeipConnectStartEventLogged = true;
            }
            catch (Exception ex)
            {
                functionTrace.Except(ex);
            }
            functionTrace.Exit();
        }

        /// <summary>
        /// Logs only after a connect event has been flagged, and clears the flag afterwards so
        /// repeated calls log a disconnect once. The Disconnect event and duration are always sent,
        /// while the six traffic counters need a successful status query. If a CEIP call throws,
        /// the flag stays set and the next call tries again.
        /// </summary>
        protected void CeipLogDisconnectEvent()
        {
            if ((!this._CeipConnectStartEventLogged))
                return;
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                int iEdeProductId = 0;
                bool bGotConnectionStatus = false;
                PROTOCOLSTATUS protocolStatus = new PROTOCOLSTATUS();
                // Product ID and protocol status are read under one lock so that both come from
                // the same IcaSession state.
                using (LockedItem<IcaSession> lockedItem = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                {
                    iEdeProductId = lockedItem.Item.ClientConfig.ClientProductId;
                    bGotConnectionStatus = lockedItem.Item.RetrieveConnectionStatus(ref protocolStatus);
                }
                Singleton<Obrotro.GalretiaCeip.GalretiaCeipProv>.Instance.CeipSetEvent("Hostcore", "WS", "Disconnect", Obrotro.GalretiaCeip.CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE, iEdeProductId);
                // The ulong cast truncates fractions; for example, a connect at 10:00:00 and a
                // disconnect at 10:05:30.9 give 330.9 s, which is stored as 330.
                Singleton<Obrotro.GalretiaCeip.GalretiaCeipProv>.Instance.CeipSetNumericValue("Hostcore", "WS", "ConnectionDuration", (ulong)(DateTime.Now - this._ConnectionStartTime).TotalSeconds, Obrotro.GalretiaCeip.CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE, iEdeProductId);
                if (!bGotConnectionStatus)
                    functionTrace.Log(FunctionTraceLevel.Error, "Failed to query ICA connection status.");
                else
                {
                    Singleton<Obrotro.GalretiaCeip.GalretiaCeipProv>.Instance.CeipSetNumericValue("Hostcore", "WS", "WdBytes(output)", protocolStatus.Output.WdBytes, Obrotro.GalretiaCeip.CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE, iEdeProductId);
                    Singleton<Obrotro.GalretiaCeip.GalretiaCeipProv>.Instance.CeipSetNumericValue("Hostcore", "WS", "WdFrames(output)", protocolStatus.Output.WdFrames, Obrotro.GalretiaCeip.CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE, iEdeProductId);
                    Singleton<Obrotro.GalretiaCeip.GalretiaCeipProv>.Instance.CeipSetNumericValue("Hostcore", "WS", "CompressedBytes(output)", protocolStatus.Output.CompressedBytes, Obrotro.GalretiaCeip.CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE, iEdeProductId);
                    Singleton<Obrotro.GalretiaCeip.GalretiaCeipProv>.Instance.CeipSetNumericValue("Hostcore", "WS", "WdBytes(input)", protocolStatus.Input.WdBytes, Obrotro.GalretiaCeip.CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE, iEdeProductId);
                    Singleton<Obrotro.GalretiaCeip.GalretiaCeipProv>.Instance.CeipSetNumericValue("Hostcore", "WS", "WdFrames(input)", protocolStatus.Input.WdFrames, Obrotro.GalretiaCeip.CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE, iEdeProductId);
                    Singleton<Obrotro.GalretiaCeip.GalretiaCeipProv>.Instance.CeipSetNumericValue("Hostcore", "WS", "CompressedBytes(input)", protocolStatus.Input.CompressedBytes, Obrotro.GalretiaCeip.CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE, iEdeProductId);
                }
                this._CeipConnectStartEventLogged = false;
            }
            catch (Exception ex)
            {
                functionTrace.Except(ex);
            }
            functionTrace.Exit();
        }

        /// <summary>
        /// Logs at most one transport event, with SSL first, then HTML5, then CGP. Nothing is
        /// logged if all three flags are zero or the config query fails. It is not tied to any
        /// flag, so each call can log again.
        /// </summary>
        protected void CeipLogConnectionState()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                int iEdeProductId = 0;
                bool bGotNetworkConfig = false;
                NETWORKCONFIG2W networkConfig2 = new NETWORKCONFIG2W();
                using (LockedItem<IcaSession> lockedItem = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                {
                    iEdeProductId = lockedItem.Item.ClientConfig.ClientProductId;
                    bGotNetworkConfig = lockedItem.Item.RetrieveStackNetworkConfig(ref networkConfig2);
                }
                if (!bGotNetworkConfig)
                    functionTrace.Log(FunctionTraceLevel.Error, "Failed to query ICA network config.");
                else if (networkConfig2.bSslInUse != 0)
                    Singleton<Obrotro.GalretiaCeip.GalretiaCeipProv>.Instance.CeipSetEvent("Hostcore", "WS", "SSL", Obrotro.GalretiaCeip.CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE, iEdeProductId);
                else if (networkConfig2.bHtml5InUse != 0)
                    Singleton<Obrotro.GalretiaCeip.GalretiaCeipProv>.Instance.CeipSetEvent("Hostcore", "WS", "HTML5", Obrotro.GalretiaCeip.CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE, iEdeProductId);
                else if (networkConfig2.bCgpInUse != 0)
                    Singleton<Obrotro.GalretiaCeip.GalretiaCeipProv>.Instance.CeipSetEvent("Hostcore", "WS", "CGP", Obrotro.GalretiaCeip.CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE, iEdeProductId);
            }
            catch (Exception ex)
            {
                functionTrace.Except(ex);
            }
            functionTrace.Exit();
        }

        /// <summary>
        /// Only a fresh connection, neither ACR nor reconnect, starts a session record, so a
        /// reconnect does not reset _SessionStartTime or log a second SessionStart.
        /// </summary>
        protected void CeipLogSessionStartEvent(bool bAcrConnection)
        {
            if (bAcrConnection)
                return;
            if (this._lastIsReconnect)
                return;
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                this._SessionStartTime = DateTime.Now;
                Singleton<Obrotro.GalretiaCeip.GalretiaCeipProv>.Instance.CeipSetEvent("Hostcore", "WS", "SessionStart", Obrotro.GalretiaCeip.CEIP_GROUPING.CEIP_GROUP_UNDEFINED, 0);
                // The flag gates CeipLogSessionTerminateEvent, so each logged start has at most
                // one matching terminate.
                this._CeipSessionStartEventLogged = true;
            }
            catch (Exception ex)
            {
                functionTrace.Except(ex);
            }
            functionTrace.Exit();
        }

        /// <summary>
        /// Does nothing unless a session start was logged. Both events use CEIP_GROUP_UNDEFINED
        /// with product ID 0, matching the start event rather than the per-client grouping used by
        /// the connect events.
        /// </summary>
        protected void CeipLogSessionTerminateEvent()
        {
            if ((!this._CeipSessionStartEventLogged))
                return;
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                Singleton<Obrotro.GalretiaCeip.GalretiaCeipProv>.Instance.CeipSetEvent("Hostcore", "WS", "SessionTerminate", Obrotro.GalretiaCeip.CEIP_GROUPING.CEIP_GROUP_UNDEFINED, 0);
                // The duration is measured from the fresh connect, so it spans any disconnects and
                // reconnects in between; 3,725.4 s of elapsed time is stored as 3725.
                Singleton<Obrotro.GalretiaCeip.GalretiaCeipProv>.Instance.CeipSetNumericValue("Hostcore", "WS", "SessionDuration", (ulong)(DateTime.Now - this._SessionStartTime).TotalSeconds, Obrotro.GalretiaCeip.CEIP_GROUPING.CEIP_GROUP_UNDEFINED, 0);
                // The flag is cleared only if both CEIP calls succeeded; after a throw it stays
                // set and a later call logs the terminate again.
                this._CeipSessionStartEventLogged = false;
            }
            catch (Exception ex)
            {
                functionTrace.Except(ex);
            }
            functionTrace.Exit();
        }
    }
}
