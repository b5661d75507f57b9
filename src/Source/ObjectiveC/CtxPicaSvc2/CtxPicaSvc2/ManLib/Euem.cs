/*
 * Forwards per-session milestones and timings to a relay through the communication channels
 * facade. Each public Record method brackets its work with FunctionTrace Enter and Exit. It hands
 * one EuemInfoType, plus an optional info string, to the protected Record overload. That overload
 * asks the CommunicationChannelsFacade singleton whether a relay is registered for the session.
 * Only if one is, it wraps the data in MsgEuemRecordInfo and sends it; otherwise the call is
 * logged and dropped. The class keeps no state of its own, so its calls need no particular order.
 */
using System;
using System.Reflection;
using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    class Euem
    {


        #region RECORD METHODS


        /// <summary>
        /// Record that a log off has occurred.
        /// </summary>
        /// <param name="SessionId">The session that logged off</param>
        public void RecordLogOff(int SessionId)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
                              
            // Log off carries no detail, so it goes through the two-argument overload, which sends
            // an empty info string.
            Record(SessionId, EuemInfoType.SessionLogOff);
            
            ft.Exit();
        }

        public void RecordProfileLoadingDuration(int SessionId, string info)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            Record(SessionId, EuemInfoType.ProfileLoadingDuration, info);
            
            ft.Exit();
        }

        public void RecordLoginScriptExecutionDurationStart(int SessionId, string info)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            Record(SessionId, EuemInfoType.LogonScriptDurationStart, info);
            
            ft.Exit();
        }

        public void RecordLogonScriptDurationEnd(int SessionId, string info)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            Record(SessionId, EuemInfoType.LogonScriptDurationEnd, info);
            
            ft.Exit();   
        }

        public void RecordSessionCreationDurationEnd(int SessionId, string info)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            Record(SessionId, EuemInfoType.SessionCreationDurationEnd, info);
            
            ft.Exit();   
        }

        public void RecordCredentialAuthenticationDuration(int SessionId, string info)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            Record(SessionId, EuemInfoType.CredentialAuthenticationDuration, info);
            
            ft.Exit();   
        }


        #endregion


        /// <summary>
        /// Record information about a session without additional info.
        /// </summary>
        protected void Record(int SessionId, EuemInfoType Type)
        {
            // Passes an empty string rather than null, so the message built below never gets a
            // null info on this path.
            Record(SessionId, Type, "");
        }

        /// <summary>
        /// Sending message to Eum Relay to record information about a session.
        /// </summary>
        protected void Record(int SessionId, EuemInfoType Type, string info)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Check if the EuemRelay is registered before sending the information over.
            if (Obrotro.Portica.Base.Singleton<CommunicationChannelsFacade>.Instance.EuemRelayIsRegistered(SessionId))
            {
                // Only building and sending the message sit inside the try; an exception thrown by
                // the registration check above reaches the caller.
                try
                {
                    ft.Log(FunctionTraceLevel.Verbose, "Sending MsgEuemRecordInfo to EuemRelay SessionId: {0} Type: {1} Info: {2}", SessionId, Type.ToString() , info);

                    // The enum travels as its integer value, so renumbering EuemInfoType changes
                    // what the receiving side sees for the same call.
                    MsgEuemRecordInfo message = new MsgEuemRecordInfo(SessionId, (int)Type, info);

                    Obrotro.Portica.Base.Singleton<CommunicationChannelsFacade>.Instance.EuemRelaySendMessage(SessionId, message);
                }
                catch (Exception ex)
                {
                    // A failed send is traced and swallowed: the caller gets no signal, and that
                    // record is lost rather than retried.
                    ft.Except(ex);
                }   
            }            
            else
            {
                // Nothing is queued for a session whose relay registers later; a record sent
                // before registration is simply gone.
                ft.Log(FunctionTraceLevel.Info, "EuemRelay not registered for sessionId: {0} => do nothing", SessionId);
            }

            ft.Exit();
        }

    }
}
