using System;
using System.Runtime.InteropServices;

namespace TorroTo.Emulation
{
    /// <summary>
    /// Session: connects to a host session, sends keys and waits for the host.
    /// </summary>
    internal class Session : ISession
    {
        private Hllapi.Hllapi hllapi = new Hllapi.Hllapi();

        public StatusCode Connect(Object sessionId)
        {
            return hllapi.Connect(ToSessionId(sessionId));
        }

        public StatusCode Disconnect()
        {
            return hllapi.Disconnect();
        }

        public StatusCode WaitForKeyboardUnlocked()
        {
            return hllapi.WaitForKeyboardUnlocked();
        }

        public StatusCode TestForKeyboardUnlocked()
        {
            return hllapi.TestForKeyboardUnlocked();
        }

        public StatusCode WaitForUpdate(Object sessionID, int seconds)
        {
            return hllapi.WaitForUpdate(sessionID, seconds);
        }

        public StatusCode SendKeys(String keys)
        {
            return hllapi.SendKeys(keys);
        }

        /// <summary>
        /// Converts a session ID from a COM variant to its short name byte.
        /// </summary>
        internal static byte ToSessionId(Object _sessionID)
        {
            byte id;
            if (!Hllapi.Utility.GetByte(_sessionID, out id))
            {
                throw new InvalidOleVariantTypeException(
                    "Session ID object is not a valid type and can not be converted to a session ID.");
            }

            return id;
        }
    }
}
