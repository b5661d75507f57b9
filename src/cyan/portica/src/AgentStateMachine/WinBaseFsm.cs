namespace Obrotro.Portica
{
  using Obrotro.Portica.Base;
  using Obrotro.GroupPolicy.Accessors;
  using Obrotro.ICA;
  using Obrotro.Utils.Diagnostics;
  using Obrotro.Utils.Kernel32;
  using System;
  using System.Collections.Generic;
  using System.Runtime.InteropServices;
  using System.Security.Principal;
  using System.Diagnostics;
  using System.Reflection;

  /// <summary>
  /// Latest epee FSM extensions class.
  /// </summary>
  internal abstract partial class WinBaseFsm : FsmActiveFsm, IDisposable
  {
    /// <summary>
    /// Check if Authenticator is registered
    /// </summary>
    public bool AuthenticatorIsRegistered
    {
      get
      {
        FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
        bool bResult = false;
        bResult = Singleton<CommunicationChannelsFacade>.Instance.AuthenticatorIsRegistered(this.SessionId);
        if (bResult)
        {
          functionTrace.Log("Authenticator is registered for sessionId: {0}", this.SessionId);
        }
        else
        {
          functionTrace.Log("Authenticator is not registered for sessionId: {0}", this.SessionId);
        }
        functionTrace.Exit();
        return bResult;
      }
    }

    /// <summary>
    /// Check if SCardAuthenticator is registered
    /// </summary>
    public bool SCardAuthenticatorIsRegistered
    {
      get
      {
        FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
        bool bResult = false;
        bResult = Singleton<CommunicationChannelsFacade>.Instance.SCardAuthenticatorIsRegistered(this.SessionId);
        if (bResult)
        {
          functionTrace.Log("SCardAuthenticator is registered for sessionId: {0}", this.SessionId);
        }
        else
        {
          functionTrace.Log("SCardAuthenticator is not registered for sessionId: {0}", this.SessionId);
        }
        functionTrace.Exit();
        return bResult;
      }
    }

    /// <summary>
    /// Sends the MsgSSOnCredentials message to the authenticator layer.
    /// The authetnication layer will use these credentials for logon.
    /// </summary>
    public void SendSSOnCredentials()
    {
      FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

      if (this.ValidCredentials)
      {
        string userName = this._clientCredentials.UserName;
        string domainName = this._clientCredentials.DomainName;
        string credentialsType = this._clientCredentials.CredentialsType;

        int passwordSize = (int)_clientCredentials.PassSize;
        byte[] byteArray = new byte[passwordSize];
        Marshal.Copy(_clientCredentials.PassData, byteArray, 0, passwordSize);

        MsgSSOnCredentials ssonCredentials = new MsgSSOnCredentials(userName, domainName, credentialsType, byteArray);

        if (Singleton<CommunicationChannelsFacade>.Instance.AuthenticatorIsRegistered(this.SessionId))
        {
          Singleton<CommunicationChannelsFacade>.Instance.AuthenticatorSendMessage(this.SessionId, ssonCredentials);
        }
        else
        {
          functionTrace.Log(FunctionTraceLevel.Error, "Authenticator is not registered for sessionId: {0}", this.SessionId);
        }
      }
      else
      {
        functionTrace.Log(FunctionTraceLevel.Error, "No valid credentials available => do nothing (SSOn will fail)");
      }
      functionTrace.Exit();
    }

    /// <summary>
    /// Sends the MsgSSOnSCardCredentials message to the authenticator layer.
    /// The authetnication layer will use these credentials for logon.
    /// </summary>
    public void SendSSOnSCardCredentials()
    {
      FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

      if (this.ValidCredentials)
      {
        int passwordSize = (int)_clientCredentials.PassSize;
        byte[] byteArray = new byte[passwordSize];

        Marshal.Copy(_clientCredentials.PassData, byteArray, 0, passwordSize);

        MsgSSOnSCardCredentials ssonSCardCredentials = new MsgSSOnSCardCredentials(byteArray);

        if (Singleton<CommunicationChannelsFacade>.Instance.SCardAuthenticatorIsRegistered(this.SessionId))
        {
          Singleton<CommunicationChannelsFacade>.Instance.SCardAuthenticatorSendMessage(this.SessionId, ssonSCardCredentials);
        }
        else
        {
          functionTrace.Log(FunctionTraceLevel.Error, "SCardAuthenticator is not registered for sessionId: {0}", this.SessionId);
        }
      }
      else
      {
        functionTrace.Log(FunctionTraceLevel.Error, "No valid credentials available => do nothing (SSOn will fail)");
      }
      functionTrace.Exit();
    }

    /// <summary>
    /// Attempts to verify the _clientCredentials that were provided in the MsgEnablePermanent message
    /// by calling LogonUser. LogonUser performs the same kind of authorization checks as the logon UI.
    /// It will only succeed if the _clientCredentials are a recognized logon that is enabled to logon to the current workstation.
    /// The logged on session should have the same credentials if the logon is successful.
    /// </summary>
    protected void VerifyClientCredentials()
    {
      FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

      IntPtr clientCredentialsTokenHandle = System.IntPtr.Zero;  // Token of the _clientCredentials given

      functionTrace.Log(FunctionTraceLevel.Info, "_clientCredentials.UserName {0}, _clientCredentials.DomainName {1}", _clientCredentials.UserName, _clientCredentials.DomainName);

      try
      {
        if (this.ValidCredentials && !String.IsNullOrEmpty(_clientCredentials.UserName) && (!String.IsNullOrEmpty(_clientCredentials.DomainName) || _clientCredentials.UserName.Contains("@")))
        {
          //
          // _clientCredentials.GetClearTextPassword() method requires that certain Win32 API/flags are present on the system.  Before we get to this point, we have already verified
          // the OS supports them (see FsmInitialized.OnInitialize()), so this code will never have to worry about if they are not present.
          //

          using (UnmanagedBuffer unmanagedBuffer = new UnmanagedBuffer((uint)_clientCredentials.PassSize, MethodBase.GetCurrentMethod()))
          {
            unmanagedBuffer.SecureZeroMem = true;
            bool getCredentials = _clientCredentials.GetClearTextPassword(unmanagedBuffer);

            if (getCredentials)
            {
              //
              // See page: http://msdn.microsoft.com/en-us/library/windows/desktop/aa378184(v=vs.85).aspx for Security recommendations on LogonType.
              //

              bool logonSuccess = Singleton<LogonUtils>.Instance.LogonUser(_clientCredentials.UserName, _clientCredentials.DomainName, unmanagedBuffer.Address, 2, 0, out clientCredentialsTokenHandle);
              if (!logonSuccess)
              {
                functionTrace.Log(FunctionTraceLevel.Error, "LogonUser failed with last error: {0}", Marshal.GetLastWin32Error());
                _lastClientCredentialsLogonUserStatus = ClientCredentialsLogonUserStatus.CallLogonUserFailed; 
                _lastClientCredentialsLogonUserSid = String.Empty;
              }
              else
              {
                _lastClientCredentialsLogonUserStatus = ClientCredentialsLogonUserStatus.CallLogonUserSucceeded;

                using (WindowsIdentity clientCredentialsIdentity = new WindowsIdentity(clientCredentialsTokenHandle))
                {
                  _lastClientCredentialsLogonUserSid = clientCredentialsIdentity.User.ToString();
                }
              }
            }
            else
            {
              functionTrace.Log(FunctionTraceLevel.Error, "ClientCredentials are valid but could not be retrieved");
              _lastClientCredentialsLogonUserStatus = ClientCredentialsLogonUserStatus.NotCalled; 
              _lastClientCredentialsLogonUserSid = String.Empty;
            }
          }// ensure unmanaged code is freed up
        }
        else
        {
          functionTrace.Log(FunctionTraceLevel.Warning, "ClientCredentials are empty or invalid and cannot be verified");
          _lastClientCredentialsLogonUserStatus = ClientCredentialsLogonUserStatus.NotCalled; 
          _lastClientCredentialsLogonUserSid = String.Empty;
        }
      }
      catch (Exception exception)
      {
        functionTrace.Except(exception);
        _lastClientCredentialsLogonUserStatus = ClientCredentialsLogonUserStatus.CallLogonUserFailed; 
        _lastClientCredentialsLogonUserSid = String.Empty;
      }
      finally
      {
        if (clientCredentialsTokenHandle != System.IntPtr.Zero)
        {
          // NOTE: Don't care about return value
          Kernel32.CloseHandle(clientCredentialsTokenHandle);
        }
        functionTrace.Exit();
      }
    }

    /// <summary>
    ///  Validates EnforceAutologon setting.  If not enforced or if the machine is smartcard based 
    ///  or if part of High Availability mode (Xendesktop only) or has 3rd-party credential provider installed or the agent runs in standalone operational mode, the setting 
    ///  is considered valid.
    /// Otherwise, the last call to LogonUser needs to have succeeded for validation (this means _clientCredentials yielded a good logonUser and therefore the client details
    /// were not misconfigured).
    /// </summary>
    /// <returns>Returns true if validated.</returns>
    protected bool ValidateEnforceAutoLogon()
    {
      FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
      bool isValid = false;

      try
      {
        ICASettingsAccessors icaSettingsAccessors = new ICASettingsAccessors(LockSetting.Enforced, CacheSetting.NoCache);

        bool enforceAutoLogon = icaSettingsAccessors.EnforceAutoLogon;
        bool isSmartCard = Singleton<HotCache>.Instance.IsSmartCard;
        bool isHighAvailabilityModeEnabled = Singleton<BrokerAgentFacade>.Instance.IsHighAvailabilityModeEnabled;
        bool has3rdPartyCredentialProviderInstalled = EnforceAutoLogonHelper.Has3rdPartyCredentialProviderInstalled;
        bool isAgentOperationalModeStandalone = PorticaService.IsAgentOperationalModeStandalone;
        functionTrace.Log(FunctionTraceLevel.Info, "EnforceAutoLogon: {0} IsSmartCard: {1} HighAvailabilityModeEnabled: {2} Has3rdPartyCredentialProviderInstalled: {3} AgentOperationalModeStandalone: {4} LastClientCredentialsLogonUserStatus: {5}", 
          enforceAutoLogon, isSmartCard, isHighAvailabilityModeEnabled, has3rdPartyCredentialProviderInstalled, isAgentOperationalModeStandalone, _lastClientCredentialsLogonUserStatus);
        if (enforceAutoLogon && !isSmartCard && !isHighAvailabilityModeEnabled && !has3rdPartyCredentialProviderInstalled && !isAgentOperationalModeStandalone)
        {
          if (_lastClientCredentialsLogonUserStatus != ClientCredentialsLogonUserStatus.CallLogonUserSucceeded)
          {
            isValid = false;
          }
          else
          {
            isValid = true;
          }
        }
        else
        {
          isValid = true;
        }
      }
      catch (Exception exception)
      {
        functionTrace.Except(exception);
        isValid = false; 
      }
      finally
      {
        functionTrace.Log(FunctionTraceLevel.Info, "Result: {0}", isValid);
        functionTrace.Exit();
      }

      return isValid;
    }

    /// <summary>
    /// Converts the UPN to SAM Account Name.
    /// </summary>
    /// <param name="upnName">name for conversion.</param>
    /// <returns> conveted name.</returns>
    private static string ConvertUpnToSamAccountName(string upnName)
    {
      FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
      string samName = null;

      if (String.IsNullOrEmpty(upnName))
      {
        functionTrace.Log("UPN name is invalid.");
        return samName;
      }
      
      try
      {
        var ntAccount = new NTAccount(upnName);
        var sd = (SecurityIdentifier)ntAccount.Translate(typeof(SecurityIdentifier));
        var nt = (NTAccount)sd.Translate(typeof(NTAccount));
        functionTrace.Log("UPN name is: {0} and SAM name is: {1}", upnName, nt.Value);
        samName = nt.Value;

        // we can still get UPN name if the user is in a different NT4 domain, in which case the conversion is still unsuccessful.
        if (samName.Contains("@"))
        {
          int pos = samName.IndexOf('@');
          samName = samName.Remove(pos);
        }
      }
      catch (Exception ex)
      {
        functionTrace.Log("UPN to SAM Account Name conversion failed: {0}", ex.Message);
      }

      functionTrace.Exit();
      return samName;
    }

    /// <summary>
    /// Given the two user name and domain inputs, check if they are the same. We can't do a straight compare since
    /// comparing name is not enough, we need to have the same domain information. Domain/username and username@domain can
    /// be confusing, so we need to handle these formats too.
    /// </summary>
    /// <param name="username1"> user name 1 </param>
    /// <param name="domain1"> domain name 1 </param>
    /// <param name="username2"> user name 2 </param>
    /// <param name="domain2"> domain name 2 </param>
    /// <returns></returns>
    public static UserIdentityResult IsSameUser(string username1, string domain1, string username2, string domain2)
    {
      FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

      UserIdentityResult result = UserIdentityResult.INDETERMINATE;

      functionTrace.Log("username1 = {0}, domain1 = {1}", username1, domain1);
      functionTrace.Log("username2 = {0}, domain2 = {1}", username2, domain2);

      string samName1 = username1.Contains("@") || username1.Contains("\\") ? ConvertUpnToSamAccountName(username1) : ConvertUpnToSamAccountName(username1 + "@" + domain1);
      string samName2 = username2.Contains("@") || username2.Contains("\\") ? ConvertUpnToSamAccountName(username2) : ConvertUpnToSamAccountName(username2 + "@" + domain2);

      if ((!(string.IsNullOrEmpty(samName1))) && (!(string.IsNullOrEmpty(samName2))))
      {
        functionTrace.Log("samName1 = {0}", samName1);
        functionTrace.Log("samName2 = {0}", samName2);

        if (samName1.ToUpper() != samName2.ToUpper())
        {
          result = UserIdentityResult.DIFFERENT_USER;
        }
        else
        {
          result = UserIdentityResult.SAME_USER;
        }
      }

      functionTrace.Exit("Result = {0}", result);

      return result;
    }

    /// <summary>
    /// Sends a message to the SessionAgent via CommunicationChannelsFacade::SessionAgentSendMessage() to request the local system lock the workstation.
    /// If synchronous is true, await a synchronous response from the SessionAgent.
    /// </summary>
    /// <param name="synchronous">synchronous if true, otherwise false</param>
    public void RequestLockWorkstation(bool synchronous)
    {
      FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.VeryVerbose, "Synchronous: {0}", synchronous);

      if (Singleton<CommunicationChannelsFacade>.Instance.SessionAgentIsRegistered(this.SessionId))
      {
        MsgLockWorkstationReq msgLockWorkstationReq = new MsgLockWorkstationReq(synchronous);

        int linkedId = 0;

        try
        {
          if (synchronous)
          {
            SendReceiveContext sendReceiveContext = Singleton<SendReceiveManager>.Instance.EnterSendReceiveContext(msgLockWorkstationReq);
            linkedId = sendReceiveContext.LinkedId;
            functionTrace.Log(FunctionTraceLevel.Info, "Sending MsgLockWorkstationReq with linkedId: {0}", linkedId);
            Singleton<CommunicationChannelsFacade>.Instance.SessionAgentSendMessage(this.SessionId, msgLockWorkstationReq);
            // Wait indefinitely for reply for this message...
            functionTrace.Log(FunctionTraceLevel.Info, "Before waiting to receive MsgLockWorkstationRsp with linkedId: {0}", linkedId);
            Singleton<SendReceiveManager>.Instance.WaitForSendReceiveContext(sendReceiveContext);
            functionTrace.Log(FunctionTraceLevel.Info, "After waiting to receive MsgLockWorkstationRsp with linkedId: {0}", linkedId);
            Singleton<SendReceiveManager>.Instance.LeaveSendReceiveContext(sendReceiveContext);
            Message message = sendReceiveContext.MessageToReceive;
            if ((int)message.MessageType == (int)PorticaMessages.MSG_LOCK_WORKSTATION_RSP)
            {
              MsgLockWorkstationRsp msgLockWorkstationRsp = message as MsgLockWorkstationRsp;
              if (msgLockWorkstationRsp != null)
              {
                functionTrace.Log(FunctionTraceLevel.Info, "Succeeded to receive MsgLockWorkstationRsp with linkedId: {0}", linkedId);
              }
              else
              {
                functionTrace.Log(FunctionTraceLevel.Error, "Received message of message type: {0} within invalid runtime object of type: {1}", message.MessageType, message.GetType());
              }
            }
            else
            {
              functionTrace.Log(FunctionTraceLevel.Error, "Received unexpected message of message type: {0}", message.MessageType);
            }
          }
          else
          {
            Singleton<CommunicationChannelsFacade>.Instance.SessionAgentSendMessage(this.SessionId, msgLockWorkstationReq);
          }
        }
        catch (Exception exception)
        {
          functionTrace.Except(exception);
        }
      }
      else
      {
        functionTrace.Log(FunctionTraceLevel.Error, "(!) Critical error: SessionAgent not registered for sessionId: {0}", this.SessionId);
      }

      functionTrace.Exit();
    }

    /// <summary>
    /// Send msg to disconnect a client session.
    /// </summary>
    /// <param name="sessionIdToWtsDisconnect">session id to close</param>
    /// <param name="synchronous">wait to respond if true else return immediately</param>
    public void RequestWtsDisconnectSession(int sessionIdToWtsDisconnect, bool synchronous)
    {
      FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.VeryVerbose, "SessionIdToWtsDisconnect: {0} Synchronous: {1}", sessionIdToWtsDisconnect, synchronous);

      if(!PorticaService.IsConsoleDisconnectOnCAD)
      {
        functionTrace.Log(FunctionTraceLevel.Info, "Console disconnect on CAD is disabled");
        functionTrace.Exit();
        return;
      }
      
      if (Singleton<CommunicationChannelsFacade>.Instance.SessionAgentIsRegistered(this.SessionId))
      {
        MsgWtsDisconnectSessionReq msgWtsDisconnectSessionReq = new MsgWtsDisconnectSessionReq(sessionIdToWtsDisconnect, synchronous);

        int linkedId = 0;

        try
        {
          if (synchronous)
          {
            SendReceiveContext sendReceiveContext = Singleton<SendReceiveManager>.Instance.EnterSendReceiveContext(msgWtsDisconnectSessionReq);
            linkedId = sendReceiveContext.LinkedId;
            functionTrace.Log(FunctionTraceLevel.Info, "Sending MsgWtsDisconnectSessionReq with linkedId: {0}", linkedId);
            Singleton<CommunicationChannelsFacade>.Instance.SessionAgentSendMessage(this.SessionId, msgWtsDisconnectSessionReq);
            // Wait indefinitely for reply for this message...
            functionTrace.Log(FunctionTraceLevel.Info, "Before waiting to receive MsgWtsDisconnectSessionRsp with linkedId: {0}", linkedId);
            Singleton<SendReceiveManager>.Instance.WaitForSendReceiveContext(sendReceiveContext);
            functionTrace.Log(FunctionTraceLevel.Info, "After waiting to receive MsgWtsDisconnectSessionRsp with linkedId: {0}", linkedId);
            Singleton<SendReceiveManager>.Instance.LeaveSendReceiveContext(sendReceiveContext);
            Message message = sendReceiveContext.MessageToReceive;
            if ((int)message.MessageType == (int)PorticaMessages.MSG_WTS_DISCONNECT_SESSION_RSP)
            {
              MsgWtsDisconnectSessionRsp msgWtsDisconnectSessionRsp = message as MsgWtsDisconnectSessionRsp;
              if (msgWtsDisconnectSessionRsp != null)
              {
                functionTrace.Log(FunctionTraceLevel.Info, "Succeeded to receive MsgWtsDisconnectSessionRsp with linkedId: {0}", linkedId);
              }
              else
              {
                functionTrace.Log(FunctionTraceLevel.Error, "Received message of message type: {0} within invalid runtime object of type: {1}", message.MessageType, message.GetType());
              }
            }
            else
            {
              functionTrace.Log(FunctionTraceLevel.Error, "Received unexpected message of message type: {0}", message.MessageType);
            }
          }
          else
          {
            Singleton<CommunicationChannelsFacade>.Instance.SessionAgentSendMessage(this.SessionId, msgWtsDisconnectSessionReq);
          }
        }
        catch (Exception exception)
        {
          functionTrace.Except(exception);
        }
      }
      else
      {
        functionTrace.Log(FunctionTraceLevel.Error, "(!) Critical error: SessionAgent not registered for sessionId: {0}", this.SessionId);
      }

      functionTrace.Exit();
    }

    /// <summary>
    /// Send a message to the agent to get the last input info.
    /// </summary>
    /// <param name="lastInputTime">last input time</param>
    /// <returns>true if conversation is OK, otherwise false</returns>
    public bool GetLastInputInfo(out uint lastInputTime)
    {
      FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
      bool result = false;
      lastInputTime = 0;

      if (Singleton<CommunicationChannelsFacade>.Instance.SessionAgentIsRegistered(this.SessionId))
      {
        MsgGetLastInputInfoReq msgGetLastInputInfoReq = new MsgGetLastInputInfoReq(this.SessionId);

        int linkedId = 0;

        try
        {
          SendReceiveContext sendReceiveContext = Singleton<SendReceiveManager>.Instance.EnterSendReceiveContext(msgGetLastInputInfoReq);
          linkedId = sendReceiveContext.LinkedId;
          functionTrace.Log(FunctionTraceLevel.Info, "Sending MsgGetLastInputInfoReq with linkedId: {0}", linkedId);
          Singleton<CommunicationChannelsFacade>.Instance.SessionAgentSendMessage(this.SessionId, msgGetLastInputInfoReq);
          // Wait indefinitely for reply for this message...
          functionTrace.Log(FunctionTraceLevel.Info, "Before waiting to receive MsgGetLastInputInfoRsp with linkedId: {0}", linkedId);
          Singleton<SendReceiveManager>.Instance.WaitForSendReceiveContext(sendReceiveContext);
          functionTrace.Log(FunctionTraceLevel.Info, "After waiting to receive MsgGetLastInputInfoRsp with linkedId: {0}", linkedId);
          Singleton<SendReceiveManager>.Instance.LeaveSendReceiveContext(sendReceiveContext);
          Message message = sendReceiveContext.MessageToReceive;
          if ((int)message.MessageType == (int)PorticaMessages.MSG_GET_LAST_INPUT_INFO_RSP)
          {
            MsgGetLastInputInfoRsp msgGetLastInputInfoRsp = message as MsgGetLastInputInfoRsp;
            if (msgGetLastInputInfoRsp != null)
            {
              functionTrace.Log(FunctionTraceLevel.Info, "Succeeded to receive MsgGetLastInputInfoRsp with linkedId: {0}", linkedId);
              lastInputTime = (uint)msgGetLastInputInfoRsp.LastInputTime;
              result = true;
            }
            else
            {
              functionTrace.Log(FunctionTraceLevel.Error, "Received message of message type: {0} within invalid runtime object of type: {1}", message.MessageType, message.GetType());
            }
          }
          else
          {
            functionTrace.Log(FunctionTraceLevel.Error, "Received unexpected message of message type: {0}", message.MessageType);
          }
        }
        catch (Exception exception)
        {
          functionTrace.Except(exception);
        }
      }
      else
      {
        functionTrace.Log(FunctionTraceLevel.Error, "(!) Critical error: SessionAgent not registered for sessionId: {0}", this.SessionId);
      }

      functionTrace.Exit("Result: {0}", result);
      return result;
    }

    /// <summary>
    /// Initialize the user's token handle
    /// </summary>
    public void InitializeUserTokenHandle()
    {
      FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

      // Grab our current process id and request our token handle
      int portIcaId = Process.GetCurrentProcess().Id;
      long hToken = this.RequestUserTokenHandle(portIcaId);
      if(hToken != 0)
      {
        _userTokenHandle = new IntPtr(hToken);
      }
      else
      {
        functionTrace.Log(FunctionTraceLevel.Error, "Failed to retrieve and initialize logged on user token handle");
      }

      functionTrace.Exit();
    }
  }
}
