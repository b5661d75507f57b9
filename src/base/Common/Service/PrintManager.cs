/*
 * Tracks the printing state of a remote console session and forwards user logon, unlock and logoff
 * events to a print notification component. The three NotifyUser methods route each event in one
 * of two ways: over the session agent channel as a request message whose response is matched
 * through a send/receive context, or directly into native notification functions while
 * impersonating the user. The console and remote-session callbacks share one lock and update the
 * remembered remote console user SID, a logged-on flag and a session state, which SetState mirrors
 * into a shared cache. A change of the stack state moves a connected session to Disconnected or
 * Ended and disconnects its printers. CtxPrn picks the 32-bit or 64-bit native library by the
 * process pointer size.
 */
#region Using Directives

using Obrotro.Logging.Win32;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Ica.Vc.Printer;
using Obrotro.Utils.Kernel32;
using Obrotro.Utils.Advapi32;
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Obrotro.Utils.Ica.Vc.Printer.Authentication.GINA;

#endregion Using Directives

namespace Obrotro.Portica
{
    class PrintManager
    {
        /// <summary>
        /// States of the printing side of the remote console session; inside this class they are
        /// assigned only through SetState, called from the notification methods and SetStackState.
        /// </summary>
        internal enum SessionState
        {
            Idle,
            Connected,
            Reconnected,
            Disconnected,
            Ended
        }

        #region Static Properties

        /// <summary>
        /// Selects how the NotifyUser methods reach the print component: true calls the native
        /// functions under impersonation with the user token, false sends a message to the session
        /// agent by session id.
        /// </summary>
        public static bool NotifyPrintManagerServiceDirectly
        {
            // Currently we decided to not impersonate the user in the printer support in the SDK. Instead we decided to implement
            // the SDK/OM legacy of requesting PicaSvc as LocalSystem to impersonate the user and call the print related functions.
            // The reason is that some part of that functionality is implemented in PM and requires impersonation to be performed
            // by a LocalSystem process (with SeTcbPrivilege), which PicaSvc is.
            get { return false; }
        }

        #endregion Static Properties

        #region Non Static Methods

        #region Service Notifications


        /// <summary>
        /// Forwards a logon event; the session id is used on the message path and the token on the
        /// direct path, so callers supply both.
        /// </summary>
        public void NotifyUserLogon(int sessionId, IntPtr userTokenHandle)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            if (NotifyPrintManagerServiceDirectly)
            {
                NotifyPrintManagerServiceDirect(System.ServiceProcess.SessionChangeReason.SessionLogon, userTokenHandle);
            }
            else
            {
                NotifyPrintManagerServiceIndirect(System.ServiceProcess.SessionChangeReason.SessionLogon, sessionId);
            }

            trace.Exit();
        }

        /// <summary>
        /// Same routing as NotifyUserLogon, carrying SessionUnlock as the reason.
        /// </summary>
        public void NotifyUserUnlock(int sessionId, IntPtr userTokenHandle)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            if (NotifyPrintManagerServiceDirectly)
            {
                NotifyPrintManagerServiceDirect(System.ServiceProcess.SessionChangeReason.SessionUnlock, userTokenHandle);
            }
            else
            {
                NotifyPrintManagerServiceIndirect(System.ServiceProcess.SessionChangeReason.SessionUnlock, sessionId);
            }

            trace.Exit();
        }

        /// <summary>
        /// Same routing as NotifyUserLogon, carrying SessionLogoff as the reason.
        /// </summary>
        public void NotifyUserLogoff(int sessionId, IntPtr userTokenHandle)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            if (NotifyPrintManagerServiceDirectly)
            {
                NotifyPrintManagerServiceDirect(System.ServiceProcess.SessionChangeReason.SessionLogoff, userTokenHandle);
            }
            else
            {
                NotifyPrintManagerServiceIndirect(System.ServiceProcess.SessionChangeReason.SessionLogoff, sessionId);
            }

            trace.Exit();
        }

        /// <summary>
        /// Sends the reason to the session agent of the given session and blocks until the matching
        /// response has been received; failures are only logged, never returned.
        /// </summary>
        void NotifyPrintManagerServiceIndirect(System.ServiceProcess.SessionChangeReason sessionChangeReason, int sessionId)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            trace.Log(FunctionTraceLevel.Verbose, "SessionChangeReason: {0} SessionId: {1}", sessionChangeReason, sessionId);

            // Only the three reasons sent by the NotifyUser methods are accepted; any other value
            // throws before anything is sent, and the throw sits outside the try so it reaches the
            // caller.
            switch (sessionChangeReason)
            {
                case System.ServiceProcess.SessionChangeReason.SessionLogon:
                case System.ServiceProcess.SessionChangeReason.SessionUnlock:
                case System.ServiceProcess.SessionChangeReason.SessionLogoff:
                    break;
                default:
                    throw new ArgumentOutOfRangeException("sessionChageReason");
            }

            // Without a registered agent for this session nothing is sent, and the event is only
            // logged as an error.
            if (Portica.Base.Singleton<CommunicationChannelsFacade>.Instance.SessionAgentIsRegistered(sessionId))
            {
                // The reason travels as its integer enum value together with the session id.
                Obrotro.Portica.Base.MsgNotifyPrinterServiceReq messageToSend = new Obrotro.Portica.Base.MsgNotifyPrinterServiceReq(
                    (int)sessionChangeReason, sessionId);

                int linkedId = 0;

                try
                {
                    // The context is entered before the message goes out, so it is in place before
                    // a reply with the same linked id can come back; LinkedId is kept here only
                    // for the log lines.
                    Portica.Base.SendReceiveContext sendReceiveContext = Portica.Base.Singleton<Portica.Base.SendReceiveManager>.Instance.EnterSendReceiveContext(
                        messageToSend);
                    linkedId = sendReceiveContext.LinkedId;

                    trace.Log(FunctionTraceLevel.Information, "Sending MsgNotifyPrinterServiceReq with linkedId: {0}", linkedId);
                    Portica.Base.Singleton<CommunicationChannelsFacade>.Instance.SessionAgentSendMessage(sessionId, messageToSend);

                    trace.Log(FunctionTraceLevel.Information, "Before waiting to receive MsgNotifyPrinterServiceRsp with linkedId: {0}", linkedId);
                    // Passes -1 as the wait argument; the response is read from the context only
                    // after the wait returns and the context has been left.
                    Portica.Base.Singleton<Portica.Base.SendReceiveManager>.Instance.WaitForSendReceiveContext(sendReceiveContext, -1);

                    trace.Log(FunctionTraceLevel.Information, "After waiting to receive MsgNotifyPrinterServiceRsp with linkedId: {0}", linkedId);
                    Portica.Base.Singleton<Portica.Base.SendReceiveManager>.Instance.LeaveSendReceiveContext(sendReceiveContext);

                    Portica.Base.Message messageReceived = sendReceiveContext.MessageToReceive;

                    // A response is accepted only when its type code is 6151 and the object is
                    // also a MsgNotifyPrinterServiceRsp; either mismatch is logged as an error and
                    // the method still returns normally.
                    if (messageReceived.MessageType == 6151)
                    {
                        Obrotro.Portica.Base.MsgNotifyPrinterServiceRsp messageToReceive =
                            messageReceived as Obrotro.Portica.Base.MsgNotifyPrinterServiceRsp;
                        if (messageToReceive != null)
                        {
                            trace.Log(FunctionTraceLevel.Information, "Succeeded to receive MsgNotifyPrinterServiceRsp with linkedId: {0}", linkedId);
                        }
                        else
                        {
                            trace.Log(
                                FunctionTraceLevel.Error,
                                "Received message of message type: {0} within invalid runtime object of type: {1}",
                                messageReceived.MessageType, messageReceived.GetType());
                        }
                    }
                    else
                    {
                        trace.Log(
                            FunctionTraceLevel.Error,
                            "Received unexpected message of message type: {0}", messageReceived.MessageType);
                    }
                }
                catch (Exception e)
                {
                    // Any exception from entering, sending, waiting or leaving is logged and
                    // swallowed, so the caller cannot tell a failed notification from a successful
                    // one.
                    trace.Except(e);
                }
            }
            else
            {
                trace.Log(FunctionTraceLevel.Error, "SessionAgent not registered for sessionId: {0}", sessionId);
            }

            trace.Exit();
        }

        /// <summary>
        /// Calls the native notification function for the reason inside this process, impersonating
        /// the user whose token is given. The caller's token is not closed here; only the duplicate
        /// made below is.
        /// </summary>
        void NotifyPrintManagerServiceDirect(System.ServiceProcess.SessionChangeReason sessionChangeReason, IntPtr userTokenHandle)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            trace.Log("SessionChangeReason: {0} UserTokenHandle: {1}", sessionChangeReason, userTokenHandle);

            switch (sessionChangeReason)
            {
                case System.ServiceProcess.SessionChangeReason.SessionLogon:
                case System.ServiceProcess.SessionChangeReason.SessionUnlock:
                case System.ServiceProcess.SessionChangeReason.SessionLogoff:
                    break;
                default:
                    throw new ArgumentOutOfRangeException("sessionChageReason");
            }

            // Stays zero unless DuplicateToken succeeds, which lets the finally block decide
            // whether there is a handle to close.
            IntPtr duplicateToken = IntPtr.Zero;

            try
            {
                WLX_NOTIFICATION_INFO wlxNotificationInfo = new WLX_NOTIFICATION_INFO();

                // The structure's Size field is set to its marshalled byte size before the native
                // call reads it.
                wlxNotificationInfo.Size = Marshal.SizeOf(wlxNotificationInfo);

                // The duplicate at SecurityImpersonation level is the token handed to the native
                // function in hUserToken; the caller's handle is used only to build the
                // impersonation identity.
                Boolean succeeded = Advapi32.DuplicateToken(
                    userTokenHandle,
                    Advapi32.SecurityImpersonationLevel.SecurityImpersonation,
                    ref duplicateToken);

                // On failure the last Win32 error is logged and no notification is made for this
                // event.
                if (!succeeded)
                {
                    Int32 lastError = Marshal.GetLastWin32Error();
                    trace.Log(FunctionTraceLevel.Error, "Advapi32.DuplicateToken failed with last error: {0}", lastError);
                }
                else
                {
                    trace.Log("Advapi32.DuplicateToken succeeded with handle: {0}", duplicateToken);

                    wlxNotificationInfo.hUserToken = duplicateToken;

                    // The calling thread runs as the user for the duration of the native call;
                    // disposing the context in the finally reverts to the previous identity even
                    // if the call throws.
                    WindowsIdentity identity = new WindowsIdentity(userTokenHandle);
                    WindowsImpersonationContext context = identity.Impersonate();
                    try
                    {
                        // The outer switch has already rejected every other reason, so exactly one
                        // of these three cases runs.
                        switch (sessionChangeReason)
                        {
                            case System.ServiceProcess.SessionChangeReason.SessionLogon:
                                {
                                    CtxPrn.NotifyPrinterServiceUserLogon(ref wlxNotificationInfo);
                                    break;
                                }
                            case System.ServiceProcess.SessionChangeReason.SessionUnlock:
                                {
                                    CtxPrn.NotifyPrinterServiceUserUnlock(ref wlxNotificationInfo);
                                    break;
                                }
                            case System.ServiceProcess.SessionChangeReason.SessionLogoff:
                                {
                                    CtxPrn.NotifyPrinterServiceUserLogoff(ref wlxNotificationInfo);
                                    break;
                                }
                        }
                    }
                    finally
                    {
                        if (context != null)
                        {
                           context.Dispose();  
                        }                       
                    }
                }
            }
            catch (Exception e)
            {
                trace.Except(e);
            }
            finally
            {
                // The duplicate is closed on every path after it was created, including when the
                // native call throws.
                if (duplicateToken != IntPtr.Zero)
                {
                    Kernel32.CloseHandle(duplicateToken);
                }
            }

            trace.Exit();
        }

        #endregion Service Notifications

        #region Session Notifications

        /// <summary>
        /// A console logon by the remembered remote console user advances the state through
        /// EvaluateEndedSessionState; a logon by any other SID changes nothing.
        /// </summary>
        public void NotifyConsoleLogon(string userSid)
        {
            FunctionTrace trace = Enter(System.Reflection.MethodBase.GetCurrentMethod());

            lock (_lock)
            {
                trace.Log(FunctionTraceLevel.Verbose, "UserSid: {0} RemoteConsole UserSid: {1}", userSid, _remoteConsoleUserSid);

                if (userSid == _remoteConsoleUserSid)
                {
                    EvaluateEndedSessionState();
                }
            }

            Exit(trace);
        }

        /// <summary>
        /// Handled like a console logon: only a SID equal to the remembered one moves the state.
        /// </summary>
        public void NotifyRemoteSessionLogon(string userSid)
        {
            FunctionTrace trace = Enter(System.Reflection.MethodBase.GetCurrentMethod());

            lock (_lock)
            {
                trace.Log(FunctionTraceLevel.Verbose, "UserSid: {0} RemoteConsole UserSid: {1}", userSid, _remoteConsoleUserSid);

                if (userSid == _remoteConsoleUserSid)
                {
                    EvaluateEndedSessionState();
                }

            }

            Exit(trace);
        }

        /// <summary>
        /// Records the user and marks them logged on, then resets the state to Idle whatever it
        /// was, starting a new cycle. For example, after this call with SID S1,
        /// NotifyRemoteConsoleLaunchShell sets Connected, and a later non-default stack state then
        /// sets Disconnected because the flag is still true.
        /// </summary>
        public void NotifyRemoteConsoleLogon(string userSid)
        {
            FunctionTrace trace = Enter(System.Reflection.MethodBase.GetCurrentMethod());

            lock (_lock)
            {
                trace.Log(FunctionTraceLevel.Verbose, "UserSid: {0} RemoteConsole UserSid: {1}", userSid, _remoteConsoleUserSid);

                _remoteConsoleUserSid = userSid;
                _remoteConsoleLoggedOn = true;

                SetState(SessionState.Idle);
            }

            Exit(trace);
        }

        /// <summary>
        /// An unlock by the remembered user advances the state the same way a logon does.
        /// </summary>
        public void NotifyConsoleUnlock(string userSid)
        {
            FunctionTrace trace = Enter(System.Reflection.MethodBase.GetCurrentMethod());

            lock (_lock)
            {
                trace.Log(FunctionTraceLevel.Verbose, "UserSid: {0} RemoteConsole UserSid: {1}", userSid, _remoteConsoleUserSid);

                if (userSid == _remoteConsoleUserSid)
                {
                    EvaluateEndedSessionState();
                }

            }

            Exit(trace);
        }

        /// <summary>
        /// Same rule as NotifyConsoleUnlock, for an unlock in a remote session.
        /// </summary>
        public void NotifyRemoteSessionUnlock(string userSid)
        {
            FunctionTrace trace = Enter(System.Reflection.MethodBase.GetCurrentMethod());

            lock (_lock)
            {
                trace.Log(FunctionTraceLevel.Verbose, "UserSid: {0} RemoteConsole UserSid: {1}", userSid, _remoteConsoleUserSid);

                if (userSid == _remoteConsoleUserSid)
                {
                    EvaluateEndedSessionState();
                }

            }

            Exit(trace);
        }

        /// <summary>
        /// Only logs; an unlock of the remote console itself changes no state.
        /// </summary>
        public void NotifyRemoteConsoleUnlock(string userSid)
        {
            FunctionTrace trace = Enter(System.Reflection.MethodBase.GetCurrentMethod());

            lock (_lock)
            {
                trace.Log(FunctionTraceLevel.Verbose, "UserSid: {0} RemoteConsole UserSid: {1}", userSid, _remoteConsoleUserSid);
            }

            Exit(trace);
        }

        /// <summary>
        /// A logoff by the remembered user forgets that user, so later SID comparisons stop
        /// matching and a following stack change ends the session instead of disconnecting it. The
        /// session state itself is left as it is.
        /// </summary>
        public void NotifyConsoleLogoff(string userSid)
        {
            FunctionTrace trace = Enter(System.Reflection.MethodBase.GetCurrentMethod());

            lock (_lock)
            {
                trace.Log(FunctionTraceLevel.Verbose, "UserSid: {0} RemoteConsole UserSid: {1}", userSid, _remoteConsoleUserSid);

                if (userSid == _remoteConsoleUserSid)
                {
                    _remoteConsoleUserSid = string.Empty;
                    _remoteConsoleLoggedOn = false;
                }
            }

            Exit(trace);
        }

        /// <summary>
        /// Same effect as NotifyConsoleLogoff, for a logoff in a remote session.
        /// </summary>
        public void NotifyRemoteSessionLogoff(string userSid)
        {
            FunctionTrace trace = Enter(System.Reflection.MethodBase.GetCurrentMethod());

            lock (_lock)
            {
                trace.Log(FunctionTraceLevel.Verbose, "UserSid: {0} RemoteConsole UserSid: {1}", userSid, _remoteConsoleUserSid);

                if (userSid == _remoteConsoleUserSid)
                {
                    _remoteConsoleUserSid = string.Empty;
                    _remoteConsoleLoggedOn = false;
                }
            }

            Exit(trace);
        }

        /// <summary>
        /// Unlike the other logoffs, no SID is compared: the remembered user and the flag are
        /// cleared unconditionally.
        /// </summary>
        public void NotifyRemoteConsoleLogoff(string userSid)
        {
            FunctionTrace trace = Enter(System.Reflection.MethodBase.GetCurrentMethod());

            lock (_lock)
            {
                trace.Log(FunctionTraceLevel.Verbose, "UserSid: {0} RemoteConsole UserSid: {1}", userSid, _remoteConsoleUserSid);

                _remoteConsoleUserSid = string.Empty;
                _remoteConsoleLoggedOn = false;
            }

            Exit(trace);
        }

        /// <summary>
        /// Once the shell starts, a Disconnected session becomes Reconnected and any other state
        /// becomes Connected; only these two states make SetStackState disconnect printers.
        /// </summary>
        public void NotifyRemoteConsoleLaunchShell()
        {
            FunctionTrace trace = Enter(System.Reflection.MethodBase.GetCurrentMethod());

            lock (_lock)
            {
                SetState(_sessionState != SessionState.Disconnected ? SessionState.Connected : SessionState.Reconnected);
            }

            Exit(trace);
        }

        /// <summary>
        /// Stores the id later passed to the native DisconnectSession; until this is called the
        /// field keeps its default of zero.
        /// </summary>
        public void NotifyNewRemoteConsoleSession(Int32 sessionId)
        {
            FunctionTrace trace = Enter(System.Reflection.MethodBase.GetCurrentMethod());

            trace.Log(FunctionTraceLevel.Verbose, "SessionId: {0}", sessionId);
            lock (_lock)
            {
                _remoteConsoleSessionId = sessionId;
            }

            Exit(trace);
        }

        #endregion Session Notifications

        #region Stack manager Notifications

        /// <summary>
        /// Reacts to a stack state change and always records the new value, whatever the session
        /// state.
        /// </summary>
        public void SetStackState(StackManager.StackState newStackState)
        {
            FunctionTrace trace = Enter(System.Reflection.MethodBase.GetCurrentMethod(), newStackState);

            lock (_lock)
            {
                // Any value other than the enum's zero value counts as a change that ends the
                // current connection; the zero value only updates the stored stack state.
                if (newStackState != default(StackManager.StackState))
                {
                    // Only a Connected or Reconnected session is torn down, so printers are
                    // disconnected once per connection until a launch shell connects again. With
                    // the user still logged on the state becomes Disconnected; otherwise it
                    // becomes Ended.
                    switch (_sessionState)
                    {
                        case SessionState.Connected:
                        case SessionState.Reconnected:
                            if (_remoteConsoleLoggedOn)
                            {
                                SetState(SessionState.Disconnected);
                            }
                            else
                            {
                                SetState(SessionState.Ended);
                            }

                            trace.Log("Disconnecting printers for sessionId: {0}", _remoteConsoleSessionId);
                            CtxPrn.DisconnectSession(_remoteConsoleSessionId);
                            break;
                    }
                }

                _stackState = newStackState; // Do not make this conditional! Error recovery depends on this operation!
            }

            Exit(trace);
        }

        #endregion Stack manager Notifications

        #region Helpers

        /// <summary>
        /// Moves the state one step along the ended path when the remembered user logs on or
        /// unlocks: Disconnected becomes Ended and Ended becomes Idle. For example, two such events
        /// after a disconnect go Disconnected, Ended, Idle; Idle, Connected and Reconnected are
        /// left unchanged. Every caller holds _lock.
        /// </summary>
        void EvaluateEndedSessionState()
        {
            FunctionTrace trace = Enter(System.Reflection.MethodBase.GetCurrentMethod());

            switch (_sessionState)
            {
                case SessionState.Ended:
                    SetState(SessionState.Idle);
                    break;
                case SessionState.Disconnected:
                    SetState(SessionState.Ended);
                    break;
            }

            Exit(trace);
        }

        /// <summary>
        /// Every state change goes through here so the copy in the shared HotCache stays equal to
        /// the field; every caller holds _lock.
        /// </summary>
        void SetState(SessionState state)
        {
            FunctionTrace trace = Enter(System.Reflection.MethodBase.GetCurrentMethod());
            _sessionState = state;
            Portica.Base.Singleton<HotCache>.Instance.PrintSessionState = state;
            Exit(trace);
        }


        #endregion Helpers

        #region Tracing

        /// <summary>
        /// Opens a verbose trace entry that records the session and stack state as they were when
        /// the method began.
        /// </summary>
        FunctionTrace Enter(System.Reflection.MethodBase method)
        {
            return FunctionTrace.Enter(method, FunctionTraceLevel.Verbose,
                "Printers: {0} Stack: {1}", _sessionState, _stackState);
        }

        /// <summary>
        /// Overload for SetStackState that also logs the incoming stack value beside the current
        /// one.
        /// </summary>
        FunctionTrace Enter(System.Reflection.MethodBase method, StackManager.StackState newStackState)
        {
            return FunctionTrace.Enter(method, FunctionTraceLevel.Verbose,
                "Printers: {0} Stack: {1} NewStack: {2}", _sessionState, _stackState, newStackState);
        }

        /// <summary>
        /// Closes the trace with the session state as it is on leaving, so the entry and exit lines
        /// together show the transition.
        /// </summary>
        void Exit(FunctionTrace trace)
        {
            trace.Exit("Printers: {0}", _sessionState);
        }

        #endregion Tracing

        #endregion Non Static Methods

        #region Non Static Fields

        /// <summary>
        /// Guards the SID, the flag, the session id and both state fields across the notification
        /// methods.
        /// </summary>
        readonly object _lock               = new object();
        string _remoteConsoleUserSid        = string.Empty;
        /// <summary>
        /// Starts as Shutdown and is overwritten by every SetStackState call.
        /// </summary>
        StackManager.StackState _stackState = StackManager.StackState.Shutdown;
        /// <summary>
        /// Starts as Idle and is changed only through SetState.
        /// </summary>
        SessionState _sessionState          = SessionState.Idle;
        Int32 _remoteConsoleSessionId;
        /// <summary>
        /// True between a remote console logon and the matching logoff; decides whether a stack
        /// change leaves the session Disconnected or Ended.
        /// </summary>
        Boolean _remoteConsoleLoggedOn;

        #endregion Non Static Fields
    }

    /// <summary>
    /// Wraps native printer and logon notification entry points, each imported from a 32-bit and a
    /// 64-bit library under the same entry name, and calls the one matching the process. P/Invoke
    /// loads a library only on the first call into it, so the wrappers never load the variant of
    /// the other bitness.
    /// </summary>
    static class CtxPrn
    {
        [DllImport(@"ctxprn.dll", EntryPoint = "CtxPrnDisconnectSession")]
        internal static extern void DisconnectSession32Bit(Int32 sessionId);

        [DllImport(@"ctxprn64.dll", EntryPoint = "CtxPrnDisconnectSession")]
        internal static extern void DisconnectSession64Bit(Int32 sessionId);

        [DllImport(@"ctxprn.dll", EntryPoint = "CtxPrnTerminateSession")]
        internal static extern void TerminateSession32Bit(Int32 sessionId);

        [DllImport(@"ctxprn64.dll", EntryPoint = "CtxPrnTerminateSession")]
        internal static extern void TerminateSession64Bit(Int32 sessionId);

        [DllImport(@"cpwswlx.dll", EntryPoint = "CpWSWLXNotifyLogon")]
        internal static extern void CpWSWLXNotifyLogon32Bit(ref WLX_NOTIFICATION_INFO wlxNotificationInfo);

        [DllImport(@"cpwswlx64.dll", EntryPoint = "CpWSWLXNotifyLogon")]
        internal static extern void CpWSWLXNotifyLogon64Bit(ref WLX_NOTIFICATION_INFO wlxNotificationInfo);

        [DllImport(@"cpwswlx.dll", EntryPoint = "CpWSWLXNotifyUnlock")]
        internal static extern void CpWSWLXNotifyUnlock32Bit(ref WLX_NOTIFICATION_INFO wlxNotificationInfo);

        [DllImport(@"cpwswlx64.dll", EntryPoint = "CpWSWLXNotifyUnlock")]
        internal static extern void CpWSWLXNotifyUnlock64Bit(ref WLX_NOTIFICATION_INFO wlxNotificationInfo);

        [DllImport(@"cpwswlx.dll", EntryPoint = "CpWSWLXNotifyLogoff")]
        internal static extern void CpWSWLXNotifyLogoff32Bit(ref WLX_NOTIFICATION_INFO wlxNotificationInfo);

        [DllImport(@"cpwswlx64.dll", EntryPoint = "CpWSWLXNotifyLogoff")]
        internal static extern void CpWSWLXNotifyLogoff64Bit(ref WLX_NOTIFICATION_INFO wlxNotificationInfo);

        /// <summary>
        /// Pointer size is 8 bytes in a 64-bit process and 4 in a 32-bit one, so this selects the
        /// library that matches the running process.
        /// </summary>
        public static Boolean Is64BitProcess
        {
            get { return IntPtr.Size == 8; }
        }

        /// <summary>
        /// Disconnects the printers of the given session through the library matching this
        /// process's bitness.
        /// </summary>
        internal static void DisconnectSession(Int32 sessionId)
        {
            if (Is64BitProcess)
            {
                DisconnectSession64Bit(sessionId);
            }
            else
            {
                DisconnectSession32Bit(sessionId);
            }
        }

        /// <summary>
        /// Same selection as DisconnectSession, for the terminate entry point.
        /// </summary>
        internal static void TerminateSession(Int32 sessionId)
        {
            if (Is64BitProcess)
            {
                TerminateSession64Bit(sessionId);
            }
            else
            {
                TerminateSession32Bit(sessionId);
            }
        }

        /// <summary>
        /// Passes the structure by reference to the native logon notification; the caller fills
        /// Size and hUserToken first.
        /// </summary>
        public static void NotifyPrinterServiceUserLogon(ref WLX_NOTIFICATION_INFO wlxNotificationInfo)
        {
            if (Is64BitProcess)
            {
                CpWSWLXNotifyLogon64Bit(ref wlxNotificationInfo);
            }
            else
            {
                CpWSWLXNotifyLogon32Bit(ref wlxNotificationInfo);
            }
        }

        /// <summary>
        /// Same selection and by-reference passing as the logon wrapper, for unlock.
        /// </summary>
        public static void NotifyPrinterServiceUserUnlock(ref WLX_NOTIFICATION_INFO wlxNotificationInfo)
        {
            if (Is64BitProcess)
            {
                CpWSWLXNotifyUnlock64Bit(ref wlxNotificationInfo);
            }
            else
            {
                CpWSWLXNotifyUnlock32Bit(ref wlxNotificationInfo);
            }
        }

        /// <summary>
        /// Same selection and by-reference passing as the logon wrapper, for logoff.
        /// </summary>
        public static void NotifyPrinterServiceUserLogoff(ref WLX_NOTIFICATION_INFO wlxNotificationInfo)
        {
            if (Is64BitProcess)
            {
                CpWSWLXNotifyLogoff64Bit(ref wlxNotificationInfo);
            }
            else
            {
                CpWSWLXNotifyLogoff32Bit(ref wlxNotificationInfo);
            }
        }
    }
}
