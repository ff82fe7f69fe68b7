using System;
using System.Collections;
using System.Collections.Generic;

namespace TorroTo.Emulation
{
    /// <summary>
    /// Application: starts, lists and closes emulator sessions.
    /// </summary>
    internal class Application : IApplication
    {
        /// <summary>
        /// Host port when none is given.
        /// </summary>
        private const int DefaultPort = 23;

        private Hllapi.Hllapi hllapi = new Hllapi.Hllapi();

        /// <summary>
        /// The sessions at the time of the call.
        /// </summary>
        public ISessionInfoCollection SessionsInfoCollection
        {
            get { return new SessionInfoCollection(GetSessions()); }
        }

        public StatusCode StartSession(String qwsPath, String sessionName)
        {
            return hllapi.StartSession(qwsPath, sessionName);
        }

        public StatusCode Start(String qwsPath, String hostname, ref char sessionID)
        {
            return Start(qwsPath, hostname, ref sessionID, DefaultPort);
        }

        public StatusCode Start(String qwsPath, String hostname, ref char sessionID, int port)
        {
            return Start(qwsPath, hostname, ref sessionID, port, null);
        }

        public StatusCode Start(String qwsPath, String hostname, ref char sessionID, int port, String terminalType)
        {
            return Start(qwsPath, hostname, ref sessionID, port, terminalType, null);
        }

        public StatusCode Start(String qwsPath, String hostname, ref char sessionID, int port, String terminalType, String logicalUnitName)
        {
            return hllapi.Start(qwsPath, hostname, ref sessionID, port, terminalType, logicalUnitName);
        }

        /// <summary>
        /// Starts a host session on the first char of sessionID (a blank when it is empty) and sets
        /// sessionID to the ID used; a port of 0 means the default.
        /// </summary>
        public StatusCode Start(String qwsPath, String hostname, ref String sessionID, int port, string termType, string luName)
        {
            char id = string.IsNullOrEmpty(sessionID) ? ' ' : sessionID[0];
            StatusCode sc = Start(qwsPath, hostname, ref id, port == 0 ? DefaultPort : port, termType, luName);
            sessionID = id.ToString();
            return sc;
        }

        public StatusCode Close(Object sessionID)
        {
            return hllapi.Close(Convert.ToString(sessionID));
        }

        public StatusCode GetSessions(ref String sessions, out int numberOfSessions)
        {
            return hllapi.GetSessions(ref sessions, out numberOfSessions);
        }

        public StatusCode SetSessionOptions(String options, ref int optionsLength)
        {
            return hllapi.SetSessionOptions(options, ref optionsLength);
        }

        /// <summary>
        /// One entry for each session: its ID and screen size. Empty when the sessions can not be
        /// read.
        /// </summary>
        public List<ISessionInfo> GetSessions()
        {
            List<ISessionInfo> list = new List<ISessionInfo>();
            string sessions = string.Empty;
            int count;

            if (GetSessions(ref sessions, out count) == StatusCode.Ok)
            {
                // 12 chars a session: ID, long name (8), type, screen size low byte first.
                for (int i = 0; i < count; i++)
                {
                    list.Add(new SessionInfo(sessions[i * 12],
                        Hllapi.Utility.MakeWord((byte)sessions[i * 12 + 10], (byte)sessions[i * 12 + 11])));
                }
            }

            return list;
        }
    }

    /// <summary>
    /// ID and screen size of one session.
    /// </summary>
    internal class SessionInfo : ISessionInfo
    {
        internal SessionInfo(char _id, int _screenSize)
        {
            ID = _id;
            ScreenSize = _screenSize;
        }

        public char ID { get; private set; }
        public int ScreenSize { get; private set; }
    }

    /// <summary>
    /// The sessions, as their own enumerator.
    /// </summary>
    internal class SessionInfoCollection : ISessionInfoCollection
    {
        private List<ISessionInfo> sessions;
        private int index = -1;

        internal SessionInfoCollection(List<ISessionInfo> _sessions)
        {
            sessions = _sessions;
        }

        public int Count
        {
            get { return sessions.Count; }
        }

        public object Current
        {
            get { return sessions[index]; }
        }

        public bool MoveNext()
        {
            return ++index < sessions.Count;
        }

        public void Reset()
        {
            index = -1;
        }

        public IEnumerator GetEnumerator()
        {
            return this;
        }
    }
}
