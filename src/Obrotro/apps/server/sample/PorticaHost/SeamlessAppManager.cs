/*
 * Handles three messages arriving on a server communication channel, using the BrokerAgentFacade
 * singleton to query or notify the broker agent, and writes a response for the two request types.
 * App launch details are returned only when the console session's user, or one of that user's
 * token groups, matches the app's allowed SID list; otherwise empty defaults are sent. Broker
 * failures are logged and swallowed in every handler, and null strings become empty before they go
 * into a response. IsUserInAllowedSidList and GetGroupSidsForUser are public; the rest of the SID
 * check is private.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Security.Principal;
using Obrotro.Utils.Diagnostics;
using Obrotro.Portica.Base;
using Obrotro.Portica.Interop;
using Obrotro.StackControlCallback;
using Obrotro.Utils.Advapi32;
using System.Reflection;
using System.Runtime.InteropServices;

#endregion

namespace Obrotro.Portica
{
    static class SeamlessAppManager
    {
        #region Public Methods
        /// <summary>
        /// Builds its response from empty defaults and replaces them only when the broker call
        /// succeeds and the user check passes. As a result, a response is written even when the
        /// lookup fails or the user is not allowed; only an exception while building or writing it
        /// stops the reply.
        /// </summary>
        public static void ProcessMessageAppLaunchInfoReq(CommunicationChannelServerConn connection, MsgAppLaunchInfoReq msgAppLaunchInfoReq)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            
            string browserName = msgAppLaunchInfoReq.BrowserName;
            int linkedId = msgAppLaunchInfoReq.LinkedId;

            trace.Log("Received MsgAppLaunchInfoReq with browserName: {0} linkedId: {1}",
                      browserName,
                      linkedId);

            // Set the response to default values as Appcenter would expect to receive a response
            // even if it fails to obtain the information from BrokerAgent.
            AppLaunchInfo2 appLaunchInfo = new AppLaunchInfo2
            {
                DisplayName = "",
                CommandLineExecutable = "",
                CommandLineArguments = "",
                WorkingDirectory = "",
                CpuPriorityLevel = "",
                AudioRequired = 0,
                WaitForPrinterCreation = 0,
                Encryption = 0,
                AllowedUsers = null
            };

            try
            {
                // Retrieve response from server's broker agent.

                AppLaunchInfo2 appLaunchInfoTemp
                    = Singleton<BrokerAgentFacade>.Instance.BrokerAgentGetAppLaunchInfo2(browserName);

                // A null or empty AllowedUsers list lets any user through. Any other list is
                // checked against the active console session's user, not against anything carried
                // in the request.
                if ( IsCurrentUserInAllowedSidList(appLaunchInfoTemp.AllowedUsers) )
                {
                    appLaunchInfo = appLaunchInfoTemp;
                }
            }
            catch (Exception ex)
            {
                trace.Except(ex);
            }


            try
            {
                // Set the response to be sent back to AppCenter.
                MsgAppLaunchInfoRsp.AppDetails appDetails;

                // appDetails is declared without new, which compiles only for a struct, so every
                // field must be assigned before it is passed to the constructor; a field added to
                // AppDetails needs an assignment here.
                appDetails.DisplayName = string.IsNullOrEmpty(appLaunchInfo.DisplayName) ? string.Empty : appLaunchInfo.DisplayName;
                // The launch info has no file type associations to pass on, so this is always sent
                // empty. AllowedUsers is not copied into the response.
                appDetails.ConfiguredFTAs = string.Empty;
                appDetails.CommandLineExecutable = string.IsNullOrEmpty(appLaunchInfo.CommandLineExecutable) ? string.Empty : appLaunchInfo.CommandLineExecutable;
                appDetails.CommandLineArguments = string.IsNullOrEmpty(appLaunchInfo.CommandLineArguments) ? string.Empty : appLaunchInfo.CommandLineArguments;
                appDetails.WorkingDirectory = string.IsNullOrEmpty(appLaunchInfo.WorkingDirectory) ? string.Empty : appLaunchInfo.WorkingDirectory;
                appDetails.CpuPriorityLevel = string.IsNullOrEmpty(appLaunchInfo.CpuPriorityLevel) ? string.Empty : appLaunchInfo.CpuPriorityLevel;
                appDetails.AudioRequired = appLaunchInfo.AudioRequired;
                appDetails.WaitForPrinterCreation = appLaunchInfo.WaitForPrinterCreation;
                appDetails.Encryption = appLaunchInfo.Encryption;

                MsgAppLaunchInfoRsp msgAppLaunchInfoRsp = new MsgAppLaunchInfoRsp(appDetails);

                // The response carries the request's LinkedId unchanged.
                msgAppLaunchInfoRsp.LinkedId = linkedId;

                trace.Log("Sending MsgAppLaunchInfoRsp with linkedId: {0}", linkedId);

                connection.WriteMessage(msgAppLaunchInfoRsp);

            }
            catch (Exception ex)
            {
                trace.Except(ex);
            }
        }

        /// <summary>
        /// Looks up the session's state machine by the message's SessionId and forwards the event
        /// to the broker under that machine's SessionKey GUID. An unknown session or an unexpected
        /// notification type is only logged, and no reply is sent in any case.
        /// </summary>
        public static void ProcessMessageNotifyAppEvent(MsgNotifyAppEvent msgNotifyAppEvent)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            WinBaseFsm winFsm = Singleton<SessionManager>.Instance.RetrieveWinFsm(msgNotifyAppEvent.SessionId);

            if(winFsm != null)
            {
                Guid sessionKey = winFsm.SessionKey;

                switch (msgNotifyAppEvent.NotificationType)
                {
                    // AppLaunchCompleted maps to AppEvent_AppLaunch and AppKilled maps to
                    // AppEvent_AppKilled. Both pass the message's BrowserName, and broker
                    // exceptions are logged without being rethrown.
                    case AppEventNotificationType.AppLaunchCompleted:
                        {
                            AppEvent appEvent = AppEvent.AppEvent_AppLaunch;

                            try
                            {
                                Singleton<BrokerAgentFacade>.Instance.BrokerAgentNotifyAppEvent(sessionKey,
                                                                                                appEvent,
                                                                                                msgNotifyAppEvent.BrowserName);
                            }
                            catch (Exception ex)
                            {
                                trace.Except(ex);
                            }
                        }
                        break;

                    case AppEventNotificationType.AppKilled:
                        {
                            AppEvent appEvent = AppEvent.AppEvent_AppKilled;

                            try
                            {
                                Singleton<BrokerAgentFacade>.Instance.BrokerAgentNotifyAppEvent(sessionKey,
                                                                                                appEvent,
                                                                                                msgNotifyAppEvent.BrowserName);
                            }
                            catch (Exception ex)
                            {
                                trace.Except(ex);
                            }
                        }
                        break;

                    default:
                        trace.Log(FunctionTraceLevel.Error, "Received unexpected AppEventNotificationType: {0}", msgNotifyAppEvent.NotificationType);
                        break;
                }
            }
            else
            {
                trace.Log(FunctionTraceLevel.Error, "Received MsgNotifyAppEvent with invalid SessionId: {0}", msgNotifyAppEvent.SessionId);
            }

            trace.Exit();
        }

        /// <summary>
        /// Asks the broker for the reverse-seamless apps of the session named by SessionKey. It
        /// then copies each app into a response entry and writes that response with the request's
        /// LinkedId.
        /// </summary>
        public static void ProcessMessageEnumRSAppsReq(CommunicationChannelServerConn connection, MsgEnumRSAppsReq msgEnumRSAppsReq)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            string sessionKey = msgEnumRSAppsReq.SessionKey;
            int linkedId = msgEnumRSAppsReq.LinkedId;

            RSApp[] rsApps = null;
            

            trace.Log("Received MsgEnumRSAppsReq with SessionKey: {0} linkedId: {1}",
                      sessionKey,
                      linkedId);



            try
            {
                // Retrieve response from server's broker agent.
                rsApps = Singleton<BrokerAgentFacade>.Instance.BrokerAgentEnumerateReverseSeamlessApps(new Guid(sessionKey));
            }
            catch ( Exception ex )
            {
                trace.Except(ex);
            }
            

            try
            {
                // With rsApps still null after a failed lookup, this read throws, and the catch at
                // the end logs it without writing a response. An empty array instead yields a
                // response with zero apps.
                int appsNumber = rsApps.Length;

                trace.Log("Received {0} rs apps from brokeragent", appsNumber);
                
                
                // Normalize the Fta fields to what AppCenter expects.
                MsgEnumRSAppsRsp.RSAppInfo[] appsInfo = new MsgEnumRSAppsRsp.RSAppInfo[appsNumber];
                for (int i = 0; i < appsNumber; i++)
                {
                    string displayName = rsApps[i].DisplayName;
                    appsInfo[i].DisplayName = string.IsNullOrEmpty(displayName) ? string.Empty : displayName;

                    trace.Log("DisplayName {0} ", displayName);

                    string browserName = rsApps[i].BrowserName;
                    appsInfo[i].BrowserName = string.IsNullOrEmpty(browserName) ? string.Empty : browserName;

                    trace.Log("BrowserName {0} ", browserName);

                    string description = rsApps[i].Description;
                    appsInfo[i].Description = string.IsNullOrEmpty(description) ? string.Empty : description;

                    trace.Log("Description {0} ", description);

                    string commandLineExecutable = rsApps[i].CommandLineExecutable;
                    appsInfo[i].CommandLineExecutable = string.IsNullOrEmpty(commandLineExecutable) ? string.Empty : commandLineExecutable;

                    trace.Log("CommandLineExecutable {0} ", commandLineExecutable);

                    string commandLineArguments = rsApps[i].CommandLineArguments;
                    appsInfo[i].CommandLineArguments = string.IsNullOrEmpty(commandLineArguments) ? string.Empty : commandLineArguments;

                    trace.Log("CommandLineArguments {0} ", commandLineArguments);

                    string workingDirectory = rsApps[i].WorkingDirectory;
                    appsInfo[i].WorkingDirectory = string.IsNullOrEmpty(workingDirectory) ? string.Empty : workingDirectory;

                    trace.Log("WorkingDirectory {0} ", workingDirectory);

                    string startMenuFolder = rsApps[i].StartMenuFolder;
                    appsInfo[i].StartMenuFolder = string.IsNullOrEmpty(startMenuFolder) ? string.Empty : startMenuFolder;

                    trace.Log("StartMenuFolder {0} ", startMenuFolder);

                    appsInfo[i].AddToStartMenu = (int)rsApps[i].AddtoStartMenu;

                    trace.Log("AddToStartMenu {0} ", appsInfo[i].AddToStartMenu);

                    appsInfo[i].AddToClientDesktop = (int)rsApps[i].AddToClientDesktop;

                    trace.Log("AddToClientDesktop {0} ", appsInfo[i].AddToClientDesktop);

                    appsInfo[i].UserArbitraryParameters = (int)rsApps[i].UseArbitraryParameters;

                    trace.Log("UserArbitraryParameters {0} ", appsInfo[i].UserArbitraryParameters);

                    // Icon is passed through as it is, even when null, with IconLength set to 0 in
                    // that case. For example, a 1,024-byte icon gives IconLength 1024.
                    if (rsApps[i].Icon != null)
                    {
                        appsInfo[i].IconLength = rsApps[i].Icon.Length;
                    }
                    else
                    {
                        appsInfo[i].IconLength = 0;
                    }

                    trace.Log("IconLength {0} ", appsInfo[i].IconLength);

                    appsInfo[i].Icon = rsApps[i].Icon;

                    // When ConfiguredFTAs is null, FTAsLength is 0 and FTAs stays null, so the
                    // inner loop does not run. Otherwise there is one Fta per configured
                    // extension.
                    if (rsApps[i].ConfiguredFTAs != null)
                    {
                        appsInfo[i].FTAsLength = rsApps[i].ConfiguredFTAs.Length;
                        appsInfo[i].FTAs = new MsgEnumRSAppsRsp.Fta[appsInfo[i].FTAsLength];
                    }
                    else
                    {
                        appsInfo[i].FTAsLength = 0;
                    }

                    trace.Log("FTAsLength {0} ", appsInfo[i].FTAsLength);

                    // Only Extension comes from the broker; the other Fta fields are sent empty.
                    for (int j = 0; j < appsInfo[i].FTAsLength; j++)
                    {
                        string extension = rsApps[i].ConfiguredFTAs[j];
                        appsInfo[i].FTAs[j].Extension = string.IsNullOrEmpty(extension) ? string.Empty : extension;

                        trace.Log("Extension[{0}]={1} ", j, extension);

                        // Hardcoded values based on specification
                        appsInfo[i].FTAs[j].Description = string.Empty;
                        appsInfo[i].FTAs[j].Handler = string.Empty;
                        appsInfo[i].FTAs[j].MimeType = string.Empty;
                        appsInfo[i].FTAs[j].OpenArguments = string.Empty;
                    }
                }

                // The app count is passed separately from the array. It equals appsInfo.Length
                // because the array was sized from it.
                MsgEnumRSAppsRsp msgEnumRSAppsRsp = new MsgEnumRSAppsRsp(appsInfo, appsNumber);

                msgEnumRSAppsRsp.LinkedId = linkedId;

                trace.Log("Sending MsgEnumRSAppsRsp with linkedId: {0}", linkedId);

                connection.WriteMessage(msgEnumRSAppsRsp);
            }
            catch (Exception ex)
            {
                trace.Except(ex);
            }

        }
        #endregion





        #region Private Methods
        /// <summary>
        /// Grants access when the list is null or empty. Otherwise it reads the user and domain
        /// names of the active console session through WTS and defers to IsUserInAllowedSidList.
        /// The WTS calls' return values are not checked, so empty names reach that method, which
        /// then returns false.
        /// </summary>
        private static bool IsCurrentUserInAllowedSidList( string[] allowedSids )
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bool isAllowed = false;
            string userName = "";
            string domainName = "";

            if(allowedSids == null || allowedSids.Length == 0)
            {
                isAllowed = true;
            }
            else
            {
                int consoleSessionID = Wtsapi32.WTSGetActiveConsoleSessionId();
                Wtsapi32.WTSQuerySessionUsername(Wtsapi32.WTS_CURRENT_SERVER_HANDLE, (uint)consoleSessionID, out userName);
                Wtsapi32.WTSQuerySessionDomain(Wtsapi32.WTS_CURRENT_SERVER_HANDLE, (uint)consoleSessionID, out domainName);

                isAllowed = IsUserInAllowedSidList(domainName, userName, allowedSids);
            }

            trace.Log(FunctionTraceLevel.Detail, "UserName={0}, DomainName={1}, isAllowed={2}", userName, domainName, isAllowed);
            trace.Exit();

            return isAllowed;
        }

        // This function is exported so other place can use it also, for example, VC
        public static bool IsUserInAllowedSidList( string domainName, string userName, string[] allowedSids )
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bool isAllowed = false;

            if (string.IsNullOrEmpty(domainName) || string.IsNullOrEmpty(userName) || allowedSids == null || allowedSids.Length == 0)
            {
                trace.Log("UserName={0}, DomainName={1}, isAllowed={2}", userName, domainName, isAllowed);
                trace.Exit();

                return isAllowed;
            }
            
            try
            {
                string userSid = string.Empty;

                NTAccount ntAccount = new NTAccount( domainName, userName );
                SecurityIdentifier securityIdentifier = (SecurityIdentifier)ntAccount.Translate(typeof(SecurityIdentifier));
                userSid = securityIdentifier.ToString();
                trace.Log("UserSid={0}", userSid);

                foreach (string ash in allowedSids)
                {
                    trace.Log("Checking AllowedSid={0}", ash);

                    // String.Equals is an ordinal, case-sensitive comparison, so allowed entries
                    // must be in the standard "S-1-..." form that ToString produces.
                    if (userSid.Equals(ash))
                    {
                        trace.Log("Found a match!");
                        isAllowed = true;
                        break;
                    }
                }

                if (!isAllowed)
                {
                    // The group check uses the console session's token rather than the account
                    // named by the parameters.
                    WinBaseFsm consolewinFsm = Singleton<SessionManager>.Instance.RetrieveConsoleWinFsm();
                    WindowsIdentity identity = new WindowsIdentity(consolewinFsm.UserTokenHandle);

                    IList<SecurityIdentifier> groupSids = GetGroupSidsForUser(identity);

                    foreach (SecurityIdentifier groupSid in groupSids)
                    {
                        trace.Log("Checking group: Sid={0}", groupSid);

                        foreach (string ash in allowedSids)
                        {
                            if( ash.Equals(groupSid.ToString()) )
                            {
                                trace.Log("Found a match!");
                                isAllowed = true;
                                break;
                            }
                        }


                        // The inner break leaves only the loop over allowed SIDs, so this break is
                        // needed to stop scanning the remaining groups.
                        if(isAllowed)
                        {
                            break;
                        }
                    }

                }
            }
            catch( Exception ex )
            {
                trace.Except(ex);
            }

            trace.Log("UserName={0}, DomainName={1}, isAllowed={2}", userName, domainName, isAllowed);
            trace.Exit();

            return isAllowed;
        }

        /// <summary>
        /// Reads the TokenGroups information of the identity's token in two calls: the first gets
        /// the required size and the second fills a buffer of that size. It then walks the native
        /// group array and returns the SIDs of every group not marked deny-only. Win32 failures are
        /// thrown as Win32Exception, and the unmanaged buffer is freed in the finally block whether
        /// or not parsing succeeds.
        /// </summary>
        public static IList<SecurityIdentifier> GetGroupSidsForUser( WindowsIdentity identity )
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            IList<SecurityIdentifier> result = new List<SecurityIdentifier>();

            // call GetTokenInformation() to just retrieve the information size;
            uint retLen;
            // With a zero-length buffer this call is expected to fail with
            // ERROR_INSUFFICIENT_BUFFER while setting retLen to the needed size. Any other error
            // is thrown.
            if ( !Advapi32.GetTokenInformation(identity.Token,
                                               Advapi32.TOKEN_INFORMATION_CLASS.TokenGroups,
                                               IntPtr.Zero,
                                               0,
                                               out retLen) )
            {
                int error = Marshal.GetLastWin32Error();
                if (error != Advapi32.ERROR_INSUFFICIENT_BUFFER)
                {
                    trace.Log(FunctionTraceLevel.Error, "Advapi32.GetTokenInformation failed with last error: {0}", error);
                    throw new System.ComponentModel.Win32Exception(error, "Failed to get user token information size");
                }
                // else will be retried again
            }

            IntPtr buffer = IntPtr.Zero;
            try
            {
                buffer = Marshal.AllocHGlobal((int)retLen);

                uint returnedLen;
                if ( !Advapi32.GetTokenInformation(identity.Token,
                                                   Advapi32.TOKEN_INFORMATION_CLASS.TokenGroups,
                                                   buffer,
                                                   retLen,
                                                   out returnedLen) )
                {
                    int error = Marshal.GetLastWin32Error();
                    trace.Log(FunctionTraceLevel.Error, "Advapi32.GetTokenInformation failed with last error: {0}", error);
                    throw new System.ComponentModel.Win32Exception(error, "Failed to get user token information");
                }
                
                // uint = 4 bytes, intptr = 4 bytes when used from native code 8 bytes in .net 4
                int ptrSize    = Marshal.SizeOf(typeof(IntPtr)); 
                // The buffer begins with a 32-bit group count, followed by an array of SID pointer
                // and attribute pairs.
                int groupCount = Marshal.ReadInt32(buffer); 
               
                // Entries start one pointer width in because the 4-byte count is padded to pointer
                // alignment. With 8-byte pointers, the first SID pointer sits at offset 8, its
                // attributes at 16, and the next entry at 24. With 4-byte pointers, these are 4, 8
                // and 12.
                int offset = ptrSize; // skip token groups, consider padding
                // The offset < retLen test also stops the walk at the end of the returned buffer,
                // even if groupCount is larger.
                for (int i = 0; i < groupCount && offset < retLen; i++)
                {
                    IntPtr pSid = Marshal.ReadIntPtr(new IntPtr(buffer.ToInt64() + offset));
                    offset += Marshal.SizeOf( typeof(IntPtr) );
                    Advapi32.SidAttributeFlags attrs = (Advapi32.SidAttributeFlags)Marshal.ReadInt32(new IntPtr(buffer.ToInt64() + offset));
                    // The 4-byte attributes field takes a full pointer width in each entry because
                    // of alignment padding.
                    offset += ptrSize; // consider padding

                    SecurityIdentifier sid = new SecurityIdentifier(pSid);
                    // Deny-only groups are left out, so they can never match an allowed SID.
                    if ( (attrs & Advapi32.SidAttributeFlags.SE_GROUP_USE_FOR_DENY_ONLY) == 0 )
                    {
                        result.Add(sid);
                    }
                }
            }
            finally
            {
                if (IntPtr.Zero != buffer)
                {
                    Marshal.FreeHGlobal(buffer);
                    buffer = IntPtr.Zero;
                }
            }

            trace.Exit();
            return result;
        }

        #endregion
    }
}
