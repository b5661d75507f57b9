using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using IcaCdeStressAssembly;
using Obrotro.GroupPolicy.Accessors;
using Obrotro.Diagnostics;
using Obrotro.Portica.Base;
using Obrotro.Portica.Base.Utils;
using Obrotro.Portica.ICA;
using Obrotro.Portica.Interop;
using Obrotro.StackControlCallback;
using Obrotro.Utils.Diagnostics;


namespace Obrotro.Portica
{
    internal abstract partial class WinBaseFsm: FsmActiveFsm, IDisposable
    {

        protected bool SwitchToRemoteConsoleDisplay(int displayChangeMaxAttempt, int displayChangeWaitMilliseconds)
        {
            FunctionTrace f = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            bool success = false;
            f.Log("Aquiring IcaSession lock");
            try
            {
                ICA_REDRAW_SCREEN redrawScreen;
                using (LockedItem<IcaSession> sessionItem = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                {
                    f.Log("IcaSession lock Aquired => calling AllocateIcaRedrawScreenMsg");
                    redrawScreen = sessionItem.Item.AllocateIcaRedrawScreenMsg();
                    if (redrawScreen.BitsPerPixel >= 24)
                    {
                        redrawScreen.BitsPerPixel = 32;
                    }
                }

                int timesChanged = 0;
                while (!success)
                {
                    f.Log("Attempting Thinwire Switch...");
                    if (DisplayManager.RedrawScreen(redrawScreen))
                    {
                        f.Log("Set Thinwire for Switch ICA succeeded.");
                        success = true;
                        break;
                    }
                    else if (++timesChanged >= displayChangeMaxAttempt)
                    {
                        f.Log("Set Thinwire for Switch ICA failed.");
                        break;
                    }
                    else
                    {
                        Thread.Sleep(displayChangeWaitMilliseconds);
                    }
                }

                // Update the HotCache so that the IcaListenerFsm 
                // knows if it is currently in a remote console session.
                DisplayManager.NotifyLogon();
            }
            catch (Exception ex)
            {
                f.Except(ex);
            }
            finally
            {
                // If the ICA session did not come up, cancel it.
                if (!success)
                {
                    CleanupSession(EndSessionCaps.StopStackMgr | EndSessionCaps.IssueLockWorkstation, true);
                    f.Log(FunctionTraceLevel.Error,
                              "(!) Critical error: switch to remote console display failed for sessionId: {0}", SessionId);
                }
            }

            f.Exit();

            return success;
        }


        protected void CleanupSession(EndSessionCaps caps, bool restoreConsole)
        {
            CleanupSession(caps, restoreConsole, BROKENCLASS.Unknown);
        }


        protected void CleanupSession(EndSessionCaps caps, bool restoreConsole, BROKENCLASS brokenReason)
        {
            uint cleanupSessionListenersCancelDelay = PorticaService.CleanupSessionListenersCancelDelay;

            FunctionTrace f = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Info,
                                                          "Caps: {0} RestoreConsole: {1} BrokenReason: {2} CleanupSessionListenersCancelDelay: {3}", (uint) caps, restoreConsole, brokenReason, cleanupSessionListenersCancelDelay);

            CeipLogDisconnectEvent();

            StopSasWarning();

            // if this session was disconnected gracefully, the BrokenReason is not set
            if (brokenReason == BROKENCLASS.Unknown)
            {
                // get this information from the ICA layer
                using (LockedItem<IcaSession> sessionItem = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                {
                    if (sessionItem != null && sessionItem.Item != null)
                    {
                        brokenReason = sessionItem.Item.BrokenReason;
                    }
                    else
                    {
                        f.Log(FunctionTraceLevel.Trace, "Unable to retrieve IcaSession object (expected) => not setting BrokenReason");
                    }
                }
            }


            f.Log(FunctionTraceLevel.Trace, "BrokenReason: {0}", brokenReason);

            // If we're currently listening on an acr transient connection port, start a
            // transientTimer, and stopping this IcaStack will result in starting the
            // decision timer in the StackManager which starts the appropriate listeners.
            bool isListeningForAcrTransient = false;
            if (EndSessionCaps.StopAcrTransient == (caps & EndSessionCaps.StopAcrTransient))
            {
                isListeningForAcrTransient = Singleton<StackManager>.Instance.Acr.CheckForTransientListening(brokenReason);
            }

            if (false == isListeningForAcrTransient)
            {
                Singleton<StackManager>.Instance.Acr.ClearCookie();
            }


            // during a network outage (e.g. cable pulling), the underlying TCP stack holds up to when the TCP_INFO
            // gets terminated => only if this happens the ACR will start listening again. If the ICA stack is stopped
            // before this event, we cannot start the ACR listener
            // To fix this, the ACR will be started early => this is about 500ms earlier compared to
            // stopping the ICA stack first => the ACR listener will be start earlier and more reliable.
            // NOTE: This also applies to the scenario where an ACR reconnection is in progress and no CEB has arrived yet
            bool isReacrInProgress = (brokenReason == BROKENCLASS.DisconnectForAcrReconnection);

            // stop the listener before, so that this session does not prevent a new 
            // reconnection attempt
            if (false == isReacrInProgress)
            {
                if (EndSessionCaps.StopListeners == (caps & EndSessionCaps.StopListeners))
                {
                    if (cleanupSessionListenersCancelDelay == 0)
                    {
                        Singleton<StackManager>.Instance.StopListeners(true);
                    }
                    else if (cleanupSessionListenersCancelDelay != UInt32.MaxValue)
                    {
                        Singleton<StackManager>.Instance.StopListenersWithDelay(cleanupSessionListenersCancelDelay, true);
                    }

                }
            }


            f.Log("Set IsIcaSessionDisconnecting HotCache boolean to true");
            Singleton<HotCache>.Instance.IsIcaSessionDisconnecting = true;

            if (EndSessionCaps.IssueLockWorkstation == (caps & EndSessionCaps.IssueLockWorkstation))
            {
                if (false == CurrentStateName.Contains("Locked"))
                {
                    if (isListeningForAcrTransient || isReacrInProgress || RemotePc.IsEnabled)
                    {
                        // Hack for ACR and workspace control: for both timeouts a SWITCH_CONSOLE_STATUS message is received
                        // which is a user initiated action (MU/OU)
                        // => in this scenario do not lock the workstation (=> EXIT won't be reported to backend)

                        bool success = SessionLockedEvent.Reset();
                        if (false == success)
                        {
                            f.Log(FunctionTraceLevel.Error, "Failed to reset SessionLockedEvent");
                        }

                        // calling LockWorkStation API to lock the session
                        RequestLockWorkstation(false);

                        f.Log("START - Waiting up to 10 seconds for session to be locked");

                        success = SessionLockedEvent.WaitOne(10000);
                        if (false == success)
                        {
                            f.Log("Timeout waiting for session to be locked");
                        }
                        else
                        {
                            f.Log("END - Wait for session to be locked");
                        }
                    }
                    else
                    {

                        RequestLockWorkstation(false);
                    }
                }
                else
                {

                    RequestLockWorkstation(false);
                }
            }

            using (LockedItem<IcaSession> sessionItem = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
            {
                if (sessionItem != null && sessionItem.Item != null)
                {
                    sessionItem.Item.DisableDriver();

                    bool success = DisplayManager.SwitchDisplayToLocal(restoreConsole);
                    if (false == success)
                    {
                        f.Log(FunctionTraceLevel.Error, "DisplayManager.SwitchDisplayToLocal failed");
                    }

                    // do not call Singleton<StackManager>.Instance.StopWinstationMonitor 
                    // => resources associated with this ICA session cannot be freed, otherwise 
                    //    relaunch issues will occur on the next launch

                    // do not stop the ICA session here, this would
                    // interfere with the reconnect timer for ACR
                    sessionItem.Item.SetPendingShutdown();
                }
                else
                {
                    f.Log(FunctionTraceLevel.Trace, "Unable to retrieve IcaSession object (expected)");
                }
            }

            // if the ICA stack was already stopped earlier, stopping it now will result in an exception (thrown from native layer)
            if (isListeningForAcrTransient || (EndSessionCaps.StopStackMgr == (caps & EndSessionCaps.StopStackMgr) && (false == isReacrInProgress)))
            {
                Singleton<StackManager>.Instance.StopIcaSession(true);
            }
                
            // Reset the HotCache Flag regardless
            Singleton<HotCache>.Instance.SetIsIcaSessionRunning(false, -1);


            f.Log("Set IsIcaSessionDisconnecting HotCache boolean back to false");
            Singleton<HotCache>.Instance.IsIcaSessionDisconnecting = false;

            // Reset the SmartCard HotCache state
            Singleton<HotCache>.Instance.IsSmartCard = false;


            if (restoreConsole)
            {
                // Re-enable ctrl-alt-del processing locking
                Singleton<KVMControl>.Instance.SessionEnd();
                EnableDisableHIDDigitizerInputDevices(true);
            }


            // Determine state transition if fast reconnect is enabled.
            // If the session/workstation was locked previously, force ACR authentication if there is any ACR connection.
            // Because session workspace control or (IcaWindowStationMonitor) device removal may ask user to
            // authenticate via restart ICA session, this may result in a non-authenticated ACR connection which then
            // reconnects on the same desktop.
            bool isForceAcrReauthentication = false;

            string state = CurrentStateName;
            if (state.Contains("Locked"))
            {
                if (isListeningForAcrTransient || isReacrInProgress)
                {
                    f.Log(FunctionTraceLevel.Trace, "Current state: {0} => force ACR reauthentication upon ACR reconnection if any", state);
                    isForceAcrReauthentication = true;
                }
            }

            Singleton<SessionManager>.Instance.SetDisplayManager(null);

            if (isListeningForAcrTransient)
            {
                Singleton<StackManager>.Instance.StartListenersForAcrTransientListening(Acr.TransientTimeout, true);
            }

            CleanupAcrDecisionBooleans();

            if (isForceAcrReauthentication)
            {
                _bAcrForceRequiresReauthentication = true;
            }

            //
            // CAUTION:  After this point, since we are no longer referencing any variables / state
            // within the FSM; the state machine may actually tear itself down.  This is because
            // we may have notified the StackManager via the Singleton reference - thus allowing it to initiate
            // all the cleanup which may also occur w/i the FSM.  In all cases this is safe to do.
            //

            // clear the last IsReconnect
            CleanupLastIsReconnect();

            // clear the last ENCRYPTION_LEVEL
            CleanupLastEncryptionLevel();

            // clear the last LICENSE_RESULT
            CleanupLastLicenseResult();

            // clear the data about client sends credentials
            CleanupLastClientCredentialsLogonUserStatus();

            // clear the last brokered user SID
            CleanupLastBrokeredUserSid();

            SetCleanupSessionCompletedEvent();


            // PORTICA_STATUS reports
            Singleton<StackManager>.Instance.SignalDisconnected(false);

            f.Exit();
        }



        protected void CleanupLastIsReconnect()
        {
            FunctionTrace f = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            _lastIsReconnect = false;

            f.Exit();
        }


        protected void CleanupLastEncryptionLevel()
        {
            FunctionTrace f = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            _lastEncryptionLevel = ENCRYPTION_LEVEL.ENCRYPTION_LEVEL_BASIC;

            f.Exit();
        }


        protected void CleanupLastLicenseResult()
        {
            FunctionTrace f = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            _lastLicenseResult = LICENSE_RESULT.LICENSE_RESULT_LICENSED;
            
            _lastLicenseMessage = "";
            _lastLicenseMessageTitle = "";

            f.Exit();
        }


        protected void CleanupLastRemoteSessionValidateConnectionStatus()
        {
                FunctionTrace f = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            _lastRemoteSessionValidateConnectionStatus = RemoteSessionValidateConnectionStatus.NotCalled;

                f.Exit();
        }

        protected void CleanupLastClientCredentialsLogonUserStatus()
        {
            FunctionTrace f = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            _lastClientCredentialsLogonUserStatus = ClientCredentialsLogonUserStatus.NotCalled;
            _lastClientCredentialsLogonUserSid = string.Empty;

            f.Exit();
        }

        protected void CleanupLastBrokeredUserSid()
        {
            FunctionTrace f = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            _lastBrokeredUserSid = string.Empty;

            f.Exit();
        }

        internal void TransferLastIsReconnectFromOtherFsm(WinBaseFsm otherFsm)
        {
            FunctionTrace f = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            f.Log("Last IsReconnect transferred: {0}", otherFsm._lastIsReconnect);
            _lastIsReconnect = otherFsm._lastIsReconnect;

            f.Exit();
        }


        internal void TransferLastEncryptionLevelFromOtherFsm(WinBaseFsm otherFsm)
        {
            FunctionTrace f = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            f.Log("Last ENCRYPTION_LEVEL transferred: {0}", otherFsm._lastEncryptionLevel);
            _lastEncryptionLevel = otherFsm._lastEncryptionLevel;

            f.Exit();
        }


        internal void TransferLastLicenseResultFromOtherFsm(WinBaseFsm otherFsm)
        {
            FunctionTrace f = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            f.Log("Last LICENSE_RESULT transferred: {0}", otherFsm._lastLicenseResult);
            _lastLicenseResult = otherFsm._lastLicenseResult;
            _lastLicenseMessage = otherFsm._lastLicenseMessage;
            _lastLicenseMessageTitle = otherFsm._lastLicenseMessageTitle;

            f.Exit();
        }


        internal void TransferLastRemoteSessionValidateConnectionStatus(WinBaseFsm otherFsm)
        {
            FunctionTrace f = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            f.Log("Last Brokered RemoteSession ValidateConnection error indicator transferred: {0}", otherFsm._lastRemoteSessionValidateConnectionStatus);
            _lastRemoteSessionValidateConnectionStatus = otherFsm._lastRemoteSessionValidateConnectionStatus;

            f.Exit();
        }

        internal void TransferLastBrokeredUserSid(WinBaseFsm otherFsm)
        {
            FunctionTrace f = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            f.Log("Last Brokered UserSid transferred: {0}", otherFsm._lastBrokeredUserSid);
            _lastBrokeredUserSid = otherFsm._lastBrokeredUserSid;

            f.Exit();
        }


        protected void EnableMultiStream(ref MSI_RESULTANT_INFO msiResultant)
        {
            FunctionTrace f = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            using (LockedItem<IcaSession> sessionItem = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
            {
                if (sessionItem != null)
                {
                    f.Log(FunctionTraceLevel.Trace, "Send MultiStream (MSI) user policy to RemoteConsole (ICA) Stack");
                    sessionItem.Item.EnableMultiStream(ref msiResultant);
                }
            }

            f.Exit();
        }


        protected void QueryMultiStreamCapabilities(ref CAP_MULTI_STREAM_ICA capMsi)
        {
            FunctionTrace f = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            using (LockedItem<IcaSession> sessionItem = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
            {
                if (sessionItem != null)
                {
                    f.Log(FunctionTraceLevel.Trace, "Query MultiStream (MSI) capabilities from the (ICA) Stack");
                    sessionItem.Item.QueryMultiStreamCapabilities(ref capMsi);
                }
            }

            f.Exit();
        }


        protected byte[] CalculateCredentialSecurityHash(string stringToHash)
        {
            FunctionTrace f = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            if (stringToHash == null)
            {
                throw new ArgumentNullException("stringToHash");
            }

            IntPtr bytePtr = IntPtr.Zero;
            int pcbDataSize = 0;

            byte[] bytes = null;

            try
            {

                f.Log(FunctionTraceLevel.Trace, "Calling CredentialSecurity.CredSec_HashTicket with algorithm version: {0}", Singleton<BrokerAgentFacade>.Instance.StackCredSecAlg);

                bool success = CredentialSecurity.CredSec_HashTicket((int)Singleton<BrokerAgentFacade>.Instance.StackCredSecAlg, stringToHash, out bytePtr, out pcbDataSize);
                if (!success || bytePtr == IntPtr.Zero || pcbDataSize == 0)
                {
                    f.Log(FunctionTraceLevel.Error, "CredentialSecurity.CredSec_HashTicket failed for stringToHash of length: {0}", stringToHash.Length);
                    bytes = new byte[0];
                }
                else
                {
                    f.Log("CredentialSecurity.CredSec_HashTicket succeeded for stringToHash of length: {0}", stringToHash.Length);
                    bytes = new byte[pcbDataSize];
                    Marshal.Copy(bytePtr, bytes, 0, pcbDataSize);
                }
            }
            finally
            {
                if (bytePtr != IntPtr.Zero)
                {
                    CredentialSecurity.CredSec_FreeMemory(bytePtr, pcbDataSize);
                }
            }

            f.Exit();

            return bytes;
        }


        protected ConnectionDetails BuildRemoteConsoleConnectionDetails()
        {
            FunctionTrace f = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            ConnectionDetails rcDetails = new ConnectionDetails();

            
            String ticket               = String.Empty;


            // Handle RC REST Wrapper for SessionGUID
            rcDetails.SessionKeys = new string[1];
            rcDetails.SessionKeys[0] = SessionKey.ToString();


            rcDetails.UserSid = _userSid;
            


            using (LockedItem<IcaSession> sessionItem = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
            {
                rcDetails.BrowserName           = ParsePublishedName(sessionItem.Item.ClientConfig.InitialProgram);

                CTX_SOCKADDR lCTX_SOCKADDR;

                lCTX_SOCKADDR                   = sessionItem.Item.ClientConfig.ClientSockAddress;
                rcDetails.ClientAddress         = lCTX_SOCKADDR.IPAddress.ToString();

                lCTX_SOCKADDR                   = sessionItem.Item.ClientConfig.ClientSockAddress;
                switch (lCTX_SOCKADDR.AddressFamily)
                {
                    case AddressFamily.InterNetwork:
                        rcDetails.ClientAddressType = IP_ADDRESS_TYPE.IP_ADDRESS_TYPE_IPV4;
                        break;
                    case AddressFamily.InterNetworkV6:
                        rcDetails.ClientAddressType = IP_ADDRESS_TYPE.IP_ADDRESS_TYPE_IPV6;
                        break;
                    default:
                        rcDetails.ClientAddressType = IP_ADDRESS_TYPE.IP_ADDRESS_TYPE_IPV4;
                        break;
                }

                rcDetails.ClientHardwareID      = (int) sessionItem.Item.ClientConfig.SerialNumber;
                rcDetails.ClientName            = sessionItem.Item.ClientConfig.ClientName;
                ticket                          = sessionItem.Item.ClientConfig.LaunchRef;
            }

            
            rcDetails.Protocol                  = PROTOCOL_TYPE.PROTOCOL_TYPE_ICA;


            String lTicketType  = TicketType;
            String lTicket      = Ticket;
            f.Log(FunctionTraceLevel.Trace, "Retrieved LauchRef: {0} TicketType: {1} Ticket: {2}",
                ticket != null ? ticket : "is null",
                lTicketType != null ? lTicketType : "is null",
                lTicket != null ? "is set" : "is null");

            // For the launchRef
            byte[] bytes = null;
            if (ticket != null)
            { 
                f.Log(FunctionTraceLevel.Info, "Calling CalculateCredentialSecurityHash for launchRef");
                bytes = CalculateCredentialSecurityHash(ticket); 
            }
            else                   
            { 
                bytes = new byte[0]; 
            }
            rcDetails.LaunchRefHash = bytes;

            // For the ticket
            bytes = null;
            if (Ticket != null)
            { 
                f.Log(FunctionTraceLevel.Info, "Calling CalculateCredentialSecurityHash for ticket");
                bytes = CalculateCredentialSecurityHash(lTicket);
            }
            else
            {
                bytes  = new byte[0];
            }
            rcDetails.TicketHash = bytes;

            f.Log(FunctionTraceLevel.Trace, "ConnectionDetails.SessionKeys: {0}", rcDetails.SessionKeys != null? rcDetails.SessionKeys[0].ToString(): "is null"); // Handle RC REST Wrapper for SessionGUID
            f.Log(FunctionTraceLevel.Trace, "ConnectionDetails.UserSid: {0}", rcDetails.UserSid);
            f.Log(FunctionTraceLevel.Trace, "ConnectionDetails.BrowserName: {0}", rcDetails.BrowserName);
            f.Log(FunctionTraceLevel.Trace, "ConnectionDetails.ClientAddess: {0}", rcDetails.ClientAddress);
            f.Log(FunctionTraceLevel.Trace, "ConnectionDetails.ClientAddressType: {0}", rcDetails.ClientAddressType);
            f.Log(FunctionTraceLevel.Trace, "ConnectionDetails.ClientHardwareID: {0}", rcDetails.ClientHardwareID);
            f.Log(FunctionTraceLevel.Trace, "ConnectionDetails.ClientName: {0}", rcDetails.ClientName);
            f.Log(FunctionTraceLevel.Trace, "ConnectionDetails.Protocol: {0}", rcDetails.Protocol);
            f.Log(FunctionTraceLevel.Trace, "ConnectionDetails.LaunchRefHash: {0}", rcDetails.LaunchRefHash != null ? BitConverter.ToString(rcDetails.LaunchRefHash) : "is null");
            f.Log(FunctionTraceLevel.Trace, "ConnectionDetails.TicketHash: {0}", rcDetails.TicketHash != null? BitConverter.ToString(rcDetails.TicketHash): "is null");

            f.Exit();

            return rcDetails;
        }

    }

}
