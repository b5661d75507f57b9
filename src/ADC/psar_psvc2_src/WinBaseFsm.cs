/*
 * Helpers for a remote-session state machine. The disconnect and logoff helpers impersonate the
 * stored user token (UserTokenHandle) around Windows Terminal Services calls. If no token is held,
 * logoff is instead requested from the session agent by message. Settings are read from the
 * registry: the auto-logon timeout, whether credentials must be prompted for, and the client
 * encryption level compared against the policy level. Three System.Timers timers (auto-logon, SAS
 * warning, disconnected) run their Elapsed handlers on thread-pool threads. Those handlers post an
 * FSM event, trigger a console disconnect or log the remote console user off. All methods share
 * SessionId, UserTokenHandle and the timer fields.
 */
using System;
using System.Timers;
using Obrotro.Diagnostics;
using Obrotro.Portica.Base;
using Obrotro.Portica.Configuration;
using Obrotro.Portica.EventLog;
using Obrotro.Portica.Interop;
using Obrotro.ICA;
using Obrotro.StackControlCallback;
using Obrotro.Utils.Diagnostics;
using Microsoft.Win32;
using System.Security.Principal;
using System.Runtime.InteropServices;

namespace Obrotro.Portica
{
    abstract partial class WinBaseFsm : FsmActiveFsm, IDisposable
    {
        public  void TriggerRemoteConsoleDisconnect()
        {
            FunctionTrace ft = Obrotro.Utils.Diagnostics.FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            // The shared session object is taken under its container lock and held for the whole
            // TriggerDisconnect call, so no other holder of the lock can swap or clear it
            // meanwhile.
            using (LockedItem<IcaSession> li = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
            {
                //Since the CGPMIcaServiceProxy works asynclhronously,  we may still get a disconnect even though the remote console and session 
                //may have been destroyed.
                if ((li != null) && (li.Item != null))
                {
                    // Reached only when both the locked item and its session exist. The else
                    // branch is the normal case after the session has already been torn down.
                    li.Item.TriggerDisconnect();
                }
                else
                {
                    ft.Log(FunctionTraceLevel.Info, "Unable to retrieve IcaSession object (expected) => not triggering disconnect");
                }

            }
            ft.Exit();
        }

        internal void TriggerRemoteSessionDisconnect(bool synchronous)
        {
            FunctionTrace ft = Obrotro.Utils.Diagnostics.FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            // Every exception, including the one thrown for a missing token, is caught and logged
            // below, so callers never see a failure from this method.
            try
            {
                if (UserTokenHandle == IntPtr.Zero)
                {
                    throw new InvalidOperationException("UserTokenHandle == IntPtr.Zero");
                }

                // Calling WTSDisconnectSession under the session user's identity lets the call run
                // with that user's rights on its own session. The using block reverts the
                // impersonation when it ends, even if the call throws.
                WindowsIdentity userIdentity = new WindowsIdentity(UserTokenHandle); 
                using (userIdentity.Impersonate())
                {
                    // With synchronous true, the call waits for the disconnect to finish. A false
                    // return is only logged, with the Win32 error code, and is not reported to the
                    // caller.
                    bool ret = Wtsapi32.WTSDisconnectSession(Wtsapi32.WTS_CURRENT_SERVER_HANDLE, (uint) SessionId, synchronous);
                    if (!ret)
                    {
                        int lastError = Marshal.GetLastWin32Error();
                        ft.Log(FunctionTraceLevel.Error,  "Wtsapi32.WTSDisconnectSession: failed with last error: {0}", lastError);
                    }
                }
            }
            catch (Exception ex)
            {
                ft.Except(ex);
            }
            ft.Exit();
        }

        protected void TriggerSessionLogoff()
        {
            FunctionTrace ft = Obrotro.Utils.Diagnostics.FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            try
            {
                // No token means the session cannot be logged off by impersonation, so the logoff
                // request goes to the per-session agent, if one is registered for SessionId.
                if (UserTokenHandle == IntPtr.Zero)
                {
                    //This is the case when the users logs off while still kept connected on the machine.
                    if (Singleton<CommunicationChannelsFacade>.Instance.SessionAgentIsRegistered(SessionId))
                    {
                        ft.Log(FunctionTraceLevel.Info,  "Sending MsgLogoffSessionReq to SessionAgent, SessionId={0}", SessionId);
                        MsgLogoffSessionReq msg = new MsgLogoffSessionReq();
                        // The request is fire-and-forget: no reply is awaited here.
                        Singleton<CommunicationChannelsFacade>.Instance.SessionAgentSendMessage(SessionId, msg);
                    }
                    else
                    {
                        ft.Log(FunctionTraceLevel.Error, "SessionAgent is not registered, SessionId={0}", SessionId);
                    }
                }
                else
                {
                    bool ret = false;
                    WindowsIdentity userIdentity = new WindowsIdentity(UserTokenHandle); 
                    using (userIdentity.Impersonate())
                    {
                        // The last argument, false, asks WTSLogoffSession not to wait for the
                        // logoff to complete. The result is kept in ret so it can be checked after
                        // impersonation has been reverted.
                        ret = Wtsapi32.WTSLogoffSession(Wtsapi32.WTS_CURRENT_SERVER_HANDLE, (uint) SessionId, false );
                    }

                    if (!ret)
                    {
                        int lastError = Marshal.GetLastWin32Error();
                        ft.Log(FunctionTraceLevel.Error, "Wtsapi32.WTSLogoffSession: failed with last error: {0}", lastError);
                    }


                }
                
            }
            catch (Exception ex)
            {
                ft.Except(ex);
            }            

            ft.Exit();
        }

        protected bool IsEncryptionLevelOk(int sessionId)
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            ConfigurationManager configMgnr = Singleton<ConfigurationManager>.Instance;

            // The check defaults to passing. It fails only when a client level is read
            // successfully and is below the policy level.
            bool isOk = true;

            // policyEncryptionLevelVal starts as the policy level. GetNumberValue then overwrites
            // it by ref with the client's level, so after the read it no longer holds the policy
            // value.
            uint policyEncryptionLevelVal = (uint)_lastEncryptionLevel;
            PolicyEL policyEl = (PolicyEL)policyEncryptionLevelVal;
            // A policy level of NONE skips the check entirely and returns true.
            if (policyEl == PolicyEL.PN_ENCRYPTIONLEVEL_NONE)
            {
                //In some cases encryption level may have not been set (in FTE systems for example). In this case
                //we are skipping the check.
                ft.Log(FunctionTraceLevel.Verbose, "Encryption level check: policy encryption level set to zero");
            }
            else
            {

                Status status = configMgnr.GetNumberValue(ConfigClient.EncryptionLevel, ref policyEncryptionLevelVal);
                // A failed read of the client level is logged as an error but leaves isOk true, so
                // the session is not rejected.
                if (status != Obrotro.Portica.Configuration.Status.Success)
                {
                    ft.Log(FunctionTraceLevel.Error, "Encryption level check: Could not retrieve client encryption level");
                }
                else
                {
                    ClientEL clientEncryptionLevel = (ClientEL)policyEncryptionLevelVal;
                    // The policy enum is mapped onto the client enum so the two can be compared by
                    // ordinal. For example, policy RC5_56 becomes CRYPT_LEVEL_RC5_56, which a
                    // client at RC5_128 passes (assuming the enum values rise with strength) and a
                    // client at RC5_40 fails.
                    ClientEL policyClientEncryptionLevel = ConvertToClientEL(policyEl);

                    //Now let's see what we got.
                    if (clientEncryptionLevel >= policyClientEncryptionLevel)
                    {
                        ft.Log(FunctionTraceLevel.Verbose, "Encryption level check: passed");
                        //Encryption level is fine
                    }
                    else
                    {
                        ft.Log(FunctionTraceLevel.Error, "Encryption level check: client encryption level too low Client: {0} Policy: {1}", clientEncryptionLevel, policyClientEncryptionLevel);
                        // Besides the trace, an event-log entry is written so the rejection is
                        // visible outside the debug trace.
                        ObrotroProvider.EventWriteErrorEncryptionLevelTooLow("");
                        isOk = false;
                    }
                }
            }

            ft.Exit("Result: {0}", isOk);

            return isOk;
        }

        protected ClientEL ConvertToClientEL(PolicyEL policyEncryptionLevel)
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            // Starts at CRYPT_LEVEL_NONE, which is also the result for any policy value not
            // listed, such as an out-of-range integer cast in from configuration.
            ClientEL ret = ClientEL.CRYPT_LEVEL_NONE;

            switch (policyEncryptionLevel)
            {
                case PolicyEL.PN_ENCRYPTIONLEVEL_NONE:
                ret = ClientEL.CRYPT_LEVEL_NONE;
                    break;
                case PolicyEL.PN_ENCRYPTIONLEVEL_BASIC:
                    // The policy BASIC level maps to CRYPT_LEVEL_BASIC_NONE. The remaining cases
                    // map RC5 levels one-to-one by key size.
                    ret = ClientEL.CRYPT_LEVEL_BASIC_NONE;
                    break;
                case PolicyEL.PN_ENCRYPTIONLEVEL_RC5_LOGIN:
                    ret = ClientEL.CRYPT_LEVEL_RC5_0;
                    break;
                case PolicyEL.PN_ENCRYPTIONLEVEL_RC5_40:
                    ret = ClientEL.CRYPT_LEVEL_RC5_40;
                    break;
                case PolicyEL.PN_ENCRYPTIONLEVEL_RC5_56:
                    ret = ClientEL.CRYPT_LEVEL_RC5_56;
                    break;
                case PolicyEL.PN_ENCRYPTIONLEVEL_RC5_128:
                    ret = ClientEL.CRYPT_LEVEL_RC5_128;
                    break;
                default:
                    ft.Log(FunctionTraceLevel.Error, "Invalid encryption level: {0}", policyEncryptionLevel);
                    break;
                
            }

            ft.Exit("Result: {0}", ret);
            return ret;
        }

        private string ParsePublishedName(string initialProgram)
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Verbose, "initialProgram: {0}", initialProgram);
            // Input that does not start with '#' followed by at least one more character yields an
            // empty string.
            string ret = string.Empty;

            // A published name is marked by a leading '#'. For example, "#Notepad" yields
            // "Notepad".
            if (initialProgram.Length > 1 && initialProgram[0] == '#')
            {               
                if (initialProgram.Length > 2 && initialProgram[1] == '"')
                {
                    // The search for the closing quote starts at index 2, just past the opening
                    // quote. For example, "#\"My App\" /x" finds index 8 and returns "My App".
                    int secondComma = initialProgram.IndexOf('"', 2);
                    // An index of 2 means the quotes are empty ("#\"\"…"), and -1 means there is
                    // no closing quote. In both cases the whole text after '#' is returned, quote
                    // characters included.
                    if (secondComma > 2)
                    {
                        ret = initialProgram.Substring(2, secondComma - 2);
                    }
                    else
                    {
                        // Here the opening quote is kept. For example, "#\"abc" yields "\"abc".
                        ret = initialProgram.Substring(1);
                    }
                }
                else
                {
                    ret = initialProgram.Substring(1);
                }

            }
            ft.Exit();
            return ret;
        }

        protected void StartConnectionAndIdleTimers()
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            try
            {
                using (LockedItem<IcaSession> li = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                {
                    // Connection and idle timers live on the shared session object, so they are
                    // started under its lock. Any exception from the lookup or the call is logged
                    // here and not propagated.
                    li.Item.InitializeConnectionTimers(SessionId);
                }
                    
            }
            catch (Exception ex)
            {
                ft.Except(ex);
            }
            ft.Exit();
        }

        private int AutoLogonTimeout(string registryKeyStr)
        {
            FunctionTrace ft = Obrotro.Utils.Diagnostics.FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            // Zero means "no usable value" to the caller, which then falls back to another key or
            // the default.
            int returnValue = 0;
            try
            {
                // OpenSubKey returns null for a missing key rather than throwing, hence the null
                // check before reading.
                using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(registryKeyStr))
                {
                    if (registryKey != null)
                    {
                        Object objV = registryKey.GetValue("AutoLogonTimeout");
                        if (objV != null)
                        {
                            // Only a DWORD value is accepted. Values of any other kind are
                            // ignored, so a string "30" counts as not set.
                            if (registryKey.GetValueKind("AutoLogonTimeout") == RegistryValueKind.DWord)
                            {
                                int intValue = (int)objV;
                                // Seconds must lie strictly between 0 and 3600. For example, 30
                                // becomes 30000 ms, while 0, a negative DWORD or 3600 all leave
                                // the result at 0.
                                if (intValue > 0 && intValue < 3600 ) // Max value allowed is 60 mins
                                {
                                    returnValue = intValue * 1000;
                                }
                            }
                        }
                    }
                    else
                    {
                        ft.Log(FunctionTraceLevel.Verbose, "Unable to retrieve registry key: {0}", registryKeyStr);
                    }
                }
            }
            catch (Exception ex)
            {
                ft.Except(ex);
            }
            finally
            {
                ft.Log(FunctionTraceLevel.Info, "Result: {0}", returnValue);
                ft.Exit();
            }

            return returnValue;
        }


        private int AutoLogonTimeoutValue()
        {
            FunctionTrace ft = Obrotro.Utils.Diagnostics.FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            // The product key is read first and the policies key only if the product key gives no
            // valid value. If neither does, AutoLogonTimeoutDefault is used.
            int returnValue = AutoLogonTimeoutDefault;
            try
            {
                returnValue = AutoLogonTimeout("SOFTWARE\\Obrotro\\Portica");

                if (returnValue > 0)
                {
                    ft.Log("autoLogonTimeout value found in PORTICA key - returning {0} ", returnValue);
                }
                else
                {
                    returnValue = AutoLogonTimeout("SOFTWARE\\Policies\\Obrotro\\Portica");
                    if (returnValue > 0)
                    {
                        ft.Log("autoLogonTimeout value found in Policies key - returning {0} ", returnValue);
                    }
                }               

                // Do not allow values less then zero, set to default value.
                if (returnValue <= 0)
                {
                    returnValue = AutoLogonTimeoutDefault;
                    ft.Log("autoLogonTimeout entry was not found in registry using default value instead.");
                }
                
            }
            catch (Exception ex)
            {

                ft.Except(ex);
            }
            finally
            {
                ft.Log(FunctionTraceLevel.Info, "Result: {0}", returnValue);
                ft.Exit();
            }

            return returnValue;
        }

        protected void StartAutoLogonTimer()
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            try
            {
                // The value is in milliseconds. The log line divides by 1000 to show seconds.
                int autoLogonTimerTimeout = AutoLogonTimeoutValue();
                ft.Log(FunctionTraceLevel.Info, "AutoLogonTimerTimeout (in seconds): {0}", (autoLogonTimerTimeout / 1000));

                // Any previous timer is stopped and closed before being replaced, so its Elapsed
                // handler cannot fire alongside the new one.
                if (_autoLogonTimer != null)
                {
                    StopAutoLogonTimer();
                }

                _autoLogonTimer = new System.Timers.Timer(autoLogonTimerTimeout);
                // With AutoReset false, the timer fires once. AutoLogonTimerPoll also stops and
                // closes it when it does.
                _autoLogonTimer.AutoReset = false;
                _autoLogonTimer.Elapsed += AutoLogonTimerPoll;
                // The start time is recorded in UTC, so local clock or daylight-saving changes do
                // not affect elapsed-time arithmetic.
                _autoLogonTimerStartingTime = DateTime.UtcNow;
                _autoLogonTimer.Start();
            }
            catch (Exception ex)
            {
                ft.Except(ex);
            }
            ft.Exit();
        }

        protected void StopAutoLogonTimer()
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            try
            {
                if (_autoLogonTimer != null)
                {
                    // Stop and Close are called, but the field keeps its reference. A later
                    // StartAutoLogonTimer therefore sees it as non-null and stops it again before
                    // replacing it.
                    _autoLogonTimer.Stop();
                    _autoLogonTimer.Close();
                }
            }
            catch (Exception ex)
            {
                ft.Except(ex);
            }
            ft.Exit();
        }

        private void AutoLogonTimerPoll(object sender, ElapsedEventArgs e)
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            try
            {
                // The timeout is not acted on directly on the timer thread. An AutoLogonTimeoutCmd
                // event is queued to the state machine, which handles it in its own event loop.
                FsmEvent postEvt = new FsmEvent( EventIds.AutoLogonTimeoutCmd );

                ft.Log(FunctionTraceLevel.Info, "AutoLogonTimer expired => trigger Disconnect for RemoteConsole");
                // The one-shot timer is closed before posting the event, so it does not stay alive
                // after firing.
                StopAutoLogonTimer();

                PostQueuedEvent(postEvt); 
            }
            catch (Exception ex)
            {
                ft.Except(ex);
            }
            ft.Exit();
        }

        private bool StartSasWarningTimer()
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            bool ret = false;
            try
            {
                // RpcaTimeOut is taken as seconds. For example, a value of 10 gives a 10000 ms
                // one-shot timer.
                int sasWarningTimerTimeout = 1000 * RemotePc.RpcaTimeOut;

                if (_SasWarningTimer != null)
                {
                    StopSasTimer();                   
                }

                _SasWarningTimer = new System.Timers.Timer(sasWarningTimerTimeout);
                _SasWarningTimer.AutoReset = false;
                _SasWarningTimer.Elapsed += OnSasWarningTimer_Elapsed;

                _SasWarningTimer.Start();
                // true is returned only once the timer has started. Any exception while creating
                // it is logged and false is returned.
                ret = true;
            }
            catch (Exception ex)
            {
                ft.Except(ex);
            }
            ft.Exit();
            return ret;
        }

        private void StopSasTimer()
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            try
            {
                if (_SasWarningTimer != null)
                {
                    _SasWarningTimer.Stop();
                    _SasWarningTimer.Close();
                    // Clearing the field marks that no SAS warning timer is active, so
                    // StartSasWarningTimer will not try to stop it again.
                    _SasWarningTimer = null;
                }
            }
            catch (Exception ex)
            {
                ft.Except(ex);
            }
            ft.Exit();
        }

        protected void OnSasWarningTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            try
            {
                // StopSasWarning decides which case applies. A false result means the warning was
                // already cancelled at about the moment the timer fired, and nothing more is done.
                if (StopSasWarning())
                {
                    // Only in LocalUserWins mode does expiry force a console disconnect. In other
                    // modes, stopping the warning is all that happens.
                    if (RemotePc.RpcaMode == RpcaModes.LocalUserWins)
                    {
                        //It turns out that we did not automatically receive a session switch, so we will behave as if we
                        //had received one, to make sure we don't stay in remote session mode with a session locked.
                        ft.Log("Triggering a remote console disconnect");
                        TriggerRemoteConsoleDisconnect();
                    }                    
                }
                else
                {
                    ft.Log("SasTimer expired, around same time when Sas was cancelled.... It's normal");
                }
            }
            catch (Exception ex)
            {
                ft.Except(ex);
            }
            ft.Exit();
        }

        protected void StartDisconnectedTimer()
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            try
            {
                // Get policy settings
                ICAPoliciesAccessors icaPolicies = new ICAPoliciesAccessors(SessionId);
                // Both settings come from the ICA policies for this session, and the period is
                // read in minutes.
                bool enabled = icaPolicies.EnableSessionDisconnectTimer;
                uint timeout = (uint)icaPolicies.SessionDisconnectTimerPeriod;

                ft.Log(FunctionTraceLevel.Info, "DisconnectedTimerEnabled: {0} DisconnectedTimerTimeout (in minutes): {1}", enabled, timeout);
                if (enabled)
                {
                    // Create timer object if not created yet
                    if (_disconnectedTimer == null)
                    {
                        // The timer does not fire once at the deadline. It polls every minute and
                        // repeats (AutoReset true), and each poll compares elapsed time against
                        // the timeout. It is created only once and then reused on later starts.
                        _disconnectedTimer = new System.Timers.Timer(60000);
                        _disconnectedTimer.AutoReset = true;
                        _disconnectedTimer.Elapsed += DisconnectedTimerPoll;
                    }

                    // Save timer timeout
                    _disconnectedTimerTimeout = TimeSpan.FromMinutes(timeout);

                    // If timeout period is 0, then don't wait to terminate the session. use a small interimum so the timer will fire after the minimal delay.
                    // This is mainly for testing. setting the policy to 0 is a neat way to trigger the timer to fire. The user can then update the registry and rerun
                    // the client connect.
                    if (timeout == 0)
                    {
                        // With a zero timeout, the first poll after 100 ms already sees elapsed
                        // time above zero and logs the user off almost at once.
                        _disconnectedTimer.Interval = 100; // 100 milliseconds
                    }
                    else
                    {
                        // If interval has been changed to 100 by another session, we will set the interval back to a minute
                        if (_disconnectedTimer.Interval == 100)
                        {
                            _disconnectedTimer.Interval = 60000;
                        }
                    }

                    // Timer starts counting here (don't care about client connect/disconnect time since this is turned on by policy GPM sets on the agent registry)
                    _disconnectedTimerStartingTime = DateTime.UtcNow;

                    // Start timer
                    _disconnectedTimer.Start();
                }
            }
            catch (Exception ex)
            {
                ft.Except(ex);
            }
            ft.Exit();
        }

        protected void StopDisconnectedTimer()
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            try
            {
                if (_disconnectedTimer != null)
                {
                    // Only stopped, not disposed, so StartDisconnectedTimer can restart the same
                    // object.
                    _disconnectedTimer.Stop();
                }
            }
            catch (Exception ex)
            {
                ft.Except(ex);
            }
            ft.Exit();
        }

        private void DisconnectedTimerPoll(object sender, ElapsedEventArgs e)
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            try
            {
                // Skips a tick that was already queued when Stop was called, so a stop that races
                // with a poll does not cause a logoff.
                if (_disconnectedTimer.Enabled)
                {
                    // Check total time we've waited for reconnect
                    TimeSpan elapsedTime = DateTime.UtcNow - _disconnectedTimerStartingTime;
                    // For a 30-minute timeout and one-minute polls, the logoff happens at the
                    // first poll after 30 minutes have passed, about 30 or 31 minutes after start.
                    if (elapsedTime > _disconnectedTimerTimeout)
                    {
                        // Stop timer
                        _disconnectedTimer.Stop();

                        // Log off remote session user and trigger the Disconnect event.
                        ft.Log(FunctionTraceLevel.Info, "DisconnectedTimer expired => trigger Disconnected RemoteConsole Logoff");

                        // The logoff goes through the shared SessionManager, not through this
                        // instance's own logoff helper.
                        Singleton<SessionManager>.Instance.LogoffRemoteConsoleUser();

                        // Raise Portica Win7 event log entry (don't know about Win2008/6 event log API)
                        ObrotroProvider.EventWriteErrorDisconTimerExpired("");
                    }
                }
            }
            catch (Exception ex)
            {
                ft.Except(ex);
            }
            ft.Exit();
        }

        protected bool AlwaysPromptForCredentials()
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            bool ret = false;

            try
            {
                // A non-zero AutoLogon DWORD overrides the Terminal Services policy and means no
                // forced prompt. The finally block still runs on this early return and logs a
                // result of false.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Portica"))
                {
                    if (key != null)
                    {
                        Object objV = key.GetValue("AutoLogon");
                        if (objV != null)
                        {
                            if (key.GetValueKind("AutoLogon") == RegistryValueKind.DWord)
                            {
                                int intValue = (int)objV;
                                if (intValue > 0)
                                {
                                    ft.Log(FunctionTraceLevel.Info, "'HKLM\\SOFTWARE\\Obrotro\\Portica\\AutoLogon' registry value is set to non-zero => return false");
                                    ft.Exit();
                                    return false;
                                }
                            }
                        }
                    }
                }

                using (RegistryKey keyObrotro = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Portica"))
                {
                    if (keyObrotro != null)
                    {
                        Object objV = keyObrotro.GetValue("AutoLogon");
                        if (objV != null)
                        {
                            if (keyObrotro.GetValueKind("AutoLogon") == RegistryValueKind.DWord)
                            {
                                int intValue = (int)objV;
                                if (intValue > 0)
                                {
                                    return false;
                                }
                            }
                        }
                    }
                }

                // fPromptForPassword under the Windows Terminal Services policy key is consulted
                // only when auto-logon is not enabled. A non-zero DWORD means credentials must
                // always be prompted for.
                using (RegistryKey keyTerminalSvc = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows NT\Terminal Services"))
                {
                    if (keyTerminalSvc != null)
                    {
                        Object objV = keyTerminalSvc.GetValue("fPromptForPassword");
                        if (objV != null)
                        {
                            if (keyTerminalSvc.GetValueKind("fPromptForPassword") == RegistryValueKind.DWord)
                            {
                                int intValue = (int)objV;
                                if (intValue > 0)
                                {
                                    ret=true;
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                ft.Except(ex);
            }
            finally
            {
                // Runs on every exit path, including the early returns above, so the result is
                // always traced.
                ft.Log(FunctionTraceLevel.Info, "Result: {0}", ret);
                ft.Exit();
            }

            return ret;
        }

        /// <summary>
        /// Generate ClientHardware id using CRC
        /// </summary>
        /// <param name="clientName"> client machine name</param>
        /// <param name="clientIp"> client IP address</param>
        /// <returns>returns uint type of Generated Hardware id</returns>
        protected uint GenerateRemoteSessionClientHardwareID(string clientName, string clientIp)
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            ft.Log("ClientName: {0} ClientId: {1}", clientName, clientIp);

            // Stays 0 if hashing throws, so a failure produces ID 0 rather than an exception.
            uint clientHardwareId = 0;
            try
            {
                
                // The two hashes are added as unsigned integers, wrapping modulo 2^32 in the
                // default unchecked context. Swapping name and IP gives the same ID, and empty or
                // null inputs each contribute 0.
                clientHardwareId = GenerateCrc(clientName) + GenerateCrc(clientIp);
                
            }
            catch (Exception ex)
            {
                ft.Except(ex);
            }

            ft.Log("RemoteSession Generated ClientHardwareID: {0}", clientHardwareId);
            ft.Exit();
            return clientHardwareId;

        }

        /// <summary>
        /// Generate CRC
        /// </summary>
        /// <param name="sourceInput">String to be CRC'ed </param>
        /// <returns> unit32 value of CRC'ed string</returns>
        protected uint GenerateCrc(string sourceInput)
        {
            uint crc = 0;
            // A null or empty string hashes to 0.
            if (!string.IsNullOrEmpty(sourceInput))
            {
                uint value = 0;
                System.Text.UnicodeEncoding unicodeEncoding = new System.Text.UnicodeEncoding();
                // UnicodeEncoding produces UTF-16 little-endian bytes, two per character. For
                // example, "A" becomes 0x41, 0x00.
                byte[] encodedBytes = unicodeEncoding.GetBytes(sourceInput);
                int byteLength = encodedBytes.Length;

                for (int index = 0; index < byteLength; index++)
                {
                    // value is a sliding window of the last four bytes, since older bytes shift
                    // out of the 32-bit value. Each step XORs its cube into crc, and the
                    // multiplication wraps modulo 2^32.
                    value = (value << 8) | encodedBytes[index];
                    // For "A": step one gives value 65 and crc 274625. Step two gives value 16640,
                    // whose cube modulo 2^32 is 193·2^24 = 3238002688. XOR with 274625 gives
                    // 3238277313.
                    crc ^= (value * value * value);
                }
            }
            return crc;
        }
    }
}
