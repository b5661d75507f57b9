// Stand-in for wtsapi32.dll (terminal services API): every WTS call the service makes, answered from the
// session table (WtsSessionTable). Logoff and disconnect change the table. A message sent to an existing session
// is traced (there is no desktop to show it); without waiting it answers IDASYNC.
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using Obrotro.Utils.Kernel32;

namespace Obrotro.Portica.Interop
{
    internal static class Wtsapi32
    {
        public static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

        private const int IDTIMEOUT = 32000;
        private const int IDASYNC = 32001;

        public enum AddressType : uint
        {
            Unspecified = 0,
            InterNetwork = 2,
            InterNetworkV6 = 23
        }

        /// <summary>WTS_CLIENT_ADDRESS (wtsapi32.h): the family and the address bytes (IPv4 at offset 2).</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WTS_CLIENT_ADDRESS
        {
            public uint AddressFamily;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
            public byte[] Address;

            public override string ToString()
            {
                if (Address == null)
                {
                    return string.Empty;
                }
                if (AddressFamily == (uint)AddressType.InterNetwork)
                {
                    return string.Format("{0}.{1}.{2}.{3}", Address[2], Address[3], Address[4], Address[5]);
                }
                if (AddressFamily == (uint)AddressType.InterNetworkV6)
                {
                    byte[] bytes = new byte[16];
                    Array.Copy(Address, 0, bytes, 0, 16);
                    return new IPAddress(bytes).ToString();
                }
                return string.Empty;
            }
        }

        private static WtsSessionTable.Session Lookup(IntPtr server, uint sessionId)
        {
            // Any server handle other than the local one fails here. In wtsapi32, by contrast, a
            // handle opened by WTSOpenServer reaches that server.
            if (server != WTS_CURRENT_SERVER_HANDLE)
            {
                // Only the local server exists.
                LastError.Set(LastError.ERROR_INVALID_HANDLE);
                return null;
            }
            WtsSessionTable.Session session = WtsSessionTable.Find((int)sessionId);
            if (session == null)
            {
                LastError.Set(LastError.ERROR_CTX_WINSTATION_NOT_FOUND);
            }
            return session;
        }

        public static bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out WTS_SESSION_INFO[] sessionInfo)
        {
            sessionInfo = new WTS_SESSION_INFO[0];
            if (server != WTS_CURRENT_SERVER_HANDLE)
            {
                LastError.Set(LastError.ERROR_INVALID_HANDLE);
                return false;
            }
            if (reserved != 0 || version != 1)
            {
                LastError.Set(LastError.ERROR_INVALID_PARAMETER);
                return false;
            }

            List<WTS_SESSION_INFO> list = new List<WTS_SESSION_INFO>();
            foreach (WtsSessionTable.Session session in WtsSessionTable.Sessions)
            {
                WTS_SESSION_INFO info = new WTS_SESSION_INFO();
                info.SessionId = (uint)session.SessionId;
                info.WinStationName = session.WinStationName;
                info.State = session.State;
                list.Add(info);
            }
            sessionInfo = list.ToArray();
            return true;
        }

        public static int WTSGetActiveConsoleSessionId()
        {
            return WtsSessionTable.ActiveConsoleSessionId;
        }

        public static bool WTSQuerySessionUsername(IntPtr server, uint sessionId, out string userName)
        {
            WtsSessionTable.Session session = Lookup(server, sessionId);
            userName = session == null ? null : session.UserName;
            return session != null;
        }

        public static bool WTSQuerySessionDomain(IntPtr server, uint sessionId, out string domainName)
        {
            WtsSessionTable.Session session = Lookup(server, sessionId);
            domainName = session == null ? null : session.DomainName;
            return session != null;
        }

        public static bool WTSQuerySessionClientName(IntPtr server, uint sessionId, out string clientName)
        {
            WtsSessionTable.Session session = Lookup(server, sessionId);
            // This stub gives an empty client name for every session. wtsapi32 gives the client
            // device's name for a remote session.
            clientName = session == null ? null : string.Empty;
            return session != null;
        }

        public static bool WTSQuerySessionProtocolType(IntPtr server, uint sessionId, out WTS_CLIENTPROTOCOLTYPE protocolType)
        {
            WtsSessionTable.Session session = Lookup(server, sessionId);
            protocolType = WTS_CLIENTPROTOCOLTYPE.Console;
            if (session == null)
            {
                return false;
            }
            // Every session that is not the console reports RDP in this stub, while wtsapi32 can
            // also report ICA.
            if (!session.IsConsole)
            {
                protocolType = WTS_CLIENTPROTOCOLTYPE.Rdp;
            }
            return true;
        }

        public static bool WTSQuerySessionConnectState(IntPtr server, uint sessionId, out WTS_CONNECTSTATE_CLASS state)
        {
            WtsSessionTable.Session session = Lookup(server, sessionId);
            state = session == null ? WTS_CONNECTSTATE_CLASS.WTSDown : session.State;
            return session != null;
        }

        public static bool WTSQuerySessionClientAddress(IntPtr server, uint sessionId, out WTS_CLIENT_ADDRESS clientAddress)
        {
            clientAddress = new WTS_CLIENT_ADDRESS();
            clientAddress.Address = new byte[20];
            WtsSessionTable.Session session = Lookup(server, sessionId);
            if (session == null)
            {
                return false;
            }

            // The table records no client for a session (an ICA client reaches the service through the ICA stack).
            clientAddress.AddressFamily = (uint)AddressType.Unspecified;
            return true;
        }

        public static bool WTSSendMessage(IntPtr server, uint sessionId, string title, uint titleLength, string message,
                                          uint messageLength, uint style, uint timeout, out uint response, bool wait)
        {
            // The style, the timeout and both lengths are ignored, and a waiting call answers
            // IDTIMEOUT at once. wtsapi32 instead shows a message box and waits for the reply up
            // to the timeout, or indefinitely when the timeout is zero.
            response = 0;
            if (Lookup(server, sessionId) == null)
            {
                return false;
            }

            System.Diagnostics.Trace.WriteLine(string.Format("WTSSendMessage to session {0}: {1}: {2}", sessionId, title, message));
            // Nobody sits at a desktop to answer: asynchronously IDASYNC, or the timeout elapses unanswered.
            response = wait ? (uint)IDTIMEOUT : (uint)IDASYNC;
            return true;
        }

        public static bool WTSLogoffSession(IntPtr server, uint sessionId, bool wait)
        {
            if (Lookup(server, sessionId) == null)
            {
                return false;
            }
            return WtsSessionTable.Logoff((int)sessionId);
        }

        public static bool WTSDisconnectSession(IntPtr server, uint sessionId, bool wait)
        {
            if (Lookup(server, sessionId) == null)
            {
                return false;
            }
            return WtsSessionTable.Disconnect((int)sessionId);
        }
    }
}
