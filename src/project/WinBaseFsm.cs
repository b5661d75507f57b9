/*
 * Builds the ConnectionDetails records that describe a brokered session, either from Remote
 * Desktop client data queried through Wtsapi32 or as fixed values for a console session. It also
 * fills the shared _clientCredentials from a validation result by decrypting the password through
 * native CredentialSecurity calls. The per-connection ACR flags are filled by
 * InitializeAcrDecisionBooleans, read by RetrieveAcrDecisionBooleans and reset by
 * CleanupAcrDecisionBooleans. Two methods send a request to the session agent of SessionId and
 * block until a response comes back through a SendReceiveManager context. Changing the brokered
 * session key removes the parameters for the old key before it installs the new one.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using Obrotro.Portica.Base;
using Obrotro.Portica.Interop;
using Obrotro.StackControlCallback;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    abstract partial class WinBaseFsm : FsmActiveFsm
    {
        #region ConnectionDetails

        /// <summary>
        /// Builds details for a remote (RDP) session by asking Wtsapi32 for the client address and
        /// client name of SessionId. A failed query does not abort the build: the value becomes an
        /// empty string and the build goes on, so callers always get a filled object back.
        /// </summary>
        protected ConnectionDetails BuildRemoteSessionConnectionDetails()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            ConnectionDetails connectionDetails = new ConnectionDetails();

            // Holds exactly one key, the current SessionKey as a string. The logging below reads
            // index 0, so it depends on this single element.
            connectionDetails.SessionKeys = new string[1];
            connectionDetails.SessionKeys[0] = SessionKey.ToString();

            connectionDetails.UserSid = _userSid;
            connectionDetails.BrowserName = string.Empty;

            // Queries the session on the current server. SessionId is cast to uint because the
            // native call takes an unsigned session id.
            Wtsapi32.WTS_CLIENT_ADDRESS wtsClientAddress;
            bool fSucceeded = Wtsapi32.WTSQuerySessionClientAddress(
                Wtsapi32.WTS_CURRENT_SERVER_HANDLE,
                (uint)SessionId,
                out wtsClientAddress);

            if (fSucceeded)
            {
                connectionDetails.ClientAddress = wtsClientAddress.ToString();
                // Only the two known address families get their own branch. Any other family value
                // goes to the default branch and is reported as IPv4.
                switch (wtsClientAddress.AddressFamily)
                {
                    case (uint)Wtsapi32.AddressType.InterNetwork:
                        {
                            connectionDetails.ClientAddressType = IP_ADDRESS_TYPE.IP_ADDRESS_TYPE_IPV4;
                        }
                        break;
                    case (uint)Wtsapi32.AddressType.InterNetworkV6:
                        {
                            connectionDetails.ClientAddressType = IP_ADDRESS_TYPE.IP_ADDRESS_TYPE_IPV6;
                        }
                        break;
                    default:
                        {
                            connectionDetails.ClientAddressType = IP_ADDRESS_TYPE.IP_ADDRESS_TYPE_IPV4;
                        }
                        break;
                }
            }
            else
            {
                // ClientAddressType is not assigned on this path, so it keeps whatever value a new
                // ConnectionDetails starts with.
                ft.Log(FunctionTraceLevel.Normal, "Wtsapi32.WTSQuerySessionClientAddress failed => use empty ClientAddress string");
                connectionDetails.ClientAddress = string.Empty;
            }

            // Starts as an empty string so the out variable has a defined value before the call.
            string wtsClientName = string.Empty;
            fSucceeded = Wtsapi32.WTSQuerySessionClientName(
                Wtsapi32.WTS_CURRENT_SERVER_HANDLE,
                (uint)SessionId,
                out wtsClientName);

            if (fSucceeded)
            {
                connectionDetails.ClientName = wtsClientName;
            }
            else
            {
                ft.Log(FunctionTraceLevel.Normal, "Wtsapi32.WTSQuerySessionClientName failed => use empty ClientAddress string");
                connectionDetails.ClientName = string.Empty;
            }

            // Runs even when both queries failed. In that case it receives two empty strings, so
            // the ID is then derived only from empty input.
            uint wtsClientHardwareID = GenerateRemoteSessionClientHardwareID(
                connectionDetails.ClientName,
                connectionDetails.ClientAddress);

            // Converts unsigned to signed. In the default unchecked context, values of 0x80000000
            // and above become negative; for example 0x80000000 becomes int.MinValue.
            connectionDetails.ClientHardwareID = (int)wtsClientHardwareID;

            connectionDetails.Protocol = PROTOCOL_TYPE.PROTOCOL_TYPE_RDP;
            // laucRef is assigned null here, so the null branch below runs and LaunchRefHash ends
            // up as an empty array.
            string laucRef = null;
            string ticketType = TicketType;
            string ticket = Ticket;
            // Only whether the ticket is present is logged, never its value.
            ft.Log(FunctionTraceLevel.Verbose, "Retrieved LauchRef: {0} TicketType: {1} Ticket: {2}", laucRef != null ? laucRef : "is null", ticketType != null ? ticketType : "is null", ticket != null ? "is set" : "is null");

            byte[] launchRefHash = null;
            if (laucRef != null)
            {
                ft.Log(FunctionTraceLevel.Debug, "Calling CalculateCredentialSecurityHash for launchRef");
                launchRefHash = CalculateCredentialSecurityHash(laucRef);
            }
            else
            {
                // An empty array rather than null keeps LaunchRefHash non-null.
                // BitConverter.ToString on it logs an empty string, not "is null".
                launchRefHash = new byte[0];
            }
            connectionDetails.LaunchRefHash = launchRefHash;

            byte[] ticketHash = null;
            // Tests the Ticket property but hashes the local copy taken earlier.
            if (Ticket != null)
            {
                ft.Log(FunctionTraceLevel.Debug, "Calling CalculateCredentialSecurityHash for ticket");
                ticketHash = CalculateCredentialSecurityHash(ticket);
            }
            else
            {
                // Same as the launch reference: a missing ticket gives an empty array, not null.
                ticketHash = new byte[0];
            }
            connectionDetails.TicketHash = ticketHash;

            ft.Log(FunctionTraceLevel.Verbose, "ConnectionDetails.SessionKeys: {0}", connectionDetails.SessionKeys != null ? connectionDetails.SessionKeys[0].ToString() : "is null");
            ft.Log(FunctionTraceLevel.Verbose, "ConnectionDetails.UserSid: {0}", connectionDetails.UserSid);
            ft.Log(FunctionTraceLevel.Verbose, "ConnectionDetails.BrowserName: {0}", connectionDetails.BrowserName);

            ft.Log(FunctionTraceLevel.Verbose, "ConnectionDetails.ClientAddess: {0}", connectionDetails.ClientAddress);
            ft.Log(FunctionTraceLevel.Verbose, "ConnectionDetails.ClientAddressType: {0}", connectionDetails.ClientAddressType);
            ft.Log(FunctionTraceLevel.Verbose, "ConnectionDetails.ClientHardwareID: {0}", connectionDetails.ClientHardwareID);
            ft.Log(FunctionTraceLevel.Verbose, "ConnectionDetails.ClientName: {0}", connectionDetails.ClientName);

            ft.Log(FunctionTraceLevel.Verbose, "ConnectionDetails.Protocol: {0}", connectionDetails.Protocol);
            ft.Log(FunctionTraceLevel.Verbose, "ConnectionDetails.LaunchRefHash: {0}", connectionDetails.LaunchRefHash != null ? BitConverter.ToString(connectionDetails.LaunchRefHash) : "is null");
            ft.Log(FunctionTraceLevel.Verbose, "ConnectionDetails.TicketHash: {0}", connectionDetails.TicketHash != null ? BitConverter.ToString(connectionDetails.TicketHash) : "is null");
            ft.Exit();

            return connectionDetails;
        }

        /// <summary>
        /// Console sessions have no remote client, so no Wtsapi32 queries are made. Every client
        /// field gets a fixed placeholder: an empty address typed as IPv4, hardware ID 0, empty
        /// name and empty hashes. Only SessionKeys and UserSid carry real session data.
        /// </summary>
        protected ConnectionDetails BuildConsoleConnectionDetails()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            ConnectionDetails connectionDetails = new ConnectionDetails();

            connectionDetails.SessionKeys = new string[1];
            connectionDetails.SessionKeys[0] = SessionKey.ToString();

            connectionDetails.UserSid = _userSid;
            connectionDetails.BrowserName = string.Empty;

            connectionDetails.ClientAddress = string.Empty;
            connectionDetails.ClientAddressType = IP_ADDRESS_TYPE.IP_ADDRESS_TYPE_IPV4;

            connectionDetails.ClientHardwareID = 0;
            connectionDetails.ClientName = string.Empty;

            // The protocol is set to console here, where the remote builder sets RDP; this is the
            // main field that tells the two kinds of details apart.
            connectionDetails.Protocol = PROTOCOL_TYPE.PROTOCOL_TYPE_CONSOLE;
            connectionDetails.LaunchRefHash = new byte[0];
            connectionDetails.TicketHash = new byte[0];

            ft.Log(FunctionTraceLevel.Verbose, "ConnectionDetails.SessionKeys: {0}", connectionDetails.SessionKeys != null ? connectionDetails.SessionKeys[0].ToString() : "is null");
            ft.Log(FunctionTraceLevel.Verbose, "ConnectionDetails.UserSid: {0}", connectionDetails.UserSid);
            ft.Log(FunctionTraceLevel.Verbose, "ConnectionDetails.BrowserName: {0}", connectionDetails.BrowserName);

            ft.Log(FunctionTraceLevel.Verbose, "ConnectionDetails.ClientAddess: {0}", connectionDetails.ClientAddress);
            ft.Log(FunctionTraceLevel.Verbose, "ConnectionDetails.ClientAddressType: {0}", connectionDetails.ClientAddressType);
            ft.Log(FunctionTraceLevel.Verbose, "ConnectionDetails.ClientHardwareID: {0}", connectionDetails.ClientHardwareID);
            ft.Log(FunctionTraceLevel.Verbose, "ConnectionDetails.ClientName: {0}", connectionDetails.ClientName);

            ft.Log(FunctionTraceLevel.Verbose, "ConnectionDetails.Protocol: {0}", connectionDetails.Protocol);
            ft.Log(FunctionTraceLevel.Verbose, "ConnectionDetails.LaunchRefHash: {0}", connectionDetails.LaunchRefHash != null ? BitConverter.ToString(connectionDetails.LaunchRefHash) : "is null");
            ft.Log(FunctionTraceLevel.Verbose, "ConnectionDetails.TicketHash: {0}", connectionDetails.TicketHash != null ? BitConverter.ToString(connectionDetails.TicketHash) : "is null");
            ft.Exit();

            return connectionDetails;
        }

        /// <summary>
        /// Copies the user name, domain and credentials type into _clientCredentials, then decrypts
        /// the password with the ticket and the configured algorithm version. The result is stored
        /// in encrypted form inside _clientCredentials. If any of the three required fields is
        /// null, nothing in _clientCredentials is touched.
        /// </summary>
        protected void SetCredentialsFromValidationResult(ValidationResult3 validationResult, string ticket)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // All three values must be present. One null field makes the whole result count as "no
            // credentials".
            if (validationResult.UserName == null
                || validationResult.Domain == null
                || validationResult.EncryptedPassword == null)
            {
                ft.Log(FunctionTraceLevel.Debug, "Incomplete or no credentials received from ValidateConnection => do nothing - Username: {0} Domain: {1} EncryptedPassword: {2}",
                    validationResult.UserName,
                    validationResult.Domain,
                    validationResult.EncryptedPassword != null ? "is set" : "is null");
                return;
            }

            ft.Log(FunctionTraceLevel.Debug, "ValidationResult Username: {0} Domain: {1}",
                validationResult.UserName,
                validationResult.Domain);

            // These fields are written before decryption. If decryption then fails, the new user
            // name, domain and type stay in place next to whatever password _clientCredentials
            // held before.
            _clientCredentials.UserName = validationResult.UserName;
            _clientCredentials.DomainName = validationResult.Domain;
            _clientCredentials.CredentialsType = validationResult.CredentialsType;

            // Decrypt password:

            IntPtr unprotectedPassword = IntPtr.Zero;

            try
            {
                // The algorithm version comes from the BrokerAgentFacade singleton. The same value
                // is logged and passed to the decrypt call.
                ft.Log(FunctionTraceLevel.Verbose, "Calling CredentialSecurity.CredSec_DecryptPassword with algorithm version: {0}", Singleton<BrokerAgentFacade>.Instance.StackCredSecAlg);
                bool fSucceeded = CredentialSecurity.CredSec_DecryptPassword(
                    (int)Singleton<BrokerAgentFacade>.Instance.StackCredSecAlg,
                    validationResult.EncryptedPassword,
                    validationResult.EncryptedPassword.Length,
                    ticket,
                    out unprotectedPassword);

                // Both a false return and a zero pointer count as failure, so the loop below never
                // reads from address zero.
                if (!fSucceeded || unprotectedPassword == IntPtr.Zero)
                {
                    ft.Log(FunctionTraceLevel.Normal, "CredentialSecurity.CredSec_DecryptPassword failed");
                }
                else
                {
                    ft.Log("CredentialSecurity.CredSec_DecryptPassword succeeded");

                    // Count clear text password chars:

                    int passwordLengthDecrypted = 0;

                    // Counts 16-bit units until a zero unit is found, stepping the byte offset by
                    // 2 each time. For example, "ab" stored as 61 00 62 00 00 00 reads nonzero at
                    // offsets 0 and 2 and zero at offset 4, giving a length of 2. The terminator
                    // itself is not counted. The buffer and this count are then passed to
                    // SetAndEncryptPassword.
                    for (int i = 0; Marshal.ReadInt16(unprotectedPassword, i) != 0; i = i + 2)
                    {
                        passwordLengthDecrypted++;
                    }

                    // Set and encrypt password within _clientCredentials:

                    _clientCredentials.SetAndEncryptPassword(unprotectedPassword, passwordLengthDecrypted);
                }
            }
            finally
            {
                // The native buffer is freed whenever a pointer was returned, even if the call
                // reported failure. Because this runs in finally, it also happens when
                // SetAndEncryptPassword throws.
                if (unprotectedPassword != IntPtr.Zero)
                {
                    CredentialSecurity.CredSec_FreePassword(unprotectedPassword);
                }
            }

            ft.Exit();
        }
        #endregion ConnectionDetails

        #region Acr

        /// <summary>
        /// Takes a snapshot of the ACR state into fields for later reads through
        /// RetrieveAcrDecisionBooleans.
        /// </summary>
        protected void InitializeAcrDecisionBooleans()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            _bAcrEnabled = Acr.Enabled;

            // The shared IcaSession is read inside a locked item. The using block releases the
            // lock as soon as the flag has been copied.
            using (LockedItem<IcaSession> icaSession = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
            {
                _bAcrConnection = icaSession.Item.AcrConnection;
            }

            _bAcrRequiresReauthentication = Acr.RequiresReauthentication;
            // The force flag is used only once: it turns on re-authentication and is then cleared.
            // If Acr.RequiresReauthentication is already true, this branch does not run and the
            // force flag stays set.
            if (_bAcrForceRequiresReauthentication == true
                && _bAcrRequiresReauthentication == false)
            {
                ft.Log(FunctionTraceLevel.Debug, "Forcing ACR requires re-authentication");
                _bAcrRequiresReauthentication = true;
                _bAcrForceRequiresReauthentication = false;
            }

            ft.Log(FunctionTraceLevel.Debug, "ACR enabled: {0} ACR connection: {1} ACR requires re-authentication: {2}",
                _bAcrEnabled,
                _bAcrConnection,
                _bAcrRequiresReauthentication);
            ft.Exit();
        }

        /// <summary>
        /// Returns the cached values without querying Acr again. The values are only meaningful
        /// after InitializeAcrDecisionBooleans has run, and they read false after
        /// CleanupAcrDecisionBooleans.
        /// </summary>
        protected void RetrieveAcrDecisionBooleans(out bool bAcrEnabled, out bool bAcrConnection, out bool bAcrRequiresReauthentication)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bAcrEnabled = _bAcrEnabled;
            bAcrConnection = _bAcrConnection;
            bAcrRequiresReauthentication = _bAcrRequiresReauthentication;

            ft.Log(FunctionTraceLevel.Verbose, "ACR enabled: {0} ACR connection: {1} ACR requires re-authentication: {2}",
                bAcrEnabled,
                bAcrConnection,
                bAcrRequiresReauthentication);
            ft.Exit();
        }

        /// <summary>
        /// Clears all four flags, including a pending force flag that InitializeAcrDecisionBooleans
        /// never used.
        /// </summary>
        protected void CleanupAcrDecisionBooleans()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            _bAcrEnabled = false;
            _bAcrConnection = false;
            _bAcrRequiresReauthentication = false;
            _bAcrForceRequiresReauthentication = false;

            ft.Exit();
        }
        #endregion Acr

        #region CancelReason

        /// <summary>
        /// Shows an OK/Cancel dialog through the session agent and blocks until a response arrives.
        /// Nothing is shown when no agent is registered for SessionId. Exceptions are caught and
        /// logged, not passed to the caller.
        /// </summary>
        protected void DisplayCancelReasonModalDialogToUser(ModalDialogTopic modalDialogTopic, int timeout, string optionalText = null, string optionalCaption = null)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            ft.Log(FunctionTraceLevel.Verbose, "ModalDialogTopic: {0} Timeout: {1}", modalDialogTopic, timeout);

            if (Singleton<CommunicationChannelsFacade>.Instance.SessionAgentIsRegistered(SessionId))
            {
                MsgDisplayModalDialogReq msgDisplayModalDialogReq = new MsgDisplayModalDialogReq(
                    ModalDialogType.OKCancel,
                    modalDialogTopic,
                    ModalDialogFlags.ModalDefault | ModalDialogFlags.ModalBody | ModalDialogFlags.ModalLogo,
                    timeout);
                // The optional text and caption are applied only as a pair. If either one is null
                // or empty, neither is set and the dialog uses only its topic.
                if(!string.IsNullOrEmpty(optionalText) && !string.IsNullOrEmpty(optionalCaption))
                {
                    msgDisplayModalDialogReq.OptionalText = optionalText;
                    msgDisplayModalDialogReq.OptionalCaption = optionalCaption;
                }

                int linkedId = 0;
                try
                {
                    // The context is entered before the message is sent, so the response can be
                    // matched through its LinkedId.
                    SendReceiveContext sendReceiveContext = Singleton<SendReceiveManager>.Instance.EnterSendReceiveContext(msgDisplayModalDialogReq);
                    linkedId = sendReceiveContext.LinkedId;

                    ft.Log(FunctionTraceLevel.Verbose, "Sending MsgDisplayModalDialogReq with linkedId: {0}", linkedId);
                    // Set just before sending and cleared in finally, so the
                    // DisplayingCancelReasonModalDialogToUser property reads true only while the
                    // request is in flight.
                    _displayingCancelReasonModalDialogToUser = true;
                    Singleton<CommunicationChannelsFacade>.Instance.SessionAgentSendMessage(SessionId, msgDisplayModalDialogReq);

                    ft.Log(FunctionTraceLevel.Verbose, "Before waiting to receive MsgDisplayModalDialogRsp with linkedId: {0}", linkedId);
                    // Blocks this thread until the context is completed.
                    Singleton<SendReceiveManager>.Instance.WaitForSendReceiveContext(sendReceiveContext);
                    ft.Log(FunctionTraceLevel.Verbose, "After waiting to receive MsgDisplayModalDialogRsp with linkedId: {0}", linkedId);

                    Singleton<SendReceiveManager>.Instance.LeaveSendReceiveContext(sendReceiveContext);

                    // We received a valid and connection-specific response message, that's good.
                    Message msgDisplayModalDialogRsp = sendReceiveContext.MessageToReceive;
                    // The message is cast to MsgDisplayModalDialogRsp only when its type code is
                    // 6153. Any other code, or a failed cast, is only logged, and the method
                    // returns normally in every case.
                    if (msgDisplayModalDialogRsp.MessageType == 6153)
                    {
                        MsgDisplayModalDialogRsp msgDisplayModalDialogRspRuntime = msgDisplayModalDialogRsp as MsgDisplayModalDialogRsp;
                        if (msgDisplayModalDialogRspRuntime != null)
                        {
                            ft.Log(FunctionTraceLevel.Verbose, "Succeeded to receive MsgDisplayModalDialogRsp with linkedId: {0}", linkedId);
                        }
                        else
                        {
                            ft.Log(FunctionTraceLevel.Normal, "Received message of message type: {0} within invalid runtime object of type: {1}", msgDisplayModalDialogRsp.MessageType, msgDisplayModalDialogRsp.GetType());
                        }
                    }
                    // We received an unknown, not-connection specific, message type.
                    else
                    {
                        ft.Log(FunctionTraceLevel.Normal, "Received unexpected message of message type: {0}", msgDisplayModalDialogRsp.MessageType);
                    }
                }
                catch (Exception e)
                {
                    // Any failure in entering, sending or waiting is logged here. The flag is
                    // still reset by the finally block.
                    ft.Except(e);
                }
                finally
                {
                    _displayingCancelReasonModalDialogToUser = false;
                }
            }
            else
            {
                ft.Log(FunctionTraceLevel.Normal, "SessionAgent not registered for sessionId: {0}", SessionId);
            }

            ft.Exit();
        }

        /// <summary>
        /// Read-only view of the flag that DisplayCancelReasonModalDialogToUser sets while it is
        /// waiting for the dialog response.
        /// </summary>
        public bool DisplayingCancelReasonModalDialogToUser
        {
            get
            {
                return _displayingCancelReasonModalDialogToUser;
            }
        }
        #endregion CancelReason

        #region NotifySessionDisconnect

        /// <summary>
        /// Tells the session agent of SessionId that the session disconnected, then waits for its
        /// response using the same send, wait and leave sequence as the modal dialog request.
        /// </summary>
        public void DirectNotifySessionAgentOfDisconnect(SessionType sessionType)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            ft.Log(FunctionTraceLevel.Verbose, "SessionType: {0}", sessionType);

            if (Singleton<CommunicationChannelsFacade>.Instance.SessionAgentIsRegistered(SessionId))
            {
                // The request carries both the session type and SessionId.
                MsgNotifySessionDisconnectReq msgNotifySessionDisconnectReq = new MsgNotifySessionDisconnectReq(sessionType, SessionId);

                int linkedId = 0;
                try
                {
                    SendReceiveContext sendReceiveContext = Singleton<SendReceiveManager>.Instance.EnterSendReceiveContext(msgNotifySessionDisconnectReq);
                    linkedId = sendReceiveContext.LinkedId;

                    ft.Log(FunctionTraceLevel.Verbose, "Sending MsgNotifySessionDisconnectReq with linkedId: {0}", linkedId);
                    Singleton<CommunicationChannelsFacade>.Instance.SessionAgentSendMessage(SessionId, msgNotifySessionDisconnectReq);

                    ft.Log(FunctionTraceLevel.Verbose, "Before waiting to receive MsgNotifySessionDisconnectRsp with linkedId: {0}", linkedId);
                    Singleton<SendReceiveManager>.Instance.WaitForSendReceiveContext(sendReceiveContext);
                    ft.Log(FunctionTraceLevel.Verbose, "After waiting to receive MsgNotifySessionDisconnectRsp with linkedId: {0}", linkedId);

                    Singleton<SendReceiveManager>.Instance.LeaveSendReceiveContext(sendReceiveContext);

                    // We received a valid and connection-specific response message, that's good.
                    Message msgNotifySessionDisconnectRsp = sendReceiveContext.MessageToReceive;
                    // Only type code 6155 is cast to MsgNotifySessionDisconnectRsp. Other codes
                    // are logged as unexpected, and no error reaches the caller.
                    if (msgNotifySessionDisconnectRsp.MessageType == 6155)
                    {
                        MsgNotifySessionDisconnectRsp msgNotifySessionDisconnectRspRuntime = msgNotifySessionDisconnectRsp as MsgNotifySessionDisconnectRsp;
                        if (msgNotifySessionDisconnectRspRuntime != null)
                        {
                            ft.Log(FunctionTraceLevel.Verbose, "Succeeded to receive MsgNotifySessionDisconnectRsp with linkedId: {0}", linkedId);
                        }
                        else
                        {
                            ft.Log(FunctionTraceLevel.Normal, "Received message of message type: {0} within invalid runtime object of type: {1}", msgNotifySessionDisconnectRsp.MessageType, msgNotifySessionDisconnectRsp.GetType());
                        }
                    }
                    // We received an unknown, not-connection specific, message type.
                    else
                    {
                        ft.Log(FunctionTraceLevel.Normal, "Received unexpected message of message type: {0}", msgNotifySessionDisconnectRsp.MessageType);
                    }
                }
                catch (Exception e)
                {
                    // The exception is logged and swallowed. There is no finally here, so if
                    // sending or waiting throws, LeaveSendReceiveContext is not reached.
                    ft.Except(e);
                }
            }
            else
            {
                ft.Log(FunctionTraceLevel.Normal, "SessionAgent not registered for sessionId: {0}", SessionId);
            }

            ft.Exit();
        }

        #endregion NotifySessionDisconnect

        #region HelperMethods

        /// <summary>
        /// The order matters: parameters for the old key are destroyed while SessionKey still holds
        /// the old value, then the new key is assigned, then parameters are set up again. Swapping
        /// these steps would act on the wrong key.
        /// </summary>
        public void SetBrokeredSessionKey(Guid SessionKeyNew)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            ft.Log(FunctionTraceLevel.Verbose, "Changing session key. Old SessionKey: {0} New SessionKey: {1}", SessionKey.ToString(), SessionKeyNew.ToString());
            SessionParametersDestroySessionKey();

            SessionKey = SessionKeyNew;

            SessionParametersSetSessionKey();

            ft.Exit();
        }

        #endregion HelperMethods
    }
}
