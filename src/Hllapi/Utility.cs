using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TorroTo.Emulation.Hllapi
{
    /// <summary>
    /// Conversions and session look-ups shared by the HLLAPI classes.
    /// </summary>
    internal static class Utility
    {
        private const uint WM_CLOSE = 0x0010;

        /// <summary>
        /// Session IDs, screen text and attribute bytes map one byte to one char.
        /// </summary>
        private static readonly Encoding latin1 = Encoding.GetEncoding("iso-8859-1");

        private static WinHllapi winHllapi = new WinHllapi();

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Converts a COM variant to a byte: a char, the first char of a string, or an integer 0-255.
        /// </summary>
        /// <param name="_value">Value to convert.</param>
        /// <param name="_byte">The byte.</param>
        /// <returns>True if the value converts, else false.</returns>
        internal static bool GetByte(object _value, out byte _byte)
        {
            _byte = 0;
            long code;
            string text = _value as string;

            if (_value is char)
            {
                code = (char)_value;
            }
            else if (!string.IsNullOrEmpty(text))
            {
                code = text[0];
            }
            else if (_value is byte || _value is sbyte || _value is short || _value is ushort || _value is int || _value is uint || _value is long)
            {
                code = Convert.ToInt64(_value);
            }
            else
            {
                return false;
            }

            if (code < 0 || code > 255)
            {
                return false;
            }

            _byte = (byte)code;
            return true;
        }

        internal static byte LowByte(ushort _word)
        {
            return (byte)(_word & 0xFF);
        }

        internal static byte HighByte(ushort _word)
        {
            return (byte)(_word >> 8);
        }

        internal static ushort LowWord(uint _long)
        {
            return (ushort)(_long & 0xFFFF);
        }

        internal static ushort HighWord(uint _long)
        {
            return (ushort)(_long >> 16);
        }

        internal static ushort MakeWord(byte _low, byte _high)
        {
            return (ushort)(_low | (_high << 8));
        }

        internal static uint MakeLong(ushort _low, ushort _high)
        {
            return (uint)(_low | (_high << 16));
        }

        internal static byte[] StringToByteArray(string _text)
        {
            return latin1.GetBytes(_text);
        }

        internal static string ByteArrayToString(byte[] _bytes)
        {
            return latin1.GetString(_bytes);
        }

        internal static string ByteArrayToString(byte[] _bytes, int _count)
        {
            return latin1.GetString(_bytes, 0, _count);
        }

        /// <summary>
        /// Reads the screen size of a session through Query Session Status.
        /// </summary>
        /// <param name="_session">Session short name.</param>
        /// <param name="_rows">Number of rows.</param>
        /// <param name="_columns">Number of columns.</param>
        /// <returns>True if the size is known, else false.</returns>
        internal static bool GetSessionSize(byte _session, out int _rows, out int _columns)
        {
            _rows = 0;
            _columns = 0;

            // Short name, long name (8), type, characteristics, rows, columns, code page, reserved.
            byte[] status = new byte[20];
            status[0] = _session;
            if (winHllapi.QuerySessionStatus(ref status) != StatusCode.Ok)
            {
                return false;
            }

            _rows = MakeWord(status[11], status[12]);
            _columns = MakeWord(status[13], status[14]);
            return _rows > 0 && _columns > 0;
        }

        /// <summary>
        /// Converts row and column to a PS position of the session.
        /// </summary>
        /// <param name="_cursor">Row and column.</param>
        /// <param name="_session">Session short name.</param>
        /// <param name="_position">PS position, 1-based.</param>
        /// <returns>False when the size is unknown or the row or column is off the screen.</returns>
        internal static bool CursorToPosition(ScreenPosition _cursor, byte _session, out ushort _position)
        {
            _position = 0;
            int rows;
            int columns;

            if (!GetSessionSize(_session, out rows, out columns) ||
                _cursor.Row < 1 || _cursor.Row > rows || _cursor.Column < 1 || _cursor.Column > columns)
            {
                return false;
            }

            _position = (ushort)((_cursor.Row - 1) * columns + _cursor.Column);
            return true;
        }

        /// <summary>
        /// Converts a PS position of the session to row and column; (0, 0) when the size is unknown.
        /// </summary>
        internal static ScreenPosition PositionToCursor(byte _session, ushort _position)
        {
            int rows;
            int columns;

            if (!GetSessionSize(_session, out rows, out columns))
            {
                return new ScreenPosition(0, 0);
            }

            return new ScreenPosition((_position - 1) / columns + 1, (_position - 1) % columns + 1);
        }

        internal static bool IsValidSession(char _id)
        {
            return _id >= 'A' && _id <= 'Z';
        }

        /// <summary>
        /// Tells whether the emulator has a session with this short name.
        /// </summary>
        internal static bool IsSessionUsed(char _id)
        {
            return UsedSessionIds().IndexOf(_id) >= 0;
        }

        /// <summary>
        /// The first short name of 'A' to 'Z' that no session uses; a space when none is free.
        /// </summary>
        internal static char FindUnusedSessionId()
        {
            string used = UsedSessionIds();
            for (char id = 'A'; id <= 'Z'; id++)
            {
                if (used.IndexOf(id) < 0)
                {
                    return id;
                }
            }

            return ' ';
        }

        /// <summary>
        /// The short names of the emulator's sessions, through Query Sessions; empty when they can
        /// not be read.
        /// </summary>
        private static string UsedSessionIds()
        {
            // 12 bytes a session, 26 sessions at most.
            ushort length = 312;
            byte[] sessions = new byte[length];
            StringBuilder ids = new StringBuilder();

            if (winHllapi.QuerySessions(ref sessions, ref length) == StatusCode.Ok)
            {
                for (int i = 0; i < length; i++)
                {
                    ids.Append((char)sessions[i * 12]);
                }
            }

            return ids.ToString();
        }

        /// <summary>
        /// Asks a window to close.
        /// </summary>
        internal static bool CloseWindow(IntPtr _hwnd)
        {
            return PostMessage(_hwnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
        }
    }
}
