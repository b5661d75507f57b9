/*
 * Lets the service act on a user's session from outside it, as one part of a session state
 * machine. Most methods check that the SessionAgent or UserAgent channel for this SessionId is
 * registered, build one message and send it through CommunicationChannelsFacade. Only
 * RequestUserTokenHandle waits for a reply, which it tracks through a SendReceiveManager context.
 * Other methods grant or revoke a user SID's access to three named-pipe servers, signal named
 * global events, write the user name and domain into the configuration, run a native group-policy
 * entry point from a DLL named in the registry, and publish the session's state to WMI. Each
 * method catches and logs exceptions raised in its body instead of throwing, so callers learn of a
 * failure only from the trace or, for the token request, from a zero result.
 */
using System;
using System.IO.Pipes;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Obrotro.Diagnostics.Wmi;
using Obrotro.GroupPolicy.Accessors;
using Obrotro.ICA;
using Obrotro.Portica.Base;
using Obrotro.Portica.Configuration;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;
using FunctionTrace = Obrotro.Utils.Diagnostics.FunctionTrace;

namespace Obrotro.Portica
{
    abstract partial class WinBaseFsm : FsmActiveFsm, IDisposable
    {
        /// <summary>
        /// Asks the SessionAgent for a token handle for the given process and returns the handle
        /// value from the reply. It returns 0 when the agent isn't registered, when the reply has
        /// another message type or runtime type, or when a step throws before the handle is read,
        /// so callers must treat 0 as failure. Example: a reply of type 6149 that is a
        /// MsgUserTokenHandleRsp with Handle 1234 makes the method return 1234.
        /// </summary>
        public Int64 RequestUserTokenHandle(int targetProcessId)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose, "TargetProcessId: {0}", targetProcessId);
            // Stays 0 on every failure path, because it is only overwritten once a reply of the
            // expected type has been received.
            var userTokenHandle     = 0L;

            // Communication channel SessionAgent is required to be connected to Portica service by the time when RequestUserTokenHandle() is being called.
            //
            if (Singleton<CommunicationChannelsFacade>.Instance.SessionAgentIsRegistered(SessionId))
            {
                // (1) Form the request.
                //
                var reqMessage = new MsgUserTokenHandleReq(targetProcessId);

                // (2) Send request.
                //
                var linkedId =
                    0;
                try
                {
                    // Establish request context.
                    //
                    var rspContext = Singleton<SendReceiveManager>.Instance.EnterSendReceiveContext(reqMessage);
                    linkedId = rspContext.LinkedId;

                    functionTrace.Log(FunctionTraceLevel.Info, "Sending MsgUserTokenHandleReq with linkedId: {0}", linkedId);

                    // Send MsgUserTokenHandleReq message over communication channel to SessionAgent.
                    //
                    Singleton<CommunicationChannelsFacade>.Instance.SessionAgentSendMessage(SessionId, reqMessage);

                    // (3) Receive response.
                    //
                    functionTrace.Log(FunctionTraceLevel.Info, "Before waiting to receive MsgUserTokenHandleRsp with linkedId: {0}", linkedId);
                    // Timeout.Infinite is passed, so the wait has no time limit and there is no
                    // timeout path to a zero result. If the SessionAgent never answers, the
                    // calling thread stays blocked here.
                    Singleton<SendReceiveManager>.Instance.WaitForSendReceiveContext(rspContext, System.Threading.Timeout.Infinite);
                    functionTrace.Log(FunctionTraceLevel.Info, "After waiting to receive MsgUserTokenHandleRsp with linkedId: {0}", linkedId);

                    // The context is left before the reply is examined, and the reply is still
                    // read from rspContext afterwards.
                    Singleton<SendReceiveManager>.Instance.LeaveSendReceiveContext(rspContext);

                    // (4) Evaluate received response.
                    //
                    var rspMessage = rspContext.MessageToReceive;
                    // Two checks are made: the message type number picks the expected reply, and
                    // the `as` cast catches an object of another class that carries that number.
                    // Such an object is logged and its data is not read.
                    if (rspMessage.MessageType == 6149)
                    {
                        var userTokenHandleRsp = rspMessage as MsgUserTokenHandleRsp;
                        if (userTokenHandleRsp != null)
                        {
                            userTokenHandle = userTokenHandleRsp.Handle;
                            functionTrace.Log(FunctionTraceLevel.Info, "Succeeded to receive MsgUserTokenHandleRsp with handle: {0} linkedId: {1}", userTokenHandle, linkedId);
                        }
                        else
                        {
                            functionTrace.Log(FunctionTraceLevel.Error, "Received message of message type: {0} within invalid runtime object of type: {1}", rspMessage.MessageType,  rspMessage.GetType());
                        }
                    }
                    else
                    {
                        functionTrace.Log(FunctionTraceLevel.Error, "Received unexpected message of message type: {0}", rspMessage.MessageType);
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from entering the context, sending or waiting are logged here,
                    // and the method then returns whatever userTokenHandle holds, normally 0.
                    functionTrace.Except(ex);
                }
            }
            else
            {
                functionTrace.Log(FunctionTraceLevel.Error, "(!) Critical error: SessionAgent not registered for sessionId: {0}", this.SessionId);
            }

            functionTrace.Exit();

            return userTokenHandle;
        }

        /// <summary>
        /// Sends the enable or disable flag to the SessionAgent and does not wait for a reply, so
        /// the caller can't tell whether the devices actually changed. When RemotePc.IsEnabled is
        /// false the method does nothing at all, and it writes no log entry for that case either.
        /// </summary>
        public void EnableDisableHIDDigitizerInputDevices(bool bEnable)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose, "EnableHIDInputDevices: {0}", bEnable);

            // Don't do anything if Remote Pc is not enabled
            if (RemotePc.IsEnabled)
            {
                // Communication channel SessionAgent is required to be connected to Portica service by the time when EnableDisableHIDDigitizerInputDevices() is being called.
                //
                if (Singleton<CommunicationChannelsFacade>.Instance.SessionAgentIsRegistered(SessionId))
                {
                    try
                    {
                        // (1) Form the request.
                        //
                        var reqMessage = new MsgEnableDisableDigitizerInput(bEnable);

                        // (2) Send request.
                        //
                        Singleton<CommunicationChannelsFacade>.Instance.SessionAgentSendMessage(SessionId, reqMessage);
                    }
                    catch (Exception ex)
                    {
                        functionTrace.Except(ex);
                    }
                }
                else
                {
                    functionTrace.Log(FunctionTraceLevel.Error, "(!) Critical error: SessionAgent not registered for sessionId: {0}", this.SessionId);
                }
            }

            functionTrace.Exit();
        }

        /// <summary>
        /// Goes over the UserAgent channel rather than the SessionAgent channel, so UserAgent
        /// registration is what gates it. The stress event is raised only after the send returns
        /// without throwing; if the send fails, the event is skipped and the exception is logged.
        /// </summary>
        public void RequestStartShell()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            if (Singleton<CommunicationChannelsFacade>.Instance.UserAgentIsRegistered(SessionId))
            {
                try
                {
                    functionTrace.Log(FunctionTraceLevel.Info, "Sending MsgStartShell to UserAgent SessionId: {0}", this.SessionId);

                    // (1) Form the request.
                    //
                    var reqMessage = new MsgStartShell();

                    // (2) Send request.
                    //
                    Singleton<CommunicationChannelsFacade>.Instance.UserAgentSendMessage(SessionId, reqMessage);

                    //  Notify CDE after MsgStartShell is sent 
                    //
                    CDE.IcaStressEvent.Cde_ShellLaunchComplete((uint)this.SessionId);
                }
                catch (Exception ex)
                {
                    functionTrace.Except(ex);
                }
            }
            else
            {
                functionTrace.Log(FunctionTraceLevel.Error, "(!) Critical error: UserAgent not registered for sessionId: {0}", this.SessionId);
            }

            functionTrace.Exit();
        }

        /// <summary>
        /// Sends MsgStopShell to the UserAgent and waits for no reply. An unregistered agent
        /// produces an error log entry and no message.
        /// </summary>
        public void RequestStopShell()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // If user agent is not registered, then sdk process isn't running and no need to request.
            if (Singleton<CommunicationChannelsFacade>.Instance.UserAgentIsRegistered(SessionId))
            {
                try
                {
                    functionTrace.Log(FunctionTraceLevel.Info, "Sending MsgStopShell to UserAgent SessionId: {0}", this.SessionId);

                    // (1) Form the request.
                    //
                    var reqMessage = new MsgStopShell();

                    // (2) Send request.
                    //
                    Singleton<CommunicationChannelsFacade>.Instance.UserAgentSendMessage(SessionId, reqMessage);
                }
                catch (Exception ex)
                {
                    functionTrace.Except(ex);
                }
            }
            else
            {
                functionTrace.Log(FunctionTraceLevel.Error, "(!) Critical error: UserAgent not registered for sessionId: {0}", this.SessionId);
            }

            functionTrace.Exit();
        }

        /// <summary>
        /// Signals a named event in the Global namespace, so a process in any session that created
        /// it can see it. If no process has created the event, OpenExisting throws; the exception
        /// is caught and logged, which the comment below treats as acceptable.
        /// </summary>
        public void NotifyShellRemoteConsoleOnLock()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                // Doesn't matter if we can't open event, if shell is running without event to swith to remote console, then it will go to lock screen.
                // The reverse isolation will then be handled when shell receives WTS_SESSION_LOCK.
                var lockSessionEvent = EventWaitHandle.OpenExisting(@"Global\PICASHELL_LOCKSESSION", EventWaitHandleRights.Modify);
                // Set returns false when signalling fails. Both outcomes are only logged and
                // nothing is retried.
                var ret              = lockSessionEvent.Set();
                if (!ret)
                {
                    functionTrace.Log(FunctionTraceLevel.Error, "Failed to set Global\\PICASHELL_LOCKSESSION event");
                }
                else
                {
                    functionTrace.Log(FunctionTraceLevel.Info, "Succeeded to set Global\\PICASHELL_LOCKSESSION event");
                }
            }
            catch (Exception ex)
            {
                functionTrace.Except(ex);
            }

            functionTrace.Exit();
        }

        /// <summary>
        /// Only SessionAgent registration is checked before sending. Whether the user agent
        /// actually starts is not reported back to this method.
        /// </summary>
        public void RequestStartUserAgent()
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Info);

            // Communication channel SessionAgent is required to be connected to Portica service by the time when RequestStartUserAgent() is being called.
            //
            if (Singleton<CommunicationChannelsFacade>.Instance.SessionAgentIsRegistered(SessionId))
            {
                try
                {
                    // (1) Form the message.
                    //
                    functionTrace.Log(FunctionTraceLevel.Info, "Sending MsgStartPicaUserAgent to SessionAgent SessionId: {0}", this.SessionId);
                    var msg = new MsgStartPicaUserAgent();
                    Singleton<CommunicationChannelsFacade>.Instance.SessionAgentSendMessage(SessionId, msg);
                }
                catch (Exception ex)
                {
                    functionTrace.Except(ex);
                }
            }
            else
            {
                functionTrace.Log(FunctionTraceLevel.Error, "SessionAgent not registered for sessionId: {0}", this.SessionId);
            }

            functionTrace.Exit();
        }

        /// <summary>
        /// Two gates apply: the service-wide IsDismissScreenSaverEnabled flag, then SessionAgent
        /// registration. When the flag is false the method returns silently.
        /// </summary>
        public void RequestDismissScreenSaver()
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);

            if (PorticaService.IsDismissScreenSaverEnabled)
            {
                // Communication channel SessionAgent is required to be connected to Portica service by the time when RequestDismissScreenSaver() is being called.
                //
                if (Singleton<CommunicationChannelsFacade>.Instance.SessionAgentIsRegistered(SessionId))
                {
                    try
                    {
                        // (1) Form the message.
                        //
                        var msg = new MsgDismissScreenSaverReq();
                        Singleton<CommunicationChannelsFacade>.Instance.SessionAgentSendMessage(SessionId, msg);
                    }
                    catch (Exception ex)
                    {
                        functionTrace.Except(ex);
                    }
                }
                else
                {
                    functionTrace.Log(FunctionTraceLevel.Error, "(!) Critical error: SessionAgent not registered for sessionId: {0}", this.SessionId);
                }
            }

            functionTrace.Exit();
        }

        /// <summary>
        /// Grants the SID access to the FUS choice dialog hook pipe server. The mask allows reading
        /// and writing data, attributes and extended attributes, reading permissions, and waiting
        /// on the pipe. It leaves out changing permissions, taking ownership and creating new pipe
        /// instances, so the user can exchange data but cannot alter the pipe's security or serve
        /// it.
        /// </summary>
        public void AddUserAccessRightsToCommunicationChannelFusChoiceDialog(string userSid)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                // The SecurityIdentifier constructor throws for a null or malformed SID string.
                // That exception is caught below, so a bad SID means no rule is added and only a
                // log entry records it.
                var pipeAccessRule = new PipeAccessRule(new SecurityIdentifier(userSid), PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize, System.Security.AccessControl.AccessControlType.Allow);
                Singleton<CommunicationChannelFusChoiceDialogHookServer>.Instance.NPServer.AddPipeSecurityAccessRule(pipeAccessRule);
            }
            catch (Exception ex)
            {
                functionTrace.Except(ex);
            }

            functionTrace.Exit();
        }

        /// <summary>
        /// Builds a rule identical to the one in the matching Add method, so removal is asked to
        /// drop exactly the grant that was added. If the rights mask is changed in one method, the
        /// other must be changed to match.
        /// </summary>
        public void RemoveUserAccessRightsFromCommunicationChannelFusChoiceDialog(string userSid)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                var pipeAccessRule = new PipeAccessRule(new SecurityIdentifier(userSid), PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize, System.Security.AccessControl.AccessControlType.Allow);
                Singleton<CommunicationChannelFusChoiceDialogHookServer>.Instance.NPServer.RemovePipeSecurityAccessRule(pipeAccessRule);
            }
            catch (Exception ex)
            {
                functionTrace.Except(ex);
            }

            functionTrace.Exit();
        }

        /// <summary>
        /// Applies the same rights mask to the UserAgent pipe server, so a process running as this
        /// user may connect to that channel.
        /// </summary>
        public void AddUserAccessRightsToCommunicationChannelUserAgent(string userSid)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                var pipeAccessRule = new PipeAccessRule(new SecurityIdentifier(userSid), PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize, System.Security.AccessControl.AccessControlType.Allow);
                Singleton<CommunicationChannelUserAgentServer>.Instance.NPServer.AddPipeSecurityAccessRule(pipeAccessRule);
            }
            catch (Exception ex)
            {
                functionTrace.Except(ex);
            }

            functionTrace.Exit();
        }

        /// <summary>
        /// Mirrors the UserAgent grant with the same mask. An invalid SID is logged and nothing is
        /// removed.
        /// </summary>
        public void RemoveUserAccessRightsFromCommunicationChannelUserAgent(string userSid)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                var pipeAccessRule = new PipeAccessRule(new SecurityIdentifier(userSid), PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize, System.Security.AccessControl.AccessControlType.Allow);
                Singleton<CommunicationChannelUserAgentServer>.Instance.NPServer.RemovePipeSecurityAccessRule(pipeAccessRule);
            }
            catch (Exception ex)
            {
                functionTrace.Except(ex);
            }

            functionTrace.Exit();
        }

        /// <summary>
        /// Applies the same rights mask to the ICA interface pipe server.
        /// </summary>
        public void AddUserAccessRightsToCommunicationChannelIcaIface(string userSid)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                var pipeAccessRule = new PipeAccessRule(new SecurityIdentifier(userSid), PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize, System.Security.AccessControl.AccessControlType.Allow);
                Singleton<CommunicationChannelIcaIfaceServer>.Instance.NPServer.AddPipeSecurityAccessRule(pipeAccessRule);
            }
            catch (Exception ex)
            {
                functionTrace.Except(ex);
            }

            functionTrace.Exit();
        }

        /// <summary>
        /// Mirrors the ICA interface grant and must keep the same mask as its Add counterpart.
        /// </summary>
        public void RemoveUserAccessRightsFromCommunicationChannelIcaIface(string userSid)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                var pipeAccessRule = new PipeAccessRule(new SecurityIdentifier(userSid), PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize, System.Security.AccessControl.AccessControlType.Allow);
                Singleton<CommunicationChannelIcaIfaceServer>.Instance.NPServer.RemovePipeSecurityAccessRule(pipeAccessRule);
            }
            catch (Exception ex)
            {
                functionTrace.Except(ex);
            }

            functionTrace.Exit();
        }

        /// <summary>
        /// Builds a configuration document holding only the session username and domain, then
        /// passes its XML, with root "Config" and schema "Portica.xsd", to
        /// ConfigurationManager.Update. Any exception is only logged.
        /// </summary>
        protected void SetUsernameDomainInConfigurationManager(string username, string domain)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                var configurationDocument = new ConfigurationDocument();
                configurationDocument.Set(ConfigSession.Username, username);
                configurationDocument.Set(ConfigSession.Domain, domain);
                var configurationManager = Singleton<ConfigurationManager>.Instance;
                configurationManager.Update(configurationDocument.CreateXml("Config", "Portica.xsd"));
            }
            catch (Exception ex)
            {
                functionTrace.Except(ex);
            }

            functionTrace.Exit();
        }

        /// <summary>
        /// Runs the native group-policy entry point for the user behind the token, when the farm
        /// flag allows it. The steps are: read a DLL name from the registry, load that DLL, find
        /// its ObrotroProcessGroupPolicy export, call it with 0 and the token, and free the
        /// library. A nonzero result counts as failure, and every failure ends in the outer catch
        /// as a log entry.
        /// </summary>
        public void EvaluateResultantSetOfPolicyForUser(IntPtr userTokenHandle)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Kept outside the try block so the finally block can free the library on any path
            // after a successful load.
            var hModule       = IntPtr.Zero;

            try
            {
                // A zero token is rejected before anything else is done. The throw is caught by
                // the outer handler, so the caller sees only a log entry.
                if (userTokenHandle == IntPtr.Zero)
                    throw new ArgumentException("userTokenHandle is IntPtr.Zero");

                // The farm flag checked below is read through this accessors instance.
                var picaSessionParametersAccessors = new PicaSessionParametersAccessors(LockSetting.Lock, CacheSetting.RefetchIfNotCached);

                // Determine if we are in a FullArmor farm capable of policy deployment.
                //
                try
                {
                    // Writing the setting has its own try block, so a failure here is logged and
                    // evaluation still goes on to the flag check.
                    var fullArmorFarm = true;
                    PolicyWriter.SetSetting(picaSessionParametersAccessors, "FullArmorFarm", fullArmorFarm);
                }
                catch (Exception ex)
                {
                    functionTrace.Except(ex);
                }

                // When the flag reads false, the method only logs and neither the registry nor the
                // DLL is touched.
                if (picaSessionParametersAccessors.FullArmorFarm)
                {
                    // In a FullArmor farm => evaluate Resultant Set of Policy (RSOP) for user.
                    //
                    functionTrace.Log(FunctionTraceLevel.Info, "In a FullArmor farm => evaluate Resultant Set of Policy (RSOP) for user");

                    // Open registry key and read value of Client-Side Extension DLL name.
                    //
                    var clientSideExtensionDllName = "";
                    // OpenSubKey returns null for a missing key, and that case is turned into an
                    // exception. The value must exist and be of kind String (REG_SZ); an
                    // expandable or multi-string value is rejected.
                    using (var rk                  = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\GroupPolicy"))
                    {
                        if (rk != null)
                        {
                            var val = rk.GetValue(@"CseClientDllName");
                            if (val != null 
                                && rk.GetValueKind(@"CseClientDllName") == Microsoft.Win32.RegistryValueKind.String)
                                clientSideExtensionDllName = (string)val;
                            else
                                throw new ApplicationException(@"Failed to read registry value 'HKLM\SOFTWARE\Obrotro\GroupPolicy\CseClientDllName'");
                        }
                        else
                            throw new ApplicationException(@"Failed to open registry key 'HKLM\SOFTWARE\Obrotro\GroupPolicy'");
                    }
                    functionTrace.Log(FunctionTraceLevel.Info, "Client-Side Extension DLL path: {0}", clientSideExtensionDllName);

                    // Attach to Client-Side Extension DLL and retrieve the native function's pointer and herewith an executable delegagte.
                    //
                    hModule = Kernel32.LoadLibrary(clientSideExtensionDllName);
                    if (hModule == IntPtr.Zero)
                    {
                        // The error code is read right after the failing call and logged. The
                        // thrown exception carries only the DLL name.
                        var lastError = Marshal.GetLastWin32Error();
                        functionTrace.Log(FunctionTraceLevel.Error, "LoadLibrary failed with last error: {0}", lastError);
                        throw new ApplicationException("Failed to dynamically load Client-Side Extension DLL: " + clientSideExtensionDllName);
                    }
                    var procAddr = Kernel32.GetProcAddress(hModule, "ObrotroProcessGroupPolicy");
                    if (procAddr == IntPtr.Zero)
                    {
                        var lastError = Marshal.GetLastWin32Error();
                        functionTrace.Log(FunctionTraceLevel.Error, "GetProcAddress failed with last error: {0}", lastError);
                        throw new ApplicationException("Failed to retrieve native ObrotroProcessGroupPolicy procedure from Client-Side Extension DLL");
                    }

                    // The delegate wraps a raw address inside hModule. It is only valid until the
                    // finally block frees the library, so it must not be stored beyond this
                    // method.
                    var obrotroProcessGroupPolicy = (ObrotroProcessGroupPolicyDelegate)Marshal.GetDelegateForFunctionPointer(procAddr, typeof(ObrotroProcessGroupPolicyDelegate));

                    CDE.IcaStressEvent.Cde_CalculateRSOP((uint)this.SessionId);

                    // Invoke the interface of the Client-Side Extension DLL.
                    //
                    var result = obrotroProcessGroupPolicy(0, userTokenHandle);
                    if (result != 0)
                    {
                        functionTrace.Log(FunctionTraceLevel.Error, "Call to native ObrotroProcessGroupPolicy failed with error: {0}", result);
                        throw new ApplicationException("Call to native ObrotroProcessGroupPolicy failed with error: " + result);
                    }
                    functionTrace.Log(FunctionTraceLevel.Info, "Call to native ObrotroProcessGroupPolicy succeeded");

                    CDE.IcaStressEvent.Cde_CalculateRSOPComplete((uint)this.SessionId);

                }
                else
                {
                    // Not in a FullArmor farm => DO NOT evaluate Resultant Set of Policy (RSOP) for user.
                    //
                    functionTrace.Log(FunctionTraceLevel.Info, "Not in a FullArmor farm => DO NOT evaluate Resultant Set of Policy (RSOP) for user");
                }
            }
            catch (Exception ex)
            {
                functionTrace.Except(ex);
            }
            finally
            {
                // Cleanup.
                if (hModule != IntPtr.Zero)
                {
                    Kernel32.FreeLibrary(hModule);
                }
            }

            functionTrace.Exit();
        }

        /// <summary>
        /// Signals a global event in the same way as the lock notification. When the event doesn't
        /// exist, the open throws and the exception is logged; the comment below says the waiting
        /// process times out in that case.
        /// </summary>
        public void NotifyUsbServicePoliciesReady()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                // Doesn't matter if we can't open event, LSP process will timeout if service is not listening to event
                var usbServicePoliciesReadyEvent = EventWaitHandle.OpenExisting(@"Global\CTX_USB_SVC_POLICIES_READY", EventWaitHandleRights.Modify);

                // The result of Set is only logged, and there is no retry.
                var ret = usbServicePoliciesReadyEvent.Set();
                if (!ret)
                {
                    functionTrace.Log(FunctionTraceLevel.Error, "Failed to set Global\\CTX_USB_SVC_POLICIES_READY event");
                }
                else
                {
                    functionTrace.Log(FunctionTraceLevel.Info, "Succeeded to set Global\\CTX_USB_SVC_POLICIES_READY event");
                }
            }
            catch (Exception ex)
            {
                functionTrace.Except(ex);
            }

            functionTrace.Exit();
        }

        /// <summary>
        /// Copies this session's current state and identity into its WMI metric, stores it, and
        /// then fires a Modify event. This order means listeners are notified only after the
        /// repository holds the new values. Any exception is logged twice: once as a trace
        /// exception and once as an error carrying its message.
        /// </summary>
        public void UpdateWMI()
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                // The metric is keyed by the decimal text of SessionId; for example, session 3
                // uses the key "3".
                var iceMetric      = Singleton<WmiMetricRepository>.Instance.GetMetric<Obrotro_ICAService_Session>(SessionId.ToString());
                iceMetric.SessionId   = SessionId;
                // StateName and State are both read from the base state machine, giving the name
                // and enum index of the current state.
                iceMetric.StateName   = base.CurrentStateName;
                iceMetric.State       = base.CurrentStateEnumIndex;
                iceMetric.UserName    = Username;
                iceMetric.DomainName  = Domain;
                // SessionKey is stored as text through ToString.
                iceMetric.SessionKey  = SessionKey.ToString();
                Singleton<WmiMetricRepository>.Instance.UpdateMetric(iceMetric);
                Singleton<SessionManager>.Instance.FireWmiEvent(SessionId, ICAServiceUpdateType.Modify);
            }
            catch (Exception ex)
            {
                functionTrace.Except(ex);
                functionTrace.Log(FunctionTraceLevel.Error, "UpdateWMI failed with generic exception {0}", ex.Message);
            }

            functionTrace.Exit();
        }
    }
}
