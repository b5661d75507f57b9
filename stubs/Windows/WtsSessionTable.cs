// Stand-in for the Windows session manager (terminal services): the table of Windows sessions behind the
// wtsapi32 stand-in. It starts with the machine's console session (id 1, "Console", the active console session,
// nobody logged on: WTSConnected, at the logon screen, as Windows reports it; a logon makes it WTSActive).
// It is changed only by the SCM stand-in's commands (Logon) and by the service's own WTS calls (WTSLogoffSession,
// WTSDisconnectSession); tests add sessions of their own (Add).
using System;
using System.Collections.Generic;

namespace Obrotro.Portica.Interop
{
    public static class WtsSessionTable
    {
        public const int ConsoleSessionId = 1;
        public const string ConsoleWinStationName = "Console";

        /// <summary>One Windows session, as WTSEnumerateSessions and the WTSQuerySession* calls see it.</summary>
        public sealed class Session
        {
            public int SessionId;
            public string WinStationName;
            public WTS_CONNECTSTATE_CLASS State;
            public string UserName = string.Empty;
            public string DomainName = string.Empty;

            public bool IsConsole
            {
                get { return string.Equals(WinStationName, ConsoleWinStationName, StringComparison.OrdinalIgnoreCase); }
            }

            internal Session Copy()
            {
                Session copy = (Session)MemberwiseClone();
                return copy;
            }
        }

        private static readonly object _lock = new object();
        private static readonly SortedDictionary<int, Session> _sessions = new SortedDictionary<int, Session>();

        static WtsSessionTable()
        {
            Reset();
        }

        /// <summary>Back to the machine's start: the console session alone, at the logon screen, nobody logged on.</summary>
        public static void Reset()
        {
            lock (_lock)
            {
                _sessions.Clear();
                _sessions[ConsoleSessionId] = NewConsoleSession();
            }
        }

        private static Session NewConsoleSession()
        {
            return new Session
            {
                SessionId = ConsoleSessionId,
                WinStationName = ConsoleWinStationName,
                State = WTS_CONNECTSTATE_CLASS.WTSConnected
            };
        }

        /// <summary>A snapshot of every session, ordered by id.</summary>
        public static Session[] Sessions
        {
            get
            {
                lock (_lock)
                {
                    List<Session> list = new List<Session>();
                    foreach (Session session in _sessions.Values)
                    {
                        list.Add(session.Copy());
                    }
                    return list.ToArray();
                }
            }
        }

        /// <summary>A snapshot of one session, or null when it does not exist.</summary>
        public static Session Find(int sessionId)
        {
            lock (_lock)
            {
                Session session;
                return _sessions.TryGetValue(sessionId, out session) ? session.Copy() : null;
            }
        }

        /// <summary>The id of the session attached to the physical console, or -1 (0xFFFFFFFF) when there is none.</summary>
        public static int ActiveConsoleSessionId
        {
            get
            {
                lock (_lock)
                {
                    foreach (Session session in _sessions.Values)
                    {
                        if (session.IsConsole && session.State != WTS_CONNECTSTATE_CLASS.WTSDisconnected)
                        {
                            return session.SessionId;
                        }
                    }
                    return -1;
                }
            }
        }

        /// <summary>
        /// A user logs on to session <paramref name="sessionId"/>. A session that does not exist yet is a new remote
        /// (RDP) session. The session becomes active.
        /// </summary>
        public static void Logon(int sessionId, string userName, string domainName)
        {
            if (string.IsNullOrEmpty(userName))
            {
                throw new ArgumentException("A logon needs a user name", "userName");
            }

            lock (_lock)
            {
                Session session;
                if (!_sessions.TryGetValue(sessionId, out session))
                {
                    session = new Session { SessionId = sessionId, WinStationName = "RDP-Tcp#" + sessionId };
                    _sessions[sessionId] = session;
                }
                session.UserName = userName;
                session.DomainName = domainName ?? string.Empty;
                session.State = WTS_CONNECTSTATE_CLASS.WTSActive;
            }
        }

        /// <summary>
        /// The user of a session logs off. A remote session ends; the console session goes back to the logon screen
        /// (nobody logged on). Returns false when the session does not exist.
        /// </summary>
        public static bool Logoff(int sessionId)
        {
            lock (_lock)
            {
                Session session;
                if (!_sessions.TryGetValue(sessionId, out session))
                {
                    return false;
                }
                if (session.IsConsole)
                {
                    _sessions[sessionId] = NewConsoleSession();
                    _sessions[sessionId].SessionId = sessionId;
                }
                else
                {
                    _sessions.Remove(sessionId);
                }
                return true;
            }
        }

        /// <summary>A session is disconnected from its display or client. Returns false when it does not exist.</summary>
        public static bool Disconnect(int sessionId)
        {
            return SetState(sessionId, WTS_CONNECTSTATE_CLASS.WTSDisconnected);
        }

        /// <summary>Sets the connect state of a session. Returns false when it does not exist.</summary>
        private static bool SetState(int sessionId, WTS_CONNECTSTATE_CLASS state)
        {
            lock (_lock)
            {
                Session session;
                if (!_sessions.TryGetValue(sessionId, out session))
                {
                    return false;
                }
                session.State = state;
                return true;
            }
        }

        /// <summary>Adds a session (for example a listener or a remote session before logon); replaces one with the same id.</summary>
        public static void Add(int sessionId, string winStationName, WTS_CONNECTSTATE_CLASS state)
        {
            lock (_lock)
            {
                _sessions[sessionId] = new Session { SessionId = sessionId, WinStationName = winStationName, State = state };
            }
        }
    }
}
