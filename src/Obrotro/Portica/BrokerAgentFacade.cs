using System;
using System.Runtime.InteropServices;
using System.Reflection;
using Obrotro.Utils.Diagnostics;
using Microsoft.Win32;
using System.Net;
using System.Net.Sockets;
using Obrotro.GroupPolicy.Accessors;
using Obrotro.Portica.Base;
using Obrotro.Portica.Interop;
using Obrotro.ICA;
//END USING SECTION [DO NOT REMOVE]

namespace Obrotro.Portica
{
    [CLSCompliant(false)]
	public class BrokerAgentFacade : Obrotro.StackControlService.IStackControl2, Obrotro.StackControlService.IStackControl
    {
        private const int HResultInvalidSessionKey = unchecked((int)0x80009001);
        private const int HResultFailed = unchecked((int)0x80009007);
        private const int HResultUserTokenFailed = unchecked((int)0x80009008);
        private const int HResultAccessDenied = unchecked((int)0x8000900B);
        private const int HResultShutdownFailed = unchecked((int)0x8000900C);
        private const int MsgTypeInitiateSystemShutdownRsp = 6159;
        private static readonly Guid StackControlCallbackClsid = new Guid("122CEBD5-E7B5-468E-9D3E-08DFC2C2818C");

        #region IStackControl impl
        /// <summary>Notify the stack that a connection that was previously
        /// prepared with PrepareForConnection is no longer expected (see
        /// Remarks), and the stack should clean up any resources associated with
        /// such connection. This will be called if there is a problem making
        /// the connection, but if PrepareForConnection succeed then a call to
        /// NotifyConnected or NotifyReconnect will always follow.</summary>
        /// <remarks>The BrokerAgent must call this function within 15 seconds (value
        /// configurable at BrokerAgent initialization) of calling
        /// PrepareForConnection to avoid the stack cleaning up PrepareForConnection
        /// resources.</remarks>
        /// <param name=SessionKey>Session key returned by PrepareForConnection</param>
        public void CancelPrepareForConnection(Guid SessionKey)
        {
            //BEGIN CODE BLOCK [DO NOT MODIFY OR REMOVE#14]
            FunctionTrace fTracer = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            fTracer.Log(FunctionTraceLevel.Debug, "SessionKey: {0}", SessionKey);

            //END CODE BLOCK [DO NOT MODIFY OR REMOVE#14]

            try
            {
                if (SessionKey != ZeroGuid)
                {
                    WinBaseFsm winFsm = Singleton<SessionManager>.Instance.RetrieveWinFsm(SessionKey);
                    if (winFsm == null)
                    {
                        throw new COMException("Invalid SessionKey", HResultInvalidSessionKey);
                    }

                    string currentStateName = winFsm.CurrentStateName;
                    if (currentStateName.StartsWith("Console") || currentStateName.StartsWith("RemoteConsole"))
                    {
                        fTracer.Log(FunctionTraceLevel.Debug, "Stopping listener");
                        Singleton<StackManager>.Instance.StopListeners(true);
                    }
                    else
                    {
                        fTracer.Log(FunctionTraceLevel.Debug, "SessionKey is for a RemoteSession => do nothing");
                    }
                }
                else
                {
                    fTracer.Log(FunctionTraceLevel.Debug, "SessionKey is Zero GUID => leave High Availability mode => Stopping listener");
                    Singleton<StackManager>.Instance.StopListeners(true);
                    _bHighAvailabilityModeEnabled = false;
                }
            }
			catch (COMException)
			{
				throw;
			}
			catch (Exception exception)
			{
				fTracer.Except(exception);
			}
			finally
			{
				fTracer.Exit();
			}
        }

        /// <summary>Disconnect session maintaining the stack resources.</summary>
        /// <param name=sessionKey>Session key returned by PrepareForConnection</param>
        public void Disconnect(Guid SessionKey)
        {
            //BEGIN CODE BLOCK [DO NOT MODIFY OR REMOVE#14]
            FunctionTrace fTracer = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            fTracer.Log(FunctionTraceLevel.Debug, "SessionKey: {0}", SessionKey);

            //END CODE BLOCK [DO NOT MODIFY OR REMOVE#14]

            try
            {
                if (false == Singleton<SessionManager>.Instance.DisconnectUser(SessionKey))
                {
                    throw new COMException("Invalid SessionKey", HResultInvalidSessionKey);
                }
            }
			catch (COMException)
			{
				throw;
			}
			catch (Exception exception)
			{
				fTracer.Except(exception);
			}
			finally
			{
				fTracer.Exit();
			}
        }

        /// <summary>
        /// Enumerate session keys for all currently active sessions.
        /// </summary>
        /// <returns>
        /// Array of session keys or null if error occurs.
        /// </returns>
        public string[] EnumerateSessionKeys()
        {
            //BEGIN CODE BLOCK [DO NOT MODIFY OR REMOVE#14]
            FunctionTrace fTracer = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            //END CODE BLOCK [DO NOT MODIFY OR REMOVE#14]

            string[] sessionKeys = null;

            try
            {
                Guid[] items = Singleton<SessionManager>.Instance.RetrieveFsmActiveSessionKeys();

                uint length = 0;
                foreach (Guid sessionKey in items)
                {
                    if (sessionKey != ZeroGuid)
                    {
                        length++;
                    }
                }
                sessionKeys = new string[length];
                {
                    int itr = 0;
                    foreach (Guid sessionKey in items)
                    {
                        if (sessionKey != ZeroGuid)
                        {
                            fTracer.Log(FunctionTraceLevel.Info, "Found sessionKey: {0}", sessionKey);
                            sessionKeys[itr++] = sessionKey.ToString();
                        }
                        else
                        {
                            fTracer.Log(FunctionTraceLevel.Warning, "Found Session with invalid sessionKey: {0}", sessionKey);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                fTracer.Except(exception);
            }

            fTracer.Exit();

            return sessionKeys;
        }

        /// <summary>Get the user token for a given user session</summary>
        /// <param name=SessionKey>Session key returned by PrepareForConnection</param>
        /// <param name=SrcProcessId>Process Id of session agent</param>
        /// <returns>Trusted user token used to run agent with user's privs</returns>
        public uint GetUserToken(Guid SessionKey, uint SrcProcessId)
        {
            //BEGIN CODE BLOCK [DO NOT MODIFY OR REMOVE#14]
            FunctionTrace fTracer = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            fTracer.Log(FunctionTraceLevel.Debug, "SessionKey: {0} Process ID: {1}", SessionKey, SrcProcessId);

            //END CODE BLOCK [DO NOT MODIFY OR REMOVE#14]

            uint userToken = 0;
            try
            {
                WinBaseFsm winFsm = Singleton<SessionManager>.Instance.RetrieveWinFsm(SessionKey);
                if (winFsm != null)
                {
                    userToken = (uint)winFsm.RequestUserTokenHandle((int)SrcProcessId);
                    if (userToken == 0)
                    {
                        //Unable to requeset user token handle.
                        throw new COMException("Failed to provide trusted user token", HResultUserTokenFailed);
                    }
                }
                else
                {
                    //Session key is not valid.
                    throw new COMException("Invalid SessionKey", HResultInvalidSessionKey);
                }
            }
			catch (COMException)
			{
				throw;
			}
			catch (Exception exception)
			{
				fTracer.Except(exception);
			}
			finally
			{
				fTracer.Exit();
			}

            return userToken;
        }

        /// <summary>
        /// Logoff session
        /// </summary>
        /// <param name=SessionKey>
        /// Session key returned by PrepareForConnection
        /// </param>
        public void LogoffUser(Guid SessionKey)
        {
            //BEGIN CODE BLOCK [DO NOT MODIFY OR REMOVE#14]
            FunctionTrace fTracer = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            fTracer.Log(FunctionTraceLevel.Debug, "SessionKey: {0}", SessionKey);

            //END CODE BLOCK [DO NOT MODIFY OR REMOVE#14]

            try
            {
                if (false == Singleton<SessionManager>.Instance.LogoffUser(SessionKey))
                {
                    throw new COMException("Invalid SessionKey", HResultInvalidSessionKey);
                }
            }
			catch (COMException)
			{
				throw;
			}
			catch (Exception exception)
			{
				fTracer.Except(exception);
			}
			finally
			{
				fTracer.Exit();
			}
        }

		/// <summary>
		/// Probe to see if there is already an active session, in which case associate the given
		/// sessionKey with that session.  If there is no active session, call prepare listener to prepare an open
		/// connection.  The starting of the listener does not block waiting for connection and
		/// merely prepares for it, allowing the connection to complete in "the background".
		/// </summary>
        public Obrotro.StackControlService.ProtocolIPPortDetails PrepareForConnection(Obrotro.StackControlService.PROTOCOL_TYPE ProtocolType, Guid SessionKey, int IsReconnect, UInt32 Timeout, string ClientIpAddress, Obrotro.StackControlService.IP_ADDRESS_TYPE ClientIpAddressType)
		{
			FunctionTrace fTracer = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            Obrotro.StackControlService.ProtocolUdpPortDetails unusedUdpDetails = new Obrotro.StackControlService.ProtocolUdpPortDetails();
			Obrotro.StackControlService.ProtocolIPPortDetails returnDetails;
			try
			{
				returnDetails = PrepareForConnectionBase(ProtocolType, SessionKey, IsReconnect, Timeout, ClientIpAddress, ClientIpAddressType, out unusedUdpDetails, false);
			}
			catch (COMException comException)
			{
				fTracer.Except(comException);
				throw;
			}
			catch (Exception exception)
			{
				fTracer.Except(exception);
				throw new COMException(exception.Message, HResultFailed);
			}
			finally
			{
				fTracer.Exit();
			}

			return returnDetails;
		}

        /// <summary>
		/// Same as PrepareForConnection but also returns the port details for UDP
		/// </summary>
		/// <remarks>This overload is only available in Desktop and Server versions of
		/// BrokerAgent interop classes</remarks>
		/// <param name="udpPortDetails">Details of the UDP ports the stack is listening
		/// on.</param>
		/// <returns>Details of the TCP ports the stack is listening on.</returns>
		public Obrotro.StackControlService.ProtocolIPPortDetails PrepareForConnection2(Obrotro.StackControlService.PROTOCOL_TYPE ProtocolType, Guid SessionKey, int IsReconnect, UInt32 Timeout, string ClientIpAddress, Obrotro.StackControlService.IP_ADDRESS_TYPE ClientIpAddressType, out Obrotro.StackControlService.ProtocolUdpPortDetails udpPortDetails)
		{
			FunctionTrace fTracer = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			Obrotro.StackControlService.ProtocolIPPortDetails returnDetails = new Obrotro.StackControlService.ProtocolIPPortDetails();
			try
			{
				returnDetails = PrepareForConnectionBase(ProtocolType, SessionKey, IsReconnect, Timeout, ClientIpAddress, ClientIpAddressType, out udpPortDetails, true);
			}
			catch (COMException comException)
			{
				fTracer.Except(comException);
				throw;
			}
			catch (Exception exception)
			{
				fTracer.Except(exception);
				throw new COMException(exception.Message, HResultFailed);
			}
			finally
			{
				fTracer.Exit();
			}

			return returnDetails;
		}

		/// <summary>
		/// For the given protocol, this function applies certain steps to cause the Stack to be ready to receive incoming
		/// connection requests from the Broker.
		/// </summary>
		/// <remarks>NOTE: SessionKey=Zero GUID is not indicative of new process or not, instead on XenApp it was the indicator.
		/// on WC, only in  startup conditions does SessionKey=Zero GUID mean a new process</remarks>
		/// <param name="IsV2">IsV2 (added in 6.2) - eliminates countless methods with various name/parameter/erasure changes in workstation
		/// Will be used in future also by server</param>
		public Obrotro.StackControlService.ProtocolIPPortDetails PrepareForConnectionBase(Obrotro.StackControlService.PROTOCOL_TYPE ProtocolType, Guid SessionKey, int IsReconnect, UInt32 Timeout, string ClientIpAddress, Obrotro.StackControlService.IP_ADDRESS_TYPE ClientIpAddressType, out Obrotro.StackControlService.ProtocolUdpPortDetails udpPortDetails, bool IsV2)
		{
			const int MaxWaitForEventInMS = 20 * 1000;
			FunctionTrace fTracer = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			fTracer.Log(FunctionTraceLevel.Debug, "ProtocolType: {0} SessionKey: {1} IsReconnect: {2} Timeout: {3} ClientIpAddress: {4} ClientIpAddressType: {5} IsV2: {6}",
				ProtocolType, SessionKey, IsReconnect, Timeout, ClientIpAddress, ClientIpAddressType, IsV2);
			Obrotro.StackControlService.ProtocolIPPortDetails returnDetails = new Obrotro.StackControlService.ProtocolIPPortDetails();
			udpPortDetails = new Obrotro.StackControlService.ProtocolUdpPortDetails();
            udpPortDetails.HdxOverUdp = Obrotro.StackControlService.HDX_OVER_UDP.USE_TCP;

			try
			{
				// NOTE: SessionKey=Zero GUID is not indicative of new process or not, but only for the
				// startup condition for the console where SessionKey is Zero GUID.
				if ((ProtocolType == Obrotro.StackControlService.PROTOCOL_TYPE.PROTOCOL_TYPE_ICA) || (ProtocolType == 0))
				{
					WinBaseFsm winFsm = Singleton<SessionManager>.Instance.RetrieveConsoleWinFsm();
					if (null != winFsm)
					{
						if ((SessionKey != winFsm.SessionKey) && !winFsm.CurrentStateName.Equals("ConsoleLoggedOut"))
						{
							throw new COMException("Active console is not logged out", HResultFailed);
						}

						if (SessionKey != ZeroGuid)
						{
							fTracer.Log(FunctionTraceLevel.Debug, "Console session SessionKey override => previous SessionKey: {0} new SessionKey: {1}", winFsm.SessionKey, SessionKey);
							winFsm.SetBrokeredSessionKey(SessionKey);
						}
						else
						{
							fTracer.Log(FunctionTraceLevel.Debug, "Specified SessionKey is Zero GUID => do not override SessionKey");
						}
                    }
					else
					{
						fTracer.Log(FunctionTraceLevel.Debug, "No active console session found => cannot override SessionKey");
					}
				}

				// Disconnect RemoteConsole to allow ICA connection with RemoteConsole SessionKey
				// or to allow RDP connection takeover with RemoteConsole SessionKey
				if ((ProtocolType == Obrotro.StackControlService.PROTOCOL_TYPE.PROTOCOL_TYPE_ICA)
					|| (ProtocolType == Obrotro.StackControlService.PROTOCOL_TYPE.PROTOCOL_TYPE_RDP))
				{
					if (Singleton<HotCache>.Instance.GetIsIcaSessionRunning())
					{
						fTracer.Log(FunctionTraceLevel.Debug, "PrepareForConnection for RemoteConsole or RemoteSession with RemoteConsole already connected => trigger an immediate RemoteConsole Disconnect");

						// PUBAPI: in the PICA public API this is an asynchronous disconnect
						using (LockedItem<IcaSession> lockedIcaSession = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
						{
							if ((null != lockedIcaSession) && (null != lockedIcaSession.Item))
							{
								if (!PorticaService.IsAcrDebugModeForStandaloneSelected)
								{
								    lockedIcaSession.Item.TriggerDisconnect();
								}
							}
							else
							{
								fTracer.Log(FunctionTraceLevel.Debug, "Unable to retrieve IcaSession object (expected) => do not trigger a disconnect");
							}
						}

						// Wait for immediate RDC disconnection before continuing
						fTracer.Log(FunctionTraceLevel.Debug, "Begin to wait for RemoteConsole stack state to become idle");
						bool bResult = false;
						try
						{
							bResult = Singleton<StackManager>.Instance.StateIsIdle.WaitOne(MaxWaitForEventInMS);
						}
						catch (Exception e)
						{
							fTracer.Except(e);
						}
						fTracer.Log(FunctionTraceLevel.Debug, "Finished to wait for RemoteConsole stack state to become idle with {0}", bResult ? "success" : "failure (timeout)");

						WinBaseFsm remoteConsoleFsm = null;
						if (Singleton<SessionManager>.Instance.LookupRemoteConsoleFsm(out remoteConsoleFsm))
						{
							remoteConsoleFsm.ResetSessionInLockedStateEvent();
							if (remoteConsoleFsm.CurrentStateName.Contains("Locked"))
							{
								fTracer.Log(FunctionTraceLevel.Debug, "Found RemoteConsole already in locked state => nothing to do");
							}
							else
							{
								fTracer.Log(FunctionTraceLevel.Debug, "Begin to wait for RemoteConsole session to be in locked state");
								try
								{
									bResult = remoteConsoleFsm.SessionInLockedStateEvent.WaitOne(MaxWaitForEventInMS);
								}
								catch (Exception e)
								{
									fTracer.Except(e);
								}
								fTracer.Log(FunctionTraceLevel.Debug, "Finished to wait for RemoteConsole session to be in locked state with {0}", bResult ? "success" : "failure (timeout)");
							}
						}
						else
						{
							fTracer.Log(FunctionTraceLevel.Error, "Failed to find RemoteConsoleFsm (unexpected) => nothing to do");
						}
					}
					else
					{
						fTracer.Log(FunctionTraceLevel.Debug, "PrepareForConnection for RemoteConsole or RemoteSession with RemoteConsole not already connected => possible RemoteSession takeover by RemoteConsole or RemoteSession");
						if (SessionKey != ZeroGuid)
						{
							WinBaseFsm remoteSessionFsm = Singleton<SessionManager>.Instance.RetrieveRemoteSessionWinFsm(SessionKey);
							if (null != remoteSessionFsm)
							{
								string currentStateName = remoteSessionFsm.CurrentStateName;
								fTracer.Log(FunctionTraceLevel.Debug, "Found RemoteSession session for SessionKey: {0} with current state: {1}", SessionKey, currentStateName);
								if (!currentStateName.StartsWith("RemoteSessionDisconnected"))
								{
									fTracer.Log(FunctionTraceLevel.Debug, "Non-disconnected RemoteSession found => disconnect session");
									remoteSessionFsm.TriggerRemoteSessionDisconnect(true);
								}
								else
								{
									fTracer.Log(FunctionTraceLevel.Debug, "Disconnected RemoteSession found => do nothing");
								}
							}
							else
							{
								fTracer.Log(FunctionTraceLevel.Debug, "No RemoteSession found for SessionKey: {0} => do nothing", SessionKey);
							}
						}
						else
						{
							fTracer.Log(FunctionTraceLevel.Debug, "Specified SessionKey is Zero GUID => not RemoteSession takevover => do nothing");
						}
					}
				}

				if (ProtocolType == Obrotro.StackControlService.PROTOCOL_TYPE.PROTOCOL_TYPE_ICA)
				{
					fTracer.Log(FunctionTraceLevel.Debug, "PrepareForConnection for RemoteConsole => always start a listener");
					if (SessionKey == ZeroGuid)
					{
						fTracer.Log(FunctionTraceLevel.Debug, "SessionKey is Zero GUID => enter High Availability mode");
						_bHighAvailabilityModeEnabled = true;
					}

					if (!Singleton<StackManager>.Instance.StartListeners(Timeout, true))
					{
						throw new COMException("StartListener Failed", HResultFailed);
					}
				}
			}
			catch (Exception exception)
			{
				fTracer.Except(exception);

				if (exception is COMException)
				{
					throw;
				}
			}

			// Processing for V1.0. Processing for V1.5+ later in the function...
			if (!IsV2)
			{
				if (ProtocolType == Obrotro.StackControlService.PROTOCOL_TYPE.PROTOCOL_TYPE_ICA)
				{
					returnDetails.IcaRdpPort = Singleton<StackManager>.Instance.IcaListeningPort;
					returnDetails.SslPort = Singleton<StackManager>.Instance.SslListeningPort;
					returnDetails.CgpPort = Singleton<StackManager>.Instance.CgpListeningPort;
					returnDetails.Html5Port = Singleton<StackManager>.Instance.WebSocketsListeningPort;
					// The interface we're implementing only provides a single IP address, so we just
					// return the first IP address of the host.  If the app is restarted, the first may change...
					string strIpAddress = "127.0.0.1";  // Return this if we have a glitch in fetching the list.
					AddressFamily ipAddressFamily = AddressFamily.InterNetwork;
					try
					{
						IPAddress[] hostAddrList = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
						if (hostAddrList.Length > 0)
						{
							strIpAddress = hostAddrList[0].ToString();
							ipAddressFamily = hostAddrList[0].AddressFamily;
						}
					}
					catch (Exception exception)
					{
						fTracer.Except(exception);
						// Ignore this one - go with "127.0.0.1".
					}
					returnDetails.IpAddress = strIpAddress;
					if (ipAddressFamily == AddressFamily.InterNetwork)
					{
						returnDetails.IpAddressType = Obrotro.StackControlService.IP_ADDRESS_TYPE.IP_ADDRESS_TYPE_IPV4;
					}
					else if (ipAddressFamily == AddressFamily.InterNetworkV6)
					{
						returnDetails.IpAddressType = Obrotro.StackControlService.IP_ADDRESS_TYPE.IP_ADDRESS_TYPE_IPV6;
					}
					else
					{
						returnDetails.IpAddressType = Obrotro.StackControlService.IP_ADDRESS_TYPE.IP_ADDRESS_TYPE_IPV4;
					}
				}

				if (ProtocolType == Obrotro.StackControlService.PROTOCOL_TYPE.PROTOCOL_TYPE_RDP)
				{
					uint uPortNumber = 3389;  // Default value.
					try
					{
						using (RegistryKey rdp_tcp_key = Registry.LocalMachine.OpenSubKey("System\\CurrentControlSet\\Control\\Terminal Server\\WinStations\\RDP-Tcp"))
						{
							Object objPortNumber = rdp_tcp_key.GetValue("PortNumber");
							if (objPortNumber != null && rdp_tcp_key.GetValueKind("PortNumber") == RegistryValueKind.DWord)
							{
								uPortNumber = (uint)(int)objPortNumber;
							}
						}
					}
					catch (Exception exception)
					{
						fTracer.Except(exception);
					}
					returnDetails.IcaRdpPort = uPortNumber;
					returnDetails.IpAddress = "127.0.0.1";
					returnDetails.IpAddressType = Obrotro.StackControlService.IP_ADDRESS_TYPE.IP_ADDRESS_TYPE_IPV4;
				}

				fTracer.Log(FunctionTraceLevel.Debug, "ProtocolIPPortDetails: IcaRdpPort: {0} SslPort: {1} CgpPort: {2} Html5Port: {3} IpAddress: {4} IpAddressType: {5}", 
																					   returnDetails.IcaRdpPort, returnDetails.SslPort, returnDetails.CgpPort, returnDetails.Html5Port, returnDetails.IpAddress, returnDetails.IpAddressType);
			}
			else // V2
			{
				if (ProtocolType == Obrotro.StackControlService.PROTOCOL_TYPE.PROTOCOL_TYPE_ICA)
				{
					returnDetails.IcaRdpPort = Singleton<StackManager>.Instance.IcaListeningPort;
					returnDetails.SslPort = Singleton<StackManager>.Instance.SslListeningPort;
					returnDetails.CgpPort = Singleton<StackManager>.Instance.CgpListeningPort;
					returnDetails.Html5Port = Singleton<StackManager>.Instance.WebSocketsListeningPort;
					udpPortDetails.UdpIcaPort = Singleton<StackManager>.Instance.IcaListeningPort;
					udpPortDetails.UdpDtlsPort = 0;
					udpPortDetails.UdpCgpPort = Singleton<StackManager>.Instance.CgpListeningPort;
					udpPortDetails.UdpHtml5Port = Singleton<StackManager>.Instance.WebSocketsListeningPort;
					ICAPoliciesAccessors icaPolicies = new ICAPoliciesAccessors();
					udpPortDetails.HdxOverUdp = (Obrotro.StackControlService.HDX_OVER_UDP)icaPolicies.HDXAdaptiveTransport;
					// The interface we're implementing only provides a single IP address, so we just
					// return the first IP address of the host.  If the app is restarted, the first may change...
					string strIpAddress = "127.0.0.1";  // Return this if we have a glitch in fetching the list.
					AddressFamily ipAddressFamily = AddressFamily.InterNetwork;
					try
					{
						IPAddress[] hostAddrList = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
						if (hostAddrList.Length > 0)
						{
							strIpAddress = hostAddrList[0].ToString();
							ipAddressFamily = hostAddrList[0].AddressFamily;
						}
					}
					catch (Exception exception)
					{
						fTracer.Except(exception);
						// Ignore this one - go with "127.0.0.1".
					}
					returnDetails.IpAddress = strIpAddress;
					if (ipAddressFamily == AddressFamily.InterNetwork)
					{
						returnDetails.IpAddressType = Obrotro.StackControlService.IP_ADDRESS_TYPE.IP_ADDRESS_TYPE_IPV4;
					}
					else if (ipAddressFamily == AddressFamily.InterNetworkV6)
					{
						returnDetails.IpAddressType = Obrotro.StackControlService.IP_ADDRESS_TYPE.IP_ADDRESS_TYPE_IPV6;
					}
					else
					{
						returnDetails.IpAddressType = Obrotro.StackControlService.IP_ADDRESS_TYPE.IP_ADDRESS_TYPE_IPV4;
					}
				}

				if (ProtocolType == Obrotro.StackControlService.PROTOCOL_TYPE.PROTOCOL_TYPE_RDP)
				{
					uint uPortNumber = 3389;  // Default value.
					try
					{
						using (RegistryKey rdp_tcp_key = Registry.LocalMachine.OpenSubKey("System\\CurrentControlSet\\Control\\Terminal Server\\WinStations\\RDP-Tcp"))
						{
							Object objPortNumber = rdp_tcp_key.GetValue("PortNumber");
							if (objPortNumber != null && rdp_tcp_key.GetValueKind("PortNumber") == RegistryValueKind.DWord)
							{
								uPortNumber = (uint)(int)objPortNumber;
							}
						}
					}
					catch (Exception exception)
					{
						fTracer.Except(exception);
					}
					returnDetails.IcaRdpPort = uPortNumber;
					returnDetails.IpAddress = "127.0.0.1";
					returnDetails.IpAddressType = Obrotro.StackControlService.IP_ADDRESS_TYPE.IP_ADDRESS_TYPE_IPV4;
				}

				fTracer.Log(FunctionTraceLevel.Debug, "ProtocolIPPortDetails/ProtocolUdpPortDetails: IcaRdpPort: {0} SslPort: {1} CgpPort: {2} Html5Port: {3} UdpIcaPort: {4} UdpDtlsPort: {5} UdpCgpPort: {6} UdpHtml5Port: {7} HdxOverUdp: {8} IpAddress: {9} IpAddressType: {10}",
																					   returnDetails.IcaRdpPort, returnDetails.SslPort, returnDetails.CgpPort, returnDetails.Html5Port,
																					   udpPortDetails.UdpIcaPort, udpPortDetails.UdpDtlsPort, udpPortDetails.UdpCgpPort, udpPortDetails.UdpHtml5Port,
                                                                                       udpPortDetails.HdxOverUdp, returnDetails.IpAddress, returnDetails.IpAddressType);
			}

			fTracer.Exit();

			return returnDetails;

		}

        /// <summary>
        /// Query RDS CAL
        /// </summary>
        /// <remarks>This method is used for CAL usage tracking and it is not supported by Workstation because there 
        /// are no RDS CALs for Workstation</remarks>
        /// <param name="rdsCalId">CAL ID to find</param>
        /// <returns>Always null</returns>
        public byte[] QueryRdsCal(Int32 rdsCalId)
        {
            FunctionTrace fTracer = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            fTracer.Log(FunctionTraceLevel.Debug, "rdsCalId: {0}", rdsCalId);
            fTracer.Log(FunctionTraceLevel.Warning, "IStackControl QueryRdsCal is not supported by Workstation");
            fTracer.Exit();
            return null;
        }

        /// <summary>
        /// QueryRdsCalIds
        /// </summary>
        /// <remarks>This method is used for CAL usage tracking and it is not supported by Workstation because there 
        /// are no RDS CALs for Workstation</remarks>
        /// <returns>Always null</returns>
        public int[] QueryRdsCalIds()
        {
            FunctionTrace fTracer = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            fTracer.Log(FunctionTraceLevel.Warning, "IStackControl QueryRdsCalIds is not supported by Workstation");
            fTracer.Exit();
            return null;
        }

        /// <summary>
        /// Mark RDS CALs replicated
        /// </summary>
        /// <remarks>This method is used for CAL usage tracking and it is not supported by Workstation because there 
        /// are no RDS CALs for Workstation</remarks>
        /// <param name="rdsCalIds">CAL IDs to mark</param>
        public void MarkRdsCalsReplicated(Int32[] rdsCalIds)
        {
            FunctionTrace fTracer = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            fTracer.Log(FunctionTraceLevel.Warning, "IStackControl MarkRdsCalsReplicated is not supported by Workstation");
            fTracer.Exit();
        }

        /// <summary>
        /// Query Stack Capabiltites
        /// </summary>
        /// <remarks>This is the implementation of the IStacControl.QueryStackCapabilities method by the stack layer
        /// (pica or terminalserviceclient)</remarks> 
        /// <param name="SupportedProtocols">Session types supported by the stack layer</param>
        /// <param name="StackVersion">Version of the stack layer</param>
        /// <param name="StackCapabilities">Features implmented by the stack. See STACK_CAPABILITIES</param>
        public void QueryStackCapabilities(out UInt32 SupportedProtocols, out string StackVersion, out UInt32 StackCapabilities, out UInt32 StackMaxCredSecAlg)
        {
            FunctionTrace fTracer = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            SupportedProtocols = (uint)Obrotro.StackControlService.SUPPORTED_PROTOCOLS.SUPPORTED_PROTOCOLS_ICA + 
                                 (uint)Obrotro.StackControlService.SUPPORTED_PROTOCOLS.SUPPORTED_PROTOCOLS_RDP;
            StackVersion = "1.0";
            StackCapabilities = 0;
            StackMaxCredSecAlg = (uint)CredentialSecurity.CredSec_QueryMaxVersion();
            fTracer.Log(FunctionTraceLevel.Debug, "SupportedProtocols: {0} StackVersion: {1} StackCapabilities: {2} StackMaxCredSecAlg: {3}", 
                                                                            SupportedProtocols,    StackVersion,    StackCapabilities,    StackMaxCredSecAlg);
            fTracer.Exit();
        }

        /// <summary>Send a message to the user to indicate progress or failure</summary>
        /// <param name="SessionKey">Session key for the session.</param>
        /// <param name="MessageTitle">Title of the message box to send.</param>
        /// <param name="MessageText">Text contents of the message.</param>
        /// <param name="Style">Defines the contents and behavior of the dialog box</param>
        /// <param name="Timeout">Time in seconds with each a message box should remain displayed.
        /// 0 => Requires response by user, no expiration</param>
        /// <returns>
        /// The user's response, or 0 if sending failed.
        /// </returns>
        public UInt32 SendMessageToSession(Guid SessionKey, string MessageTitle, string MessageText, UInt32 Style, UInt32 Timeout)
        {
            //BEGIN CODE BLOCK [DO NOT MODIFY OR REMOVE#14]
            FunctionTrace fTracer = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            fTracer.Log(FunctionTraceLevel.Debug, "SessionKey: {0} MessageTitle: {1} MessageText: {2} Style: {3} Timeout: {4}", SessionKey,  MessageTitle, MessageText, Style, Timeout);

            //END CODE BLOCK [DO NOT MODIFY OR REMOVE#14]

            UInt32 dwResponse = 0;
            try
            {
                // Special case if title or text is null or empty can't marshall those
                // to unmanaged code well so replace it by a space
                if (string.IsNullOrEmpty(MessageTitle))
                {
                    fTracer.Log(FunctionTraceLevel.Warning, "Detected null or empty string MessageTitle => replace by ' '");
                    MessageTitle = " ";
                }
                if (string.IsNullOrEmpty(MessageText))
                {
                    fTracer.Log(FunctionTraceLevel.Warning, "Detected null or empty string MessageText => replace by ' '");
                    MessageText = " ";
                }

                // Call SendMessage unmanaged function
                WinBaseFsm winFsm = Singleton<SessionManager>.Instance.RetrieveWinFsm(SessionKey);
                if (null == winFsm)
                {
                    //Session key is not valid.
                    throw new COMException("Invalid SessionKey", HResultInvalidSessionKey);
                }

                int sessionId = winFsm.SessionId;
                UInt32 pResponse = 0;
                bool bResult = Wtsapi32.WTSSendMessage(Wtsapi32.WTS_CURRENT_SERVER_HANDLE, (UInt32)sessionId, MessageTitle, (UInt32)(MessageTitle.Length * 2), MessageText, (UInt32)(MessageText.Length * 2), Style, Timeout, out pResponse, false);
                if (false == bResult)
                {
                    int lastError = Marshal.GetLastWin32Error();
                    fTracer.Log(FunctionTraceLevel.Warning, "Wtsapi32.WTSSendMessage: failed with last error: {0}", lastError);
                }
                else
                {
                    dwResponse = pResponse;
                }
            }
			catch (COMException)
			{
				throw;
			}
			catch (Exception exception)
			{
				fTracer.Except(exception);
			}
			finally
			{
				fTracer.Exit();
			}

            return dwResponse;
        }

        /// <summary>
        /// SetStackFeatures 
        /// </summary>
        /// <remarks>
        /// This method is used to notify the vda on available features in the stack. This call
        /// will be made after the broker client gets an ack from PICA. So only features in PICA
        /// will be known at this time. This call could be made anytime the stack status changes
        /// </remarks>
        /// <param name="StackFeatures">OR of STACK_FEATURE</param>
        /// <param name="HashCrypMethod">
        /// 0 SHA0 Broker major versions 4.x
        /// 1 SHA256 Broker major versions 5.x
        /// </param>
        public void SetStackFeatures(UInt32 StackFeatures, UInt32 HashCrypMethod)
        {
            FunctionTrace fTracer = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            fTracer.Log(FunctionTraceLevel.Debug, "StackFeatures {0} HashCrypMethod {1}", StackFeatures, HashCrypMethod);
            Singleton<BrokerAgentFacade>.Instance.StackCredSecAlg = HashCrypMethod;
            fTracer.Exit();
        }

        /// <summary>
        /// Start the logoff sequence for the Console session and immediate system shutdown.
        /// </summary>
        /// <remarks>For internal use only by BrokerAgent. External use 
        /// will break the system</remarks>
        public void RestartVda()
        {
            FunctionTrace fTracer = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            try
            {
                WinBaseFsm winFsm = Singleton<SessionManager>.Instance.RetrieveConsoleWinFsm();
                if (null != winFsm)
                {
                    int SessionId = winFsm.SessionId;
                    if (Singleton<CommunicationChannelsFacade>.Instance.SessionAgentIsRegistered(SessionId))
                    {
                        MsgInitiateSystemShutdownReq msg = new MsgInitiateSystemShutdownReq("", 0, true, true, ShutdownReasonFlags.Planned);
                        int isoId = 0;
                        try
                        {
                            // Enter send/receive context
                            SendReceiveContext ctx = Singleton<SendReceiveManager>.Instance.EnterSendReceiveContext(msg);
                            isoId = ctx.LinkedId;
                            fTracer.Log(FunctionTraceLevel.Debug, "Sending MsgInitiateSystemShutdownReq with linkedId: {0}", isoId);
                            Singleton<CommunicationChannelsFacade>.Instance.SessionAgentSendMessage(SessionId, msg);
                            fTracer.Log(FunctionTraceLevel.Debug, "Before waiting to receive MsgInitiateSystemShutdownReq with linkedId: {0}", isoId);
                            Singleton<SendReceiveManager>.Instance.WaitForSendReceiveContext(ctx, System.Threading.Timeout.Infinite);
                            fTracer.Log(FunctionTraceLevel.Debug, "After waiting to receive MsgInitiateSystemShutdownReq with linkedId: {0}", isoId);
                            Singleton<SendReceiveManager>.Instance.LeaveSendReceiveContext(ctx);

                            Message responseMessage = ctx.MessageToReceive;
                            if (responseMessage.MessageType == MsgTypeInitiateSystemShutdownRsp)
                            {
                                MsgInitiateSystemShutdownRsp rsp = responseMessage as MsgInitiateSystemShutdownRsp;
                                if (rsp != null)
                                {
                                    fTracer.Log(FunctionTraceLevel.Debug, "Succeeded to receive MsgInitiateSystemShutdownRsp with linkedId: {0} Result: {1}", isoId, rsp.Result);
                                }
                                else
                                {
                                    fTracer.Log(FunctionTraceLevel.Error, "Received message of message type: {0} within invalid runtime object of type: {1}", responseMessage.MessageType, responseMessage.GetType());
                                }
                            }
                            else
                            {
                                fTracer.Log(FunctionTraceLevel.Error, "Received unexpected message of message type: {0}", responseMessage.MessageType);
                            }
                        }
                        catch (Exception exception)
                        {
                            fTracer.Except(exception);
                        }
                    }
                    else
                    {
                        fTracer.Log(FunctionTraceLevel.Error, "SessionAgent for Console session not registered => failed to initiate shutdown");
                        throw new COMException("Failed to initiate shutdown", HResultShutdownFailed);
                    }
                }
                else
                {
                    fTracer.Log(FunctionTraceLevel.Error, "Unable to find Console session => failed to initiate shutdown");
                    throw new COMException("Failed to initiate shutdown", HResultShutdownFailed);
                }
            }
			catch (COMException)
			{
				throw;
			}
			catch (Exception exception)
			{
				fTracer.Except(exception);
			}
			finally
			{
				fTracer.Exit();
			}
        }
        #endregion

        #region IStackControlCallback2 impl
        /// <summary>
        /// NotifyConnected (V2.0)
        /// </summary>
        /// <remarks>V2.0: Please use NotifyConnected (sessionEventReason).</remarks>
        /// <param name="sessionKey">Session key.</param>
        /// <param name="sessionId">Session ID.</param>
        public void NotifyConnected(Guid sessionKey, Int32 sessionId)
        {
            BrokerAgentNotifySessionEvent(sessionKey, Obrotro.StackControlCallback.SESSION_EVENT.SESSION_EVENT_CONNECT, Obrotro.StackControlCallback.SESSION_EVENT_REASON.SESSION_EVENT_REASON_NONE);
        }

        /// <summary>
        /// NotifyConnected (V2.0)
        /// </summary>
        /// <remarks>V2.0: Added to replace NotifyConnected (sessionKey, sessionId).</remarks>
        /// <param name="sessionKey">Session key.</param>
        /// <param name="sessionId">Session ID.</param>
        /// <param name="sessionEventReason">Session event reason.</param>
        public void NotifyConnected(Guid sessionKey, Int32 sessionId, Obrotro.StackControlCallback.SESSION_EVENT_REASON sessionEventReason)
        {
            BrokerAgentNotifySessionEvent(sessionKey, Obrotro.StackControlCallback.SESSION_EVENT.SESSION_EVENT_CONNECT, sessionEventReason);
        }

        /// <summary>
        /// NotifyLogon (V2.0)
        /// </summary>
        /// <remarks>V2.0: Please use NotifyLogon (sessionEventReason).</remarks>
        /// <param name="sessionKey">Session key.</param>
        /// <param name="sessionId">Session ID.</param>
        public void NotifyLogon(Guid sessionKey, Int32 sessionId)
        {
            BrokerAgentNotifySessionEvent(sessionKey, Obrotro.StackControlCallback.SESSION_EVENT.SESSION_EVENT_LOGON, Obrotro.StackControlCallback.SESSION_EVENT_REASON.SESSION_EVENT_REASON_NONE);
        }

        /// <summary>
        /// NotifyLogon (V2.0)
        /// </summary>
        /// <remarks>V2.0: Added to replace NotifyLogon (sessionKey, sessionId).</remarks>
        /// <param name="sessionKey">Session key.</param>
        /// <param name="sessionId">Session ID.</param>
        /// <param name="sessionEventReason">Session event reason.</param>
        public void NotifyLogon(Guid sessionKey, Int32 sessionId, Obrotro.StackControlCallback.SESSION_EVENT_REASON sessionEventReason)
        {
            BrokerAgentNotifySessionEvent(sessionKey, Obrotro.StackControlCallback.SESSION_EVENT.SESSION_EVENT_LOGON, sessionEventReason);
        }

        /// <summary>
        /// NotifyLogonComplete (V2.0)
        /// </summary>
        /// <remarks>V2.0: Please use NotifyLogonComplete (sessionEventReason).</remarks>
        /// <param name="sessionKey">Session handle.</param>
        /// <param name="sessionId">Session ID.</param>
        public void NotifyLogonComplete(Guid sessionKey, Int32 sessionId)
        {
            BrokerAgentNotifySessionEvent(sessionKey, Obrotro.StackControlCallback.SESSION_EVENT.SESSION_EVENT_LOGONCOMPLETE, Obrotro.StackControlCallback.SESSION_EVENT_REASON.SESSION_EVENT_REASON_NONE);
        }

        /// <summary>
        /// NotifyLogonComplete (V2.0)
        /// </summary>
        /// <remarks>V2.0: Added to replace NotifyLogonComplete (sessionKey, sessionId).</remarks>
        /// <param name="sessionKey">Session handle.</param>
        /// <param name="sessionId">Session ID.</param>
        /// <param name="sessionEventReason">Session event reason.</param>
        public void NotifyLogonComplete(Guid sessionKey, Int32 sessionId, Obrotro.StackControlCallback.SESSION_EVENT_REASON sessionEventReason)
        {
            BrokerAgentNotifySessionEvent(sessionKey, Obrotro.StackControlCallback.SESSION_EVENT.SESSION_EVENT_LOGONCOMPLETE, sessionEventReason);
        }

        /// <summary>
        /// NotifyDisconnect (V2.0)
        /// </summary>
        /// <remarks>V2.0: Please use NotifyDisconnect (sessionEventReason).</remarks>
        /// <param name="sessionKey">Session key.</param>
        /// <param name="sessionId">Session ID.</param>
        public void NotifyDisconnect(Guid sessionKey, Int32 sessionId)
        {
            BrokerAgentNotifySessionEvent(sessionKey, Obrotro.StackControlCallback.SESSION_EVENT.SESSION_EVENT_DISCONNECT, Obrotro.StackControlCallback.SESSION_EVENT_REASON.SESSION_EVENT_REASON_NONE);
        }

        /// <summary>NotifyDisconnect (V2.0)</summary>
        /// <remarks>V2.0: Added to replace NotifyDisconnect (sessionKey, sessionId).</remarks>
        /// <param name="sessionKey">Session key.</param>
        /// <param name="sessionId">Session ID.</param> 
        /// <param name="sessionEventReason">Session event reason.</param>
        public void NotifyDisconnect(Guid sessionKey, Int32 sessionId, Obrotro.StackControlCallback.SESSION_EVENT_REASON sessionEventReason)
        {
            BrokerAgentNotifySessionEvent(sessionKey, Obrotro.StackControlCallback.SESSION_EVENT.SESSION_EVENT_DISCONNECT, sessionEventReason);
        }

        /// <summary>NotifyReconnect (V2.0)</summary>
        /// <remarks>V2.0: Please use NotifyReconnect (sessionEventReason).</remarks>
        /// <param name="sessionKey">Session key.</param>
        /// <param name="sessionId">Session ID.</param>
        public void NotifyReconnect(Guid sessionKey, Int32 sessionId)
        {
            BrokerAgentNotifySessionEvent(sessionKey, Obrotro.StackControlCallback.SESSION_EVENT.SESSION_EVENT_RECONNECT, Obrotro.StackControlCallback.SESSION_EVENT_REASON.SESSION_EVENT_REASON_NONE);
        }

        /// <summary>NotifyReconnect (V2.0)</summary>
        /// <remarks>V2.0: Added to replace NotifyReconnect (sessionKey, sessionId).</remarks>
        /// <param name="sessionKey">Session key.</param>
        /// <param name="sessionId">Session ID.</param>
        /// <param name="sessionEventReason">Session event reason.</param>
        public void NotifyReconnect(Guid sessionKey, Int32 sessionId, Obrotro.StackControlCallback.SESSION_EVENT_REASON sessionEventReason)
        {
            BrokerAgentNotifySessionEvent(sessionKey, Obrotro.StackControlCallback.SESSION_EVENT.SESSION_EVENT_RECONNECT, sessionEventReason);
        }

        /// <summary>NotifyPreLogoff (V2.0)</summary>
        /// <remarks>V2.0: Please use NotifyPreLogoff (sessionEventReason).</remarks>
        /// <param name="sessionKey">Session key.</param>
        /// <param name="sessionId">Session ID.</param>
        public void NotifyPreLogoff(Guid sessionKey, Int32 sessionId)
        {
            BrokerAgentNotifySessionEvent(sessionKey, Obrotro.StackControlCallback.SESSION_EVENT.SESSION_EVENT_PRELOGOFF, Obrotro.StackControlCallback.SESSION_EVENT_REASON.SESSION_EVENT_REASON_NONE);
        }

        /// <summary>NotifyPreLogoff (V2.0)</summary>
        /// <remarks>V2.0: Added to replace NotifyPreLogoff (sessionKey, sessionId).</remarks>
        /// <param name="sessionKey">Session key.</param>
        /// <param name="sessionId">Session ID.</param>
        /// <param name="sessionEventReason">Session event reason.</param>
        public void NotifyPreLogoff(Guid sessionKey, Int32 sessionId, Obrotro.StackControlCallback.SESSION_EVENT_REASON sessionEventReason)
        {
            BrokerAgentNotifySessionEvent(sessionKey, Obrotro.StackControlCallback.SESSION_EVENT.SESSION_EVENT_PRELOGOFF, sessionEventReason);
        }

        /// <summary>NotifyLogoff (V2.0)</summary>
        /// <remarks>V2.0: Please use NotifyTerminate with sessionEventReason set to SESSION_EVENT_REASON_LOGOFF.
        /// Equivalent to NotifyTerminate (sessionEventReason = SESSION_EVENT_REASON_LOGOFF).</remarks>
        /// <param name="sessionKey">Session key.</param>
        /// <param name="sessionId">Session ID.</param>
        public void NotifyLogoff(Guid sessionKey, Int32 sessionId)
        {
            BrokerAgentNotifySessionEvent(sessionKey, Obrotro.StackControlCallback.SESSION_EVENT.SESSION_EVENT_TERMINATE, Obrotro.StackControlCallback.SESSION_EVENT_REASON.SESSION_EVENT_REASON_LOGOFF);
        }

        /// <summary>NotifyTerminate (V2.0)</summary>
        /// <param name="sessionKey">Session key.</param>
        /// <param name="sessionId">Session ID.</param>
        /// <param name="sessionEventReason">Session event reason.</param>
        public void NotifyTerminate(Guid sessionKey, Int32 sessionId, Obrotro.StackControlCallback.SESSION_EVENT_REASON sessionEventReason)
        {
            BrokerAgentNotifySessionEvent(sessionKey, Obrotro.StackControlCallback.SESSION_EVENT.SESSION_EVENT_TERMINATE, sessionEventReason);
        }
        #endregion

        #region IStackControlCallback impl
        //For BA 3.0.  At start of first session, BA calls to get reverse seamless apps--the list of currently running
        //window based applications that have been allowed to be pushed down reverse seamless.
        public Obrotro.StackControlCallback.RSApp[] BrokerAgentEnumerateReverseSeamlessApps(Guid SessionKey)
        {
            //BEGIN CODE BLOCK [DO NOT MODIFY OR REMOVE#14]
            FunctionTrace fTracer = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            fTracer.Log(FunctionTraceLevel.Debug, "SessionKey: {0}", SessionKey);

            //END CODE BLOCK [DO NOT MODIFY OR REMOVE#14]
            
            if (PorticaService.IsAutoListenDebugModeSelected)
            {
                fTracer.Log("PicaSvc running in AutoListen debug mode => return empty RSApp array");
                fTracer.Exit();
                return new Obrotro.StackControlCallback.RSApp[0];
            }
            
            Obrotro.StackControlCallback.RSApp[] rsAppArray = null;
            //The call to broker requesting apps can fail by exception (COMException). In that case
            //just log the failure, return null and we'll presumably
            //try again later when broker is running.
            try
            {
                Obrotro.StackControlCallback.IStackControlCallback stackcontrolCallbackClientItf = (Obrotro.StackControlCallback.StackControlCallback)System.Activator.CreateInstance(System.Runtime.InteropServices.Marshal.GetTypeFromCLSID(StackControlCallbackClsid));
                rsAppArray = stackcontrolCallbackClientItf.EnumerateReverseSeamlessApps(SessionKey);
            }
            catch (Exception exception)
            {
                fTracer.Except(exception);
            }

            fTracer.Exit();
            return rsAppArray;
        }

        public Obrotro.StackControlCallback.AppLaunchInfo BrokerAgentGetAppLaunchInfo(string BrowserName)
        {
            //BEGIN CODE BLOCK [DO NOT MODIFY OR REMOVE#14]
            FunctionTrace fTracer = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            fTracer.Log(FunctionTraceLevel.Debug, "BrowserName: {0}", BrowserName);

            //END CODE BLOCK [DO NOT MODIFY OR REMOVE#14]

            if (PorticaService.IsAutoListenDebugModeSelected)
            {
                fTracer.Log("PicaSvc running in AutoListen debug mode => return default AppLaunchInfo");
                fTracer.Exit();
                return new Obrotro.StackControlCallback.AppLaunchInfo();
            }
            
            Obrotro.StackControlCallback.AppLaunchInfo helloResult = new Obrotro.StackControlCallback.AppLaunchInfo();
            try
            {
                Obrotro.StackControlCallback.IStackControlCallback stackcontrolCallbackClientItf = (Obrotro.StackControlCallback.StackControlCallback)System.Activator.CreateInstance(System.Runtime.InteropServices.Marshal.GetTypeFromCLSID(StackControlCallbackClsid));
                helloResult = stackcontrolCallbackClientItf.GetAppLaunchInfo(BrowserName);
            }
            catch (Exception exception)
            {
                //BrokerAgent SHOULD do this in RPC server
                fTracer.Except(exception);
                helloResult.ConfiguredFTAs = null;
                helloResult.DisplayName = "Calc";
                helloResult.CommandLineExecutable = "c:\\windows\\system32\\calc.exe";
                helloResult.CommandLineArguments = "";
                helloResult.WorkingDirectory = "c:\\windows\\system32";
                helloResult.CpuPriorityLevel = "Normal";
                helloResult.AudioRequired = 0;
                helloResult.WaitForPrinterCreation = 0;
                helloResult.Encryption = 0;
            }

            fTracer.Exit();
            return helloResult;
        }

        public Obrotro.StackControlCallback.INITIAL_PROGRAM_TYPE BrokerAgentIsPublishedApp(string BrowserName)
        {
            //BEGIN CODE BLOCK [DO NOT MODIFY OR REMOVE#14]
            FunctionTrace fTracer = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            fTracer.Log(FunctionTraceLevel.Debug, "BrowserName: {0}", BrowserName);

            //END CODE BLOCK [DO NOT MODIFY OR REMOVE#14]

            if (PorticaService.IsAutoListenDebugModeSelected)
            {
                fTracer.Log("PicaSvc running in AutoListen debug mode => return INITIAL_PROGRAM_TYPE.INITIAL_PROGRAM_TYPE_DESKTOP");
                fTracer.Exit();
                return Obrotro.StackControlCallback.INITIAL_PROGRAM_TYPE.INITIAL_PROGRAM_TYPE_DESKTOP;
            }
            
            Obrotro.StackControlCallback.INITIAL_PROGRAM_TYPE helloResult = Obrotro.StackControlCallback.INITIAL_PROGRAM_TYPE.INITIAL_PROGRAM_TYPE_DESKTOP;
            try
            {
                Obrotro.StackControlCallback.IStackControlCallback stackcontrolCallbackClientItf = (Obrotro.StackControlCallback.StackControlCallback)System.Activator.CreateInstance(System.Runtime.InteropServices.Marshal.GetTypeFromCLSID(StackControlCallbackClsid));
                helloResult = stackcontrolCallbackClientItf.IsPublishedApp(BrowserName);
            }
            catch (Exception exception)
            {
                //BrokerAgent SHOULD do this in RPC server
                fTracer.Except(exception);
            }

            fTracer.Exit();
            return helloResult;
        }

        public void BrokerAgentNotifyAppEvent(Guid SessionKey, Obrotro.StackControlCallback.AppEvent Event, string BrowserName)
        {
            //BEGIN CODE BLOCK [DO NOT MODIFY OR REMOVE#14]
            FunctionTrace fTracer = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            fTracer.Log(FunctionTraceLevel.Debug, "SessionKey: {0} Event: {1} BrowserName: {2}", SessionKey, Event, BrowserName);

            //END CODE BLOCK [DO NOT MODIFY OR REMOVE#14]

            if (PorticaService.IsAutoListenDebugModeSelected)
            {
                fTracer.Log("PicaSvc running in AutoListen debug mode => do nothing");
                fTracer.Exit();
                return;
            }
            
            try
            {
                if (Obrotro.StackControlCallback.AppEvent.AppEvent_RSAppReady != Event &&
                     Obrotro.StackControlCallback.AppEvent.AppEvent_AppKilled != Event)
                {
                    fTracer.Log(FunctionTraceLevel.Error, "Invalid AppEvent passed: {0}", Event);
                }
                else if (String.IsNullOrEmpty(BrowserName))
                {
                    fTracer.Log(FunctionTraceLevel.Error, "BrowserName cannot be null or empty");
                }
                else if (ZeroGuid == SessionKey)
                {
                    fTracer.Log(FunctionTraceLevel.Error, "Invalid session key passed: {0}", SessionKey);
                }
                else
                {
                    Obrotro.StackControlCallback.IStackControlCallback stackcontrolCallbackClientItf = (Obrotro.StackControlCallback.StackControlCallback)System.Activator.CreateInstance(System.Runtime.InteropServices.Marshal.GetTypeFromCLSID(StackControlCallbackClsid));
                    stackcontrolCallbackClientItf.NotifyAppEvent(SessionKey, Event, BrowserName);
                }
            }
            catch (Exception exception)
            {
                //BrokerAgent SHOULD do this in RPC server
                fTracer.Except(exception);
            }

            fTracer.Exit();
        }

        public void BrokerAgentNotifyConnectEvent(Obrotro.StackControlCallback.PROTOCOL_TYPE protocolType)
        {
            //BEGIN CODE BLOCK [DO NOT MODIFY OR REMOVE#14]
            FunctionTrace fTracer = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            fTracer.Log(FunctionTraceLevel.Debug, "ProtocolType: {0}", protocolType);

            //END CODE BLOCK [DO NOT MODIFY OR REMOVE#14]

            if (PorticaService.IsAutoListenDebugModeSelected)
            {
                fTracer.Log("PicaSvc running in AutoListen debug mode => do nothing");
                fTracer.Exit();
                return;
            }
            
            try
            {
                Obrotro.StackControlCallback.IStackControlCallback stackcontrolCallbackClientItf = (Obrotro.StackControlCallback.StackControlCallback)System.Activator.CreateInstance(System.Runtime.InteropServices.Marshal.GetTypeFromCLSID(StackControlCallbackClsid));
                stackcontrolCallbackClientItf.NotifyConnectEvent(protocolType);
            }
            catch (Exception exception)
            {
                //BrokerAgent SHOULD do this in RPC server
                fTracer.Except(exception);
            }

            fTracer.Exit();
        }

        public void BrokerAgentNotifyListenerStateChange(Obrotro.StackControlCallback.ListenerState ListenerState, Obrotro.StackControlCallback.PROTOCOL_TYPE protocolType)
        {
            //BEGIN CODE BLOCK [DO NOT MODIFY OR REMOVE#14]
            FunctionTrace fTracer = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            fTracer.Log(FunctionTraceLevel.Debug, "ListenerState: {0} ProtocolType: {1}", ListenerState, protocolType);

            //END CODE BLOCK [DO NOT MODIFY OR REMOVE#14]

            if (PorticaService.IsAutoListenDebugModeSelected)
            {
                fTracer.Log("PicaSvc running in AutoListen debug mode => do nothing");
                fTracer.Exit();
                return;
            }
            
            try
            {
                Obrotro.StackControlCallback.IStackControlCallback stackcontrolCallbackClientItf = (Obrotro.StackControlCallback.StackControlCallback)System.Activator.CreateInstance(System.Runtime.InteropServices.Marshal.GetTypeFromCLSID(StackControlCallbackClsid));
                stackcontrolCallbackClientItf.NotifyListenerStateChange(ListenerState, protocolType);
            }
            catch (Exception exception)
            {
                //BrokerAgent SHOULD do this in RPC server
                fTracer.Except(exception);
            }

            fTracer.Exit();
        }

        public void BrokerAgentNotifySessionEvent(Guid SessionKey, Obrotro.StackControlCallback.SESSION_EVENT Event, Obrotro.StackControlCallback.SESSION_EVENT_REASON ReasonCode)
        {
            //BEGIN CODE BLOCK [DO NOT MODIFY OR REMOVE#14]
            FunctionTrace fTracer = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            fTracer.Log(FunctionTraceLevel.Debug, "SessionKey: {0} Event: {1} ReasonCode: {2}", SessionKey, Event, ReasonCode);

            //END CODE BLOCK [DO NOT MODIFY OR REMOVE#14]

            if (PorticaService.IsAutoListenDebugModeSelected)
            {
                fTracer.Log("PicaSvc running in AutoListen debug mode => do nothing");
                fTracer.Exit();
                return;
            }
            
            try
            {
                Obrotro.StackControlCallback.IStackControlCallback stackcontrolCallbackClientItf = (Obrotro.StackControlCallback.StackControlCallback)System.Activator.CreateInstance(System.Runtime.InteropServices.Marshal.GetTypeFromCLSID(StackControlCallbackClsid));
                stackcontrolCallbackClientItf.NotifySessionEvent(SessionKey, Event, ReasonCode, 0);
            }
            catch (Exception exception)
            {
                //BrokerAgent SHOULD do this in RPC server
                fTracer.Except(exception);
            }

            fTracer.Exit();
        }

        public Obrotro.StackControlCallback.ValidationResult3 BrokerAgentValidateConnection(Obrotro.StackControlCallback.ConnectionDetails details)
        {
            //BEGIN CODE BLOCK [DO NOT MODIFY OR REMOVE#14]
            FunctionTrace fTracer = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            //END CODE BLOCK [DO NOT MODIFY OR REMOVE#14]

            if (PorticaService.IsAutoListenDebugModeSelected)
            {
                fTracer.Log("PicaSvc running in AutoListen debug mode => return dummy ValidationResult");
                Obrotro.StackControlCallback.ValidationResult3 validationDummyResult =  new Obrotro.StackControlCallback.ValidationResult3();
                validationDummyResult.Domain = "";
                validationDummyResult.EncryptedPassword = new byte[0];
                validationDummyResult.EncryptionLevel = Obrotro.StackControlCallback.ENCRYPTION_LEVEL.ENCRYPTION_LEVEL_BASIC;
                validationDummyResult.IsReconnect = 0;
                validationDummyResult.LicenseMessage = "";
                validationDummyResult.LicenseMessageTitle = "";
                validationDummyResult.ValidateResult = Obrotro.StackControlCallback.VALIDATE_RESULT.ALLOW;
                validationDummyResult.RdsCal = new byte[0];
                validationDummyResult.SessionKey = ZeroGuid;
                validationDummyResult.UserName = "";
                validationDummyResult.CredentialsType = "Password";

                fTracer.Exit();
                return validationDummyResult;
            }
            
            Obrotro.StackControlCallback.ValidationResult3 validationResult = new Obrotro.StackControlCallback.ValidationResult3();
            validationResult.Domain = "";
            validationResult.EncryptedPassword = new byte[0];
            validationResult.IsReconnect = 0;
            validationResult.RdsCal = null;
            validationResult.SessionKey = new Guid();
            validationResult.UserName = "";

            try
            {
                Obrotro.StackControlCallback.IStackControlCallback3 stackcontrolCallbackClientItf = (Obrotro.StackControlCallback.IStackControlCallback3)(Obrotro.StackControlCallback.StackControlCallback)System.Activator.CreateInstance(System.Runtime.InteropServices.Marshal.GetTypeFromCLSID(StackControlCallbackClsid));
                validationResult = stackcontrolCallbackClientItf.ValidateConnection3(details);

                if (validationResult.ValidateResult == Obrotro.StackControlCallback.VALIDATE_RESULT.DENIED)
                {
                    throw new COMException("ValidateConnection: Hash exchange failed", HResultAccessDenied);
                }

                if (validationResult.ValidateResult == Obrotro.StackControlCallback.VALIDATE_RESULT.DENIED_UNLICENSED)
                {
                    throw new COMException("ValidateConnection: Out of licenses", HResultAccessDenied);
                }
            }
            catch (Exception exception)
            {
                fTracer.Except(exception);
                fTracer.Exit();

                //Rethrow so it will actually be used to make the connection fail
                throw;
            }

            fTracer.Exit();
            return validationResult;
        }

        public void BrokerAgentNotifyServiceShutdown()
        {
            //BEGIN CODE BLOCK [DO NOT MODIFY OR REMOVE#14]
            FunctionTrace fTracer = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            fTracer.Log("Service shutdown is a NOP for Broker Agent => do nothing");

            //END CODE BLOCK [DO NOT MODIFY OR REMOVE#14]

            fTracer.Exit();
        }

        //For ASR
        public Obrotro.StackControlCallback.AppLaunchInfo2 BrokerAgentGetAppLaunchInfo2(string BrowserName )
        {
            //BEGIN CODE BLOCK [DO NOT MODIFY OR REMOVE#14]
            FunctionTrace fTracer = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            fTracer.Log(FunctionTraceLevel.Debug, "BrowserName: {0}", BrowserName);

            //END CODE BLOCK [DO NOT MODIFY OR REMOVE#14]
            if (PorticaService.IsAutoListenDebugModeSelected)
            {
                fTracer.Log("PicaSvc running in AutoListen debug mode => return default AppLaunchInfo2");
                fTracer.Exit();
                return new Obrotro.StackControlCallback.AppLaunchInfo2();
            }
            
            Obrotro.StackControlCallback.AppLaunchInfo2 helloResult;
            try
            {
                Obrotro.StackControlCallback.IStackControlCallback2 stackcontrolCallbackClientItf = (Obrotro.StackControlCallback.IStackControlCallback2)(Obrotro.StackControlCallback.StackControlCallback)System.Activator.CreateInstance(System.Runtime.InteropServices.Marshal.GetTypeFromCLSID(StackControlCallbackClsid));
                helloResult = stackcontrolCallbackClientItf.GetAppLaunchInfo2(BrowserName);
            }
            catch (Exception exception)
            {
                fTracer.Except(exception);
                fTracer.Exit();
                throw; // rethrow
            }

            fTracer.Exit();
            return helloResult;
        }
        #endregion

        #region Properties
        public UInt32 StackCredSecAlg
        {
            get { return _stackCredSecAlg; }
            set { _stackCredSecAlg = value; }
        }
        private UInt32 _stackCredSecAlg = ((uint)(CredentialSecurity.CredSec_QueryMaxVersion()));

        public bool IsHighAvailabilityModeEnabled
        {
            get { return _bHighAvailabilityModeEnabled; }
        }

        public bool IsHighAvailabilityModeDisabled
        {
            get { return _bHighAvailabilityModeEnabled ? false : true; }
        }

        private bool _bHighAvailabilityModeEnabled = false;
        #endregion
        private readonly Guid ZeroGuid = new Guid();

	}
}
