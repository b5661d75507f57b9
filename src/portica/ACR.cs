/*
 * Manages the auto client reconnect cookie for an ICA session. When a user is set up, a fresh
 * cookie is generated and pushed into the session's client stack through device I/O controls; on a
 * later reconnect the presented cookie is compared with the stored one. Policy switches (enabled,
 * timeout, reauthentication, session reliability, event logging) are read fresh from group policy
 * on every access. One lock guards the stored cookie and a one-shot flag: CheckIfValidConnection
 * arms the flag, and the next SetupForUser writes the reconnect-succeeded event and clears it.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;
using System.Text;

using Obrotro.Utils.Kernel32;
using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;
using Obrotro.GroupPolicy.Accessors;
using Obrotro.Portica.ICA;
using Obrotro.ICA;
using Obrotro.Portica.Policy;
using Obrotro.Portica.Settings;

namespace Obrotro.Portica
{
    class Acr
    {
        public const uint DefaultTransientTimeout = 300000;  // default of 5 minutes

        /// <summary>
        /// Guards _acrCookie and _acrSuccessEventToLog; SetupForUser, ClearCookie and
        /// CheckIfValidConnection take it, and the private helpers they call run while it is held.
        /// </summary>
        object _acrLock;

        /// <summary>
        /// Cookie issued at the last setup; a default-constructed value means none is held, which
        /// ValidCookieAvailable uses to skip logging a mismatch.
        /// </summary>
        ACRCOOKIE _acrCookie = new ACRCOOKIE();
        /// <summary>
        /// One-shot flag: armed by CheckIfValidConnection from the LogEvents policy and consumed by
        /// SetupForUser, which writes a single event and clears it.
        /// </summary>
        bool _acrSuccessEventToLog;

        public Acr()
        {
            _acrLock = new object();
        }

        /// <summary>
        /// Each static policy property builds a new unlocked, uncached accessor per read, so a
        /// policy change is seen on the very next call.
        /// </summary>
        public static bool Enabled
        {
            get
            {
                // Make the copy here because this needs to be up to date!
                ICAPoliciesAccessors policies = new ICAPoliciesAccessors(LockSetting.NoLock, CacheSetting.NoCache);
                return policies.AllowAutoClientReconnect;
            }
        }

        public static uint TransientTimeout
        {
            get
            {
                // Make the copy here because this needs to be up to date!
                ICAPoliciesAccessors policies = new ICAPoliciesAccessors(LockSetting.NoLock, CacheSetting.NoCache);
                // The policy value is treated as seconds and returned as milliseconds, the same
                // unit as DefaultTransientTimeout: a policy of 180 gives 180000.
                return ((uint)policies.ACRTimeout) * 1000;
            }
        }

        public static bool RequiresReauthentication
        {
            get
            {
                // Make the copy here because this needs to be up to date!
                ICAPoliciesAccessors policies = new ICAPoliciesAccessors(LockSetting.NoLock, CacheSetting.NoCache);
                return policies.ACRRequireAuth == ACRRequireAuthEnum.On;
            }
        }

        public static bool SessionReliabilityEnabled
        {
            get
            {
                // Make the copy here because this needs to be up to date!
                ICAPoliciesAccessors policies = new ICAPoliciesAccessors(LockSetting.NoLock, CacheSetting.NoCache);
                return policies.AcceptSessionReliabilityConnections;
            }
        }

        public static bool LogEvents
        {
            get
            {
                // Make the copy here because this needs to be up to date!
                ICAPoliciesAccessors policies = new ICAPoliciesAccessors(LockSetting.NoLock, CacheSetting.NoCache);
                return policies.ACRLogEvents == ACRLogEventsEnum.On;
            }
        }

        public bool SuccessEventToLog
        {
            get
            {
                return _acrSuccessEventToLog;
            }
            set
            {
                lock (_acrLock)
                {
                    _acrSuccessEventToLog = value;
                }
            }
        }

        public bool SetupForUser(string domain, string username)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Take a lock here so that we don't accidentally overwrite the cookie with a timeout from the clean up thread
            lock (_acrLock)
            {
                // With ACR disabled no cookie is generated and any stored cookie is left as is;
                // the result of SetupNewCookie is not checked, so this method returns true whether
                // or not the cookie reached the stack.
                if (Enabled)
                {
                    // Use the most current policy here
                    SetupNewCookie();
                }

                if (_acrSuccessEventToLog)
                {
                    _acrSuccessEventToLog = false;
                    string[] args = new string[1];
                    StringBuilder sb = new StringBuilder();
                    sb.Append(domain);
                    sb.Append("\\");
                    sb.Append(username);
                    args[0] = sb.ToString();
                    EventLog.ObrotroProvider.EventWriteErrorAcrReconnectSucceeded(sb.ToString());
                }
            }

            functionTrace.Exit();

            return true;
        }

        private bool SetupNewCookie()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Stays false if generation fails, if no session item is handed out, or if its stack
            // is null; in the last two cases the new cookie is still kept in _acrCookie.
            bool success = false;

            //Get cookie in InClient module
            if (Pica.PICAGenerateCookie(ref _acrCookie) != NativeError.NOERROR)
            {
                functionTrace.Log(FunctionTraceLevel.Error, "PICAGenerateCookie failed.");
            }
            else
            {
                functionTrace.Log(FunctionTraceLevel.Info, "PICAGenerateCookie succeeded.");

                // Send cookie down to InClient kernel for ICA socket cookie
                using (var session = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                {
                    // The container hands the session out under its own lock, released when the
                    // using block disposes it, while the caller still holds _acrLock.
                    if (null != session)
                    {
                        IcaClientStack stack = session.Item.Stack;
                        if (null != stack)
                            success = SetCookie(stack, ref _acrCookie);
                    }
                }

                functionTrace.Log(FunctionTraceLevel.Info, "IcaSession.SetCookie returned.");
            }

            functionTrace.Exit();

            return success;
        }

        public void ClearCookie()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            lock (_acrLock)
            {
                // A default-constructed cookie makes the mismatch branch of ValidCookieAvailable
                // skip the bad-cookie event.
                _acrCookie = new ACRCOOKIE();
            }

            functionTrace.Exit();
        }

        public bool CheckIfValidConnection(ref ACRCOOKIE cookie)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bool validConnection = false;

            lock (_acrLock)
            {
                // Reset first so a flag left from an earlier check cannot produce a success event
                // once ACR is disabled.
                _acrSuccessEventToLog = false;

                if (Acr.Enabled)
                {
                    validConnection = ValidCookieAvailable(ref cookie);
                    // Armed from the LogEvents policy whether or not the cookies matched.
                    _acrSuccessEventToLog = Acr.LogEvents;
                }
            }

            functionTrace.Exit();

            return validConnection;
        }

        /// <summary>
        /// Runs under _acrLock. Returns true only when the stored cookie Equals the presented one;
        /// on a mismatch it writes a bad-cookie event unless the stored cookie is still the default
        /// value, meaning none was issued or it was cleared.
        /// </summary>
        private bool ValidCookieAvailable(ref ACRCOOKIE cookie)
        {
            bool result = false;
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            if (_acrCookie.Equals(cookie))
            {
                functionTrace.Log("Cookies are equal!");
                result = true;
            }
            else
            {
                functionTrace.Log("Cookies don't match.");
                if (_acrCookie.Equals(new ACRCOOKIE()))
                {
                    functionTrace.Log("Default cookies on either side - no need to log.");
                }
                else
                {
                    EventLog.ObrotroProvider.EventWriteErrorAcrReconnectFailedBadCookie("");
                }
            }

            functionTrace.Exit("Return {0}", result);
            return result;
        }

        static public bool SetCookie(IcaClientStack stack, ref ACRCOOKIE cookie)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bool fSuccess = false;
            UInt32 controlBufferSize;

            // we need to call this to get the capability cookie structure size
            fSuccess = Acr.QueryCookieCapability(stack, out controlBufferSize);

            // A failed capability query, including a stack reporting Version 0 or less, means
            // ICA_SET_COOKIE is never sent and false is returned.
            if (fSuccess)
            {
                // Allocate unmanaged memory for the control buffer, very important for 32bit/64bit consistency
                using (UnmanagedBuffer outBuffer = UnmanagedBuffer.AllocCopy(cookie, MethodBase.GetCurrentMethod()))
                {
                    // The cookie goes in the input buffer; no output buffer is given.
                    fSuccess = stack.DeviceIoControl(Ioctl.IOCTL.ICA_SET_COOKIE, outBuffer, null);
                }
            }

            functionTrace.Exit("{0}, return {1}", MethodBase.GetCurrentMethod(), fSuccess.ToString());

            return fSuccess;
        }

        /// <summary>
        /// Sends ICA_QUERY_COOKIE_CAPABILITY into a buffer sized for ICA_COOKIE_CAPABILITY and
        /// reads the structure back; cookieSize stays 0 unless the call succeeds and Version is
        /// above 0, in which case it holds MaxCookieSize and true is returned.
        /// </summary>
        static public bool QueryCookieCapability(IcaClientStack stack, out UInt32 cookieSize)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bool fSuccess;
            ICA_COOKIE_CAPABILITY cookieCapability = new ICA_COOKIE_CAPABILITY();
            cookieSize = 0;

            using (UnmanagedBuffer result = UnmanagedBuffer.AllocCopy(cookieCapability, MethodBase.GetCurrentMethod()))
            {
                fSuccess = stack.DeviceIoControl(Ioctl.IOCTL.ICA_QUERY_COOKIE_CAPABILITY, null, result);
                if (fSuccess)
                {
                    result.ToStructure(0, ref cookieCapability);
                    if (cookieCapability.Version <= 0)  // Cookies not supported
                    {
                        fSuccess = false;
                        functionTrace.Log(FunctionTraceLevel.Info, "Cookies are not supported. Version {0}, MaxCookieSize {1}", cookieCapability.Version, cookieCapability.MaxCookieSize);
                    }
                    else  // Cookies are supported
                    {
                        cookieSize = cookieCapability.MaxCookieSize;
                        functionTrace.Log(FunctionTraceLevel.Info, "Cookies are supported. Version {0}, MaxCookieSize {1}", cookieCapability.Version, cookieSize);
                    }
                }
            }

            functionTrace.Exit("{0}, return {1}", MethodBase.GetCurrentMethod(), fSuccess.ToString());

            return fSuccess;
        }

        /// <summary>
        /// Reads the stack's current cookie into a buffer of MaxCookieSize bytes; on any failure,
        /// including a buffer whose Length is 0, cookie stays default-constructed and false is
        /// returned.
        /// </summary>
        static public bool GetCookie(IcaClientStack stack, out ACRCOOKIE cookie)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bool fSuccess;
            UInt32 bufferSize;
            cookie = new ACRCOOKIE();

            fSuccess = Acr.QueryCookieCapability(stack, out bufferSize);
            if (fSuccess)
            {
                using (UnmanagedBuffer result = new UnmanagedBuffer(bufferSize, MethodBase.GetCurrentMethod()))  // Size of ACRCOOKIE
                {
                    fSuccess = (stack.DeviceIoControl(Ioctl.IOCTL.ICA_QUERY_COOKIE, null, result));
                    if (fSuccess)
                    {
                        if (result.Length > 0)
                        {
                            result.ToStructure(0, ref cookie);
                        }
                        else
                        {
                            functionTrace.Log(FunctionTraceLevel.Info, "No cookie available");
                            fSuccess = false;
                        }
                    }
                }
            }

            functionTrace.Exit("Result: {0}", fSuccess);

            return fSuccess;
        }

        /// <summary>
        /// True only when ACR is enabled and the break was classed Unexpected; the session
        /// reliability setting is traced but does not change the result.
        /// </summary>
        public bool CheckForTransientListening(BROKENCLASS brokenReason)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bool transientListening = false;
            bool srEnabled = Acr.SessionReliabilityEnabled;
            bool acrEnabled = Acr.Enabled;

            functionTrace.Log(FunctionTraceLevel.Verbose, "AcrEnabled: {0} SrEnabled: {1} BrokenReason: {2}", acrEnabled, srEnabled, brokenReason);
            if (acrEnabled && brokenReason == BROKENCLASS.Unexpected)
            {
                transientListening = true;
            }

            functionTrace.Exit("Result: {0}", transientListening);

            return transientListening;
        }
    }
}
