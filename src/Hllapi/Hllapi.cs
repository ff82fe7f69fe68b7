using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using TorroTo.Emulation.Scripting;

namespace TorroTo.Emulation.Hllapi
{
    /// <summary>
    /// Parent class to handle low-level HLLAPI interaction.
    /// </summary>
    internal class Hllapi
    {
        /// <summary>
        /// All instances share this one native wrapper, so they also share the connected session
        /// and any session options currently set on it.
        /// </summary>
        private static WinHllapi winHllapi = new WinHllapi();
        /// <summary>
        /// Shared by every instance. Keys are session names from StartSession or one-character IDs
        /// from Start, matched case-insensitively under the current culture. Dictionary.Add throws
        /// ArgumentException when a key is already present, so starting the same name or ID twice
        /// without Close throws.
        /// </summary>
        private static Dictionary<string, IntPtr> mapping = new Dictionary<string, IntPtr>(
            StringComparer.CurrentCultureIgnoreCase);

        /// <summary>
        /// Function codes placed in byte 1 of the window-services buffers. The SET/RESET pair goes
        /// with ChangePSName, and the STATUS pair goes with WinStatus.
        /// </summary>
        private const byte ALMETRA_CHANGE_PS_NAME_SET = 1;
        private const byte ALMETRA_CHANGE_PS_NAME_RESET = 2;
        private const byte ALMETRA_WINDOW_STATUS_SET = 1;
        private const byte ALMETRA_WINDOW_STATUS_QUERY = 2;

        /// <summary>
        /// Upper bound on presentation-space bytes. It sizes the plain screen buffer and is the
        /// fallback length when the screen size cannot be read.
        /// </summary>
        private const int MAX_SCREEN = 14256;

        #region Generic
        /// <summary>
        /// Connects to a host session.
        /// </summary>
        /// <param name="_id">Session to connect to.</param>
        /// <returns>Success if connected, else failure.</returns>
        internal StatusCode Connect(byte _id)
        {
            return winHllapi.Connect(_id);
        }

        /// <summary>
        /// Disconnects from host session.
        /// </summary>
        /// <returns>Success if disconnected, else error.</returns>
        internal StatusCode Disconnect()
        {
            return winHllapi.Disconnect();
        }

        /// <summary>
        /// Sends keystrokes to host session.
        /// </summary>
        /// <param name="_keys">Keystrokes to send.</param>
        /// <returns>Success if keystrokes were sent and processed, else error.</returns>
        internal StatusCode SendKeys(string _keys)
        {
            // The key count sent is the UTF-8 byte count, not the character count. Non-ASCII
            // characters take more than one byte each.
            byte[] keyBytes = Encoding.UTF8.GetBytes(_keys);
            return winHllapi.SendKey(keyBytes, (ushort)keyBytes.Length);
        }

        /// <summary>
        /// Waits for host to update screen.
        /// </summary>
        /// <param name="_session">Session ID.</param>
        /// <param name="_seconds">Number of seconds to wait.</param>
        /// <returns>Success or failure.</returns>
        internal StatusCode WaitForUpdate(object _session, int _seconds)
        {
            // Zero or negative seconds would give a pause of zero units or a wrapped unsigned
            // value, so they are rejected before any option is changed.
            if (_seconds <= 0)
            {
                throw new ArgumentOutOfRangeException("_seconds", "Wait period must be greater than zero.");
            }

            // The IPAUSE option must be set before Pause, so the pause can end early on a host
            // event instead of always running the full period.
            byte[] timeoutOpt = System.Text.Encoding.ASCII.GetBytes("IPAUSE");
            ushort tol = (ushort)timeoutOpt.Length;

            // Set options
            StatusCode sc = winHllapi.SetSessionParmsInternal(timeoutOpt, ref tol);
            if (sc != StatusCode.Ok)
            {
                return StatusCode.UnknownError;
            }

            // Do the wait
            byte sessionId;
            // The session arrives as a COM variant and must convert to a single byte ID before it
            // can go into the notification buffer.
            if (!Utility.GetByte(_session, out sessionId))
            {
                winHllapi.RestoreOptions();
                throw new InvalidOleVariantTypeException(
                    "Session ID object is not a valid type and can not be converted to a session ID.");
            }

            // Byte 0 is the session ID and byte 1 the 'B' notification option. The rest stay zero.
            byte[] startOpts = { sessionId, Convert.ToByte('B'), 0, 0, 0, 0, 0 };
            sc = winHllapi.StartHostNotification(ref startOpts, 256);
            // The option set above is undone on this failure path, so later calls do not inherit
            // IPAUSE.
            if (sc != StatusCode.Ok)
            {
                winHllapi.RestoreOptions();
                return StatusCode.UnknownError;
            }

            // each unit is 1/2 of a second
            ushort period = (ushort)(_seconds * 2);
            // The period is _seconds * 2 in half-second units, so 5 seconds gives 10. It is cast
            // to ushort, so values above 32767 seconds wrap.
            sc = winHllapi.Pause(period);

            // Notification is stopped and options are restored whatever Pause returned. The Pause
            // status is still the one handed back.
            winHllapi.StopHostNotification(Convert.ToByte(' '));
            winHllapi.RestoreOptions();

            return sc;
        }

        /// <summary>
        /// Waits until keyboard is unlocked.
        /// </summary>
        /// <returns>Success if keyboard unlocked, error if not.</returns>
        internal StatusCode WaitForKeyboardUnlocked()
        {
            // Set the wait options
            byte[] waitoptWAIT = System.Text.Encoding.ASCII.GetBytes("TWAIT");
            // TWAIT makes Wait block until the keyboard unlocks or the emulator gives up. NWAIT,
            // used in TestForKeyboardUnlocked, only samples the state.
            ushort ln_optWAIT = (ushort)waitoptWAIT.Length;

            StatusCode sc = winHllapi.SetSessionParmsInternal(waitoptWAIT, ref ln_optWAIT);
            if (sc != StatusCode.Ok)
            {
                return sc;
            }

            // now, set the wait
            sc = winHllapi.Wait();
            // Options are restored whatever Wait returned, so the TWAIT setting does not leak into
            // later calls.
            winHllapi.RestoreOptions();

            return sc;
        }

        /// <summary>
        /// Sets the no-wait option, checks if keyboard is in unlocked state, restores session options.
        /// If keyboard is unlocked after method, return Success otherwise Error.
        /// </summary>
        /// <returns>Success if keyboard unlocked, error if not.</returns>
        internal StatusCode TestForKeyboardUnlocked()
        {
            // Set the wait options
            byte[] waitoptNOWAIT = System.Text.Encoding.ASCII.GetBytes("NWAIT");
            // NWAIT makes Wait return at once with the current keyboard state, without blocking.
            ushort ln_optNOWAIT = (ushort)waitoptNOWAIT.Length;

            StatusCode sc = winHllapi.SetSessionParmsInternal(waitoptNOWAIT, ref ln_optNOWAIT);
            if (sc != StatusCode.Ok)
            {
                return sc;
            }

            // Test the wait
            sc = winHllapi.Wait();
            winHllapi.RestoreOptions();

            return sc;
        }
        #endregion

        #region Window handling
        /// <summary>
        /// Sets window status.
        /// </summary>
        /// <param name="_id">Session ID.</param>
        /// <param name="_status">New status.</param>
        /// <returns>Success or failure.</returns>
        internal StatusCode SetStatus(byte _id, WindowStatus _status)
        {
            // Window services must be connected for this session before WinStatus. The connection
            // is released again on every path past this point.
            StatusCode sc = winHllapi.ConnectWindowServices(_id);
            if (sc != StatusCode.Ok)
            {
                return sc;
            }

            // The buffer layout is 16 bytes: ID, function, then the status, X, Y, Cx and Cy words
            // as byte pairs, and then the 32-bit Z order as two words, low word first. GetStatus
            // reads back the same offsets.
            byte[] buffer = new byte[16];
            buffer[0] = _id;
            buffer[1] = ALMETRA_WINDOW_STATUS_SET;
            buffer[2] = Utility.LowByte((ushort)_status.Status);
            buffer[3] = Utility.HighByte((ushort)_status.Status);
            buffer[4] = Utility.LowByte(_status.Coordinates.X);
            buffer[5] = Utility.HighByte(_status.Coordinates.X);
            buffer[6] = Utility.LowByte(_status.Coordinates.Y);
            buffer[7] = Utility.HighByte(_status.Coordinates.Y);
            buffer[8] = Utility.LowByte(_status.Coordinates.Cx);
            buffer[9] = Utility.HighByte(_status.Coordinates.Cx);
            buffer[10] = Utility.LowByte(_status.Coordinates.Cy);
            buffer[11] = Utility.HighByte(_status.Coordinates.Cy);
            buffer[12] = Utility.LowByte(Utility.LowWord((uint)_status.Order));
            buffer[13] = Utility.HighByte(Utility.LowWord((uint)_status.Order));
            buffer[14] = Utility.LowByte(Utility.HighWord((uint)_status.Order));
            buffer[15] = Utility.HighByte(Utility.HighWord((uint)_status.Order));

            // The buffer is passed by ref because the same call also fills it on a query.
            sc = winHllapi.WinStatus(ref buffer);

            // Disconnecting before returning keeps window services from staying attached after a
            // failed WinStatus.
            winHllapi.DisconnectWindowServices(_id);
            return sc;
        }

        /// <summary>
        /// Retrieves window status.
        /// </summary>
        /// <param name="_id">ID of session.</param>
        /// <param name="_status">Class for returning current status values.</param>
        /// <returns>Success or failure.</returns>
        internal StatusCode GetStatus(byte _id, ref WindowStatus _status)
        {
            StatusCode sc = winHllapi.ConnectWindowServices(_id);
            if (sc != StatusCode.Ok)
            {
                return sc;
            }

            byte[] buffer = new byte[16];
            buffer[0] = _id;
            // Only the ID and the query code are filled in. Bytes 2 to 15 come back from
            // WinStatus.
            buffer[1] = ALMETRA_WINDOW_STATUS_QUERY;

            sc = winHllapi.WinStatus(ref buffer);

            winHllapi.DisconnectWindowServices(_id);
            // _status is changed only on success. On failure the caller's values stay as they
            // were.
            if (sc == StatusCode.Ok)
            {
                _status.Status = (WinStat)Utility.MakeWord(buffer[2], buffer[3]);
                _status.Coordinates.X = Utility.MakeWord(buffer[4], buffer[5]);
                _status.Coordinates.Y = Utility.MakeWord(buffer[6], buffer[7]);
                _status.Coordinates.Cx = Utility.MakeWord(buffer[8], buffer[9]);
                _status.Coordinates.Cy = Utility.MakeWord(buffer[10], buffer[11]);
                _status.Order = (ZOrder)Utility.MakeLong(
                    Utility.MakeWord(buffer[12], buffer[13]),
                    Utility.MakeWord(buffer[14], buffer[15]));
            }

            return sc;
        }

        /// <summary>
        /// Set a window title.
        /// </summary>
        /// <param name="_id">Session ID.</param>
        /// <param name="_title">New title.</param>
        /// <returns>Success or failure.</returns>
        internal StatusCode SetWindowTitle(byte _id, string _title)
        {
            StatusCode sc = winHllapi.ConnectWindowServices(_id);
            if (sc != StatusCode.Ok)
            {
                return sc;
            }

            // The length is the title plus 3 bytes: ID, function code and a trailing zero
            // terminator. For "ABC" that is 6 bytes, with the text at offsets 2 to 4.
            int len = _title.Length + 3;

            byte[] buffer = new byte[len];
            buffer[0] = _id;
            buffer[1] = ALMETRA_CHANGE_PS_NAME_SET;

            // The buffer size assumes one byte per title character. A longer byte array would not
            // fit and CopyTo would throw.
            byte[] f = Utility.StringToByteArray(_title);
            f.CopyTo(buffer, 2);

            buffer[len - 1] = 0;

            sc = winHllapi.ChangePSName(buffer, (ushort)len);

            winHllapi.DisconnectWindowServices(_id);
            return sc;
        }

        /// <summary>
        /// Retrieves the coordinates of the session window.
        /// </summary>
        /// <param name="_id">ID of session.</param>
        /// <param name="_wc">Coordinates class.</param>
        /// <returns>Success or failure.</returns>
        internal StatusCode GetCoordinates(byte _id, ref WindowCoordinates _wc)
        {
            StatusCode sc = winHllapi.ConnectWindowServices(_id);
            if (sc != StatusCode.Ok)
            {
                return sc;
            }

            // The 17-byte reply is the ID byte followed by four values at offsets 1, 5, 9 and 13.
            // Only the low two bytes of each are read.
            byte[] buffer = new byte[17];
            buffer[0] = _id;

            sc = winHllapi.QueryWindowCoordinates(ref buffer);
            if (sc == StatusCode.Ok)
            {
                _wc.X = Utility.MakeWord(buffer[1], buffer[2]);
                // The words are read in the order X, Cy, Cx, Y from these offsets. The Cx and Cy
                // words read here are converted to sizes below.
                _wc.Cy = Utility.MakeWord(buffer[5], buffer[6]);
                _wc.Cx = Utility.MakeWord(buffer[9], buffer[10]);
                _wc.Y = Utility.MakeWord(buffer[13], buffer[14]);

                // The raw Cx and Cy values are converted to width and height by subtracting X and
                // Y. For X=100 and a raw value of 740, the width is 640. The ushort cast wraps if
                // the raw value is below X.
                _wc.Cx = (ushort)(_wc.Cx - _wc.X);
                _wc.Cy = (ushort)(_wc.Cy - _wc.Y);
            }

            winHllapi.DisconnectWindowServices(_id);
            return sc;
        }

        /// <summary>
        /// Moves and sizes the window through the same WinStatus set call as SetStatus. The status
        /// word is fixed at 1 and the Z order is zero. Width and height go in as given, not as
        /// edges.
        /// </summary>
        internal StatusCode SetCoordinates(byte _id, WindowCoordinates _wc)
        {
            StatusCode sc = winHllapi.ConnectWindowServices(_id);
            if (sc != StatusCode.Ok)
            {
                return sc;
            }

            byte[] buffer = new byte[16];
            buffer[0] = _id;
            buffer[1] = ALMETRA_WINDOW_STATUS_SET;
            buffer[2] = Utility.LowByte(1);
            buffer[3] = Utility.HighByte(1);
            buffer[5] = Utility.HighByte(_wc.X);
            buffer[4] = Utility.LowByte(_wc.X);
            buffer[7] = Utility.HighByte(_wc.Y);
            buffer[6] = Utility.LowByte(_wc.Y);
            buffer[9] = Utility.HighByte(_wc.Cx);
            buffer[8] = Utility.LowByte(_wc.Cx);
            buffer[11] = Utility.HighByte(_wc.Cy);
            buffer[10] = Utility.LowByte(_wc.Cy);
            buffer[12] = 0;
            buffer[13] = 0;
            buffer[14] = 0;
            buffer[15] = 0;

            sc = winHllapi.WinStatus(ref buffer);

            winHllapi.DisconnectWindowServices(_id);
            return sc;
        }
        #endregion

        #region Screen Handling
        /// <summary>
        /// Copies entire screen into a string.
        /// </summary>
        /// <param name="_screen">Class to receive data.</param>
        /// <returns>Success or failure.</returns>
        internal StatusCode Get(ref string _screen)
        {
            // The buffer always holds MAX_SCREEN bytes, whatever the current screen size.
            byte[] _returnScreen = (byte[])Array.CreateInstance(typeof(byte), MAX_SCREEN);
            StatusCode sc = winHllapi.CopyPS(ref _returnScreen);

            switch (sc)
            {
                case StatusCode.Ok:
                // A busy presentation space or a locked keyboard still delivers a screen copy, so
                // text is returned for these codes as well as for Ok.
                case StatusCode.PresentationSpaceIsBusy:
                case StatusCode.KeyboardLocked:
                    int r = 0;
                    int c = 0;

                    // Only rows × columns bytes become text; a 24×80 screen gives 1920. If the
                    // size is unavailable, the whole buffer is used.
                    int cb = (GetSize(ref r, ref c) == StatusCode.Ok) ? (r * c) : MAX_SCREEN;
                    _screen = Utility.ByteArrayToString(_returnScreen, cb);
                    break;
            }

            return sc;
        }

        /// <summary>
        /// Retrieves the entire screen and returns a byte array containing screen text and attributes.
        /// </summary>
        /// <param name="_screen">Class to receive data.</param>
        /// <returns>Success or failure.</returns>
        internal StatusCode GetWithAttribs(out byte[] _screen)
        {
            // The caller gets an empty array rather than null on every failure path.
            _screen = new byte[0];

            // Set the extended attribute mode
            byte[] attrib = System.Text.Encoding.ASCII.GetBytes("EAB");
            // EAB makes CopyPS return an attribute byte alongside each character, so twice the
            // bytes are needed.
            ushort attriblen = (ushort)attrib.Length;

            StatusCode sc = winHllapi.SetSessionParmsInternal(attrib, ref attriblen);
            if (sc != StatusCode.Ok)
            {
                return sc;
            }

            // now, retrieve the screen with attributes
            byte[] _returnScreen = (byte[])Array.CreateInstance(typeof(byte), (MAX_SCREEN * 2));
            sc = winHllapi.CopyPS(ref _returnScreen);

            switch (sc)
            {
                case StatusCode.Ok:
                case StatusCode.PresentationSpaceIsBusy:
                case StatusCode.KeyboardLocked:
                    int r = 0;
                    int c = 0;
                    // Two bytes per position, so 24×80 gives 3840. The fallback copies MAX_SCREEN
                    // bytes.
                    int cb = (GetSize(ref r, ref c) == StatusCode.Ok) ? (r * c * 2) : MAX_SCREEN;

                    _screen = new byte[cb];
                    Array.Copy(_returnScreen, _screen, cb);
                    break;
            }

            // always do this to disable attributes
            winHllapi.RestoreOptions();

            return sc;
        }

        /// <summary>
        /// Copies a string from the session at cursor location.
        /// </summary>
        /// <param name="_cursor">Cursor position.</param>
        /// <param name="_screen">Data to return.</param>
        /// <param name="_cb">Number of characters to retrieve.</param>
        /// <returns>Success or failure.</returns>
        internal StatusCode GetString(ScreenPosition _cursor, ref string _screen, int _cb)
        {
            ushort pos;
            // When the row and column cannot be mapped for the current session, the result is
            // NotConnected and no copy is attempted.
            if (!Utility.CursorToPosition(_cursor, winHllapi.Session, out pos))
            {
                return StatusCode.NotConnected;
            }

            // _cb is both the buffer size and the requested length. It is cast to ushort for the
            // native call.
            byte[] _returnScreen = (byte[])Array.CreateInstance(typeof(byte), _cb);
            StatusCode sc = winHllapi.CopyPSToString(ref _returnScreen, (ushort)_cb, pos);

            switch (sc)
            {
                case StatusCode.Ok:
                case StatusCode.PresentationSpaceIsBusy:
                case StatusCode.KeyboardLocked:
                    _screen = Utility.ByteArrayToString(_returnScreen);
                    break;
            }

            return sc;
        }

        /// <summary>
        /// Adds a string to the screen.
        /// </summary>
        /// <param name="_cursor">Cursor position.</param>
        /// <param name="_text">Text to insert.</param>
        /// <returns>Success or failure.</returns>
        internal StatusCode SetString(ScreenPosition _cursor, string _text)
        {
            ushort pos;
            if (!Utility.CursorToPosition(_cursor, winHllapi.Session, out pos))
            {
                return StatusCode.NotConnected;
            }

            byte[] array = Utility.StringToByteArray(_text);
            // The length sent is the byte count from StringToByteArray, not _text.Length.
            ushort strLen = (ushort)array.Length;

            return winHllapi.CopyStringToPS(array, strLen, pos);
        }

        /// <summary>
        /// Retrieves a part of the screen containing screen text and attributes.
        /// </summary>
        /// <param name="_cursor">Starting cursor position.</param>
        /// <param name="_screen">Class to receive data.</param>
        /// <param name="_cb">Number of characters to retrieve.</param>
        /// <returns>Success or failure.</returns>
        internal StatusCode GetStringWithAttribs(ScreenPosition _cursor, ref string _screen, int _cb)
        {
            ushort pos;
            if (!Utility.CursorToPosition(_cursor, winHllapi.Session, out pos))
            {
                return StatusCode.NotConnected;
            }

            // Set the extended attribute mode
            byte[] attrib = Utility.StringToByteArray("EAB");
            ushort attriblen = (ushort)attrib.Length;

            StatusCode sc = winHllapi.SetSessionParmsInternal(attrib, ref attriblen);
            if (sc != StatusCode.Ok)
            {
                return sc;
            }

            // now, retrieve the screen with attributes
            byte[] _returnScreen = (byte[])Array.CreateInstance(typeof(byte), (_cb * 2));
            sc = winHllapi.CopyPSToString(ref _returnScreen, (ushort)_cb, pos);

            switch (sc)
            {
                case StatusCode.Ok:
                case StatusCode.PresentationSpaceIsBusy:
                case StatusCode.KeyboardLocked:
                    _screen = Utility.ByteArrayToString(_returnScreen);
                    break;
            }

            // always do this to disable attributes
            winHllapi.RestoreOptions();

            return sc;
        }

        /// <summary>
        /// Searches for text.
        /// </summary>
        /// <param name="_cursor">Starting cursor position.</param>
        /// <param name="_searchText">Text to search for.</param>
        /// <returns>Success or failure.</returns>
        internal StatusCode Search(ref ScreenPosition _cursor, string _searchText)
        {
            ushort pos;
            if (!Utility.CursorToPosition(_cursor, winHllapi.Session, out pos))
            {
                return StatusCode.NotConnected;
            }

            byte[] array = Utility.StringToByteArray(_searchText);
            ushort strLen = (ushort)array.Length;

            // On return, strLen holds the position where the text was found rather than a length.
            StatusCode sc = winHllapi.SearchPS(array, ref strLen, pos);

            // A returned position of 0 leaves _cursor unchanged, even when the status is Ok.
            if (sc == StatusCode.Ok && strLen > 0)
            {
                _cursor = Utility.PositionToCursor(winHllapi.Session, strLen);
            }

            return sc;
        }

        /// <summary>
        /// Returns number of rows and columns on screen.
        /// </summary>
        /// <param name="_rows">Number of rows returned.</param>
        /// <param name="_columns">Number of columns returned.</param>
        /// <returns>Success or failure.</returns>
        internal StatusCode GetSize(ref int _rows, ref int _columns)
        {
            // The stored session byte is checked as a character session ID before the size is
            // looked up.
            if (!Utility.IsValidSession(Convert.ToChar(winHllapi.Session)))
            {
                return StatusCode.NotConnected;
            }

            if (!Utility.GetSessionSize(winHllapi.Session, out _rows, out _columns))
            {
                return StatusCode.UnknownError;
            }

            return StatusCode.Ok;
        }
        #endregion

        #region Cursor Handling
        /// <summary>
        /// Repositions cursor on screen.
        /// </summary>
        /// <param name="_cursor">New cursor position.</param>
        /// <returns>Success or failure.</returns>
        internal StatusCode Set(ScreenPosition _cursor)
        {
            ushort pos;
            if (!Utility.CursorToPosition(_cursor, winHllapi.Session, out pos))
            {
                return StatusCode.NotConnected;
            }

            // The row and column are converted to a linear position for the current session before
            // the native call.
            return winHllapi.SetCursorPos(pos);
        }

        /// <summary>
        /// Retrieves current cursor position.
        /// </summary>
        /// <param name="_cursor">Cursor position.</param>
        /// <returns>Success or failure.</returns>
        internal StatusCode Get(out ScreenPosition _cursor)
        {
            // Gives a defined result of (0, 0) when the query fails.
            _cursor = new ScreenPosition(0, 0);
            ushort pos;

            StatusCode sc = winHllapi.QueryCursorLoc(out pos);
            if (sc == StatusCode.Ok)
            {
                _cursor = Utility.PositionToCursor(winHllapi.Session, pos);
            }

            return sc;
        }
        #endregion

        #region File Transfer
        /// <summary>
        /// Sends a file to the host.
        /// </summary>
        /// <param name="_params">Transfer parameters.</param>
        /// <returns>Success or failure.</returns>
        internal StatusCode Send(string _params)
        {
            // The transfer parameters go through unchanged as one byte string. Their length is the
            // byte count.
            byte[] array = Utility.StringToByteArray(_params);
            return winHllapi.SendFile(array, (ushort)array.Length);
        }

        /// <summary>
        /// Retrieves a file from the host.
        /// </summary>
        /// <param name="_params">Transfer parameters.</param>
        /// <returns>Success or failure.</returns>
        internal StatusCode Receive(string _params)
        {
            byte[] array = Utility.StringToByteArray(_params);
            return winHllapi.ReceiveFile(array, (ushort)array.Length);
        }
        #endregion

        #region Field Handling
        /// <summary>
        /// Get length of field containing specified cursor position.
        /// </summary>
        /// <param name="_cursor">Cursor location to check.</param>
        /// <param name="_length">Length returned.</param>
        /// <returns>Success or failure.</returns>
        internal StatusCode GetLength(ScreenPosition _cursor, ref int _length)
        {
            ushort pos;
            if (!Utility.CursorToPosition(_cursor, winHllapi.Session, out pos))
            {
                return StatusCode.NotConnected;
            }

            // Two spaces ask for the field that contains pos. GetNextLength and GetPreviousLength
            // put 'N' or 'P' in the first byte instead.
            byte[] searchStr = new byte[2] { Convert.ToByte(' '), Convert.ToByte(' ') };

            ushort len;
            StatusCode sc = winHllapi.FindFieldLength(searchStr, out len, pos);

            // The length is reset to 0 so the caller never keeps a stale value on failure.
            _length = 0;
            if (sc == StatusCode.Ok)
            {
                _length = len;
            }

            return sc;
        }

        /// <summary>
        /// Retrieves the length of next field on screen.
        /// </summary>
        /// <param name="_cursor">Current cursor position.</param>
        /// <param name="_length">Length of next field.</param>
        /// <param name="_type">Field type.</param>
        /// <returns>Success or failure.</returns>
        internal StatusCode GetNextLength(ScreenPosition _cursor, ref int _length, FieldType _type)
        {
            ushort pos;
            if (!Utility.CursorToPosition(_cursor, winHllapi.Session, out pos))
            {
                return StatusCode.NotConnected;
            }

            byte[] searchStr = new byte[2];
            // 'N' searches forward. The second byte filters by type: 'P' protected, 'U'
            // unprotected, or a space for any type.
            searchStr[0] = Convert.ToByte('N');

            switch (_type)
            {
                case FieldType.Protected: searchStr[1] = Convert.ToByte('P'); break;
                case FieldType.Unprotected: searchStr[1] = Convert.ToByte('U'); break;
                case FieldType.DontCare:
                default: searchStr[1] = Convert.ToByte(' '); break;
            }

            ushort len;
            StatusCode sc = winHllapi.FindFieldLength(searchStr, out len, pos);

            _length = 0;
            if (sc == StatusCode.Ok)
            {
                _length = len;
            }

            return sc;
        }

        /// <summary>
        /// Retrieves length of previous field on screen.
        /// </summary>
        /// <param name="_cursor">Current cursor position.</param>
        /// <param name="_length">Length of previous field.</param>
        /// <param name="_type">Field type.</param>
        /// <returns>Success or failure.</returns>
        internal StatusCode GetPreviousLength(ScreenPosition _cursor, ref int _length, FieldType _type)
        {
            ushort pos;
            if (!Utility.CursorToPosition(_cursor, winHllapi.Session, out pos))
            {
                return StatusCode.NotConnected;
            }

            byte[] searchStr = new byte[2];
            // 'P' in the first byte searches backward. It is unrelated to the 'P' protected filter
            // in the second byte.
            searchStr[0] = Convert.ToByte('P');

            switch (_type)
            {
                case FieldType.Protected:
                    searchStr[1] = Convert.ToByte('P');
                    break;
                case FieldType.Unprotected:
                    searchStr[1] = Convert.ToByte('U');
                    break;
                case FieldType.DontCare:
                default:
                    searchStr[1] = Convert.ToByte(' ');
                    break;
            }

            ushort len;
            StatusCode sc = winHllapi.FindFieldLength(searchStr, out len, pos);

            _length = 0;
            if (sc == StatusCode.Ok)
            {
                _length = len;
            }

            return sc;
        }

        /// <summary>
        /// Retrieves position of the beginning of the current field.
        /// </summary>
        /// <param name="_cursor">Current cursor position; receives position of beginning of field.</param>
        /// <returns>Success or failure.</returns>
        internal StatusCode GetPosition(ref ScreenPosition _cursor)
        {
            ushort pos;
            if (!Utility.CursorToPosition(_cursor, winHllapi.Session, out pos))
            {
                return StatusCode.NotConnected;
            }

            // Two spaces ask for the start of the field that contains pos.
            byte chr = Convert.ToByte(' ');
            byte[] searchStr = new byte[2] { chr, chr };

            ushort cursor;
            StatusCode sc = winHllapi.FindFieldPos(searchStr, out cursor, pos);

            // _cursor is replaced only on success. Otherwise the caller's position stays as it
            // was.
            if (sc == StatusCode.Ok)
            {
                _cursor = Utility.PositionToCursor(winHllapi.Session, cursor);
            }

            return sc;
        }

        /// <summary>
        /// Retrieves the position of the beginning of the next field.
        /// </summary>
        /// <param name="_cursor">Current cursor position.</param>
        /// <param name="_type">Field type.</param>
        /// <returns>Success or failure.</returns>
        internal StatusCode GetNextPosition(ref ScreenPosition _cursor, FieldType _type)
        {
            ushort pos;
            if (!Utility.CursorToPosition(_cursor, winHllapi.Session, out pos))
            {
                return StatusCode.NotConnected;
            }

            byte[] searchStr = new byte[2];
            searchStr[0] = Convert.ToByte('N');

            switch (_type)
            {
                case FieldType.Protected: searchStr[1] = Convert.ToByte('P'); break;
                case FieldType.Unprotected: searchStr[1] = Convert.ToByte('U'); break;
                default: searchStr[1] = Convert.ToByte(' '); break;
            }

            ushort np;
            StatusCode sc = winHllapi.FindFieldPos(searchStr, out np, pos);

            if (sc == StatusCode.Ok)
            {
                _cursor = Utility.PositionToCursor(winHllapi.Session, np);
            }

            return sc;
        }

        /// <summary>
        /// Retrieves position of the beginning of the previous field.
        /// </summary>
        /// <param name="_cursor">Current cursor position.</param>
        /// <param name="_type">Field type.</param>
        /// <returns>Success or failure.</returns>
        internal StatusCode GetPreviousPosition(ref ScreenPosition _cursor, FieldType _type)
        {
            ushort pos;
            if (!Utility.CursorToPosition(_cursor, winHllapi.Session, out pos))
            {
                return StatusCode.NotConnected;
            }

            byte[] searchStr = new byte[2];
            searchStr[0] = Convert.ToByte('P');

            switch (_type)
            {
                case FieldType.Protected:
                    searchStr[1] = Convert.ToByte('P');
                    break;
                case FieldType.Unprotected:
                    searchStr[1] = Convert.ToByte('U');
                    break;
                default:
                    searchStr[1] = Convert.ToByte(' ');
                    break;
            }

            ushort pp;
            StatusCode sc = winHllapi.FindFieldPos(searchStr, out pp, pos);

            if (sc == StatusCode.Ok)
            {
                _cursor = Utility.PositionToCursor(winHllapi.Session, pp);
            }

            return sc;
        }

        /// <summary>
        /// Copies field content to string.
        /// </summary>
        /// <param name="_cursor">Field containing cursor.</param>
        /// <param name="_fieldText">Text returned.</param>
        /// <param name="_toCopy">Number of bytes to copy.</param>
        /// <returns>Success or failure.</returns>
        internal StatusCode GetText(ScreenPosition _cursor, ref string _fieldText, int _toCopy)
        {
            ushort pos;
            if (!Utility.CursorToPosition(_cursor, winHllapi.Session, out pos))
            {
                return StatusCode.NotConnected;
            }

            // Truncation still yields the first _toCopy bytes of the field, so the text is
            // returned for DataTruncated too.
            byte[] screenText = new byte[_toCopy];
            StatusCode sc = winHllapi.CopyFieldToString(ref screenText, (ushort)_toCopy, pos);

            if (sc == StatusCode.Ok || sc == StatusCode.DataTruncated)
            {
                _fieldText = Utility.ByteArrayToString(screenText);
            }

            return sc;
        }

        /// <summary>
        /// Copies a string into the field.
        /// </summary>
        /// <param name="_cursor">Field containing cursor.</param>
        /// <param name="_fieldText">String to copy.</param>
        /// <returns>Success or failure.</returns>
        internal StatusCode SetText(ScreenPosition _cursor, string _fieldText)
        {
            ushort pos;
            if (!Utility.CursorToPosition(_cursor, winHllapi.Session, out pos))
            {
                return StatusCode.NotConnected;
            }

            byte[] array = Utility.StringToByteArray(_fieldText);
            ushort strLen = (ushort)array.Length;

            return winHllapi.CopyStringToField(array, strLen, pos);
        }

        /// <summary>
        /// Searches for a string within the field.
        /// </summary>
        /// <param name="_cursor">Starting cursor position.</param>
        /// <param name="_searchText">Text to search for.</param>
        /// <returns>Success or failure.</returns>
        internal StatusCode SearchField(ref ScreenPosition _cursor, string _searchText)
        {
            ushort pos;
            if (!Utility.CursorToPosition(_cursor, winHllapi.Session, out pos))
            {
                return StatusCode.NotConnected;
            }

            byte[] array = Utility.StringToByteArray(_searchText);
            ushort strLen = (ushort)array.Length;

            // As with Search, strLen comes back as the found position.
            StatusCode sc = winHllapi.SearchField(array, ref strLen, pos);

            if (sc == StatusCode.Ok)
            {
                _cursor = Utility.PositionToCursor(winHllapi.Session, strLen);
            }

            return sc;
        }

        /// <summary>
        /// Get field attribute for field containing specified cursor position.
        /// </summary>
        /// <param name="_cursor">Cursor location to check.</param>
        /// <param name="_attribute">Attribute value returned.</param>
        /// <returns>Success or failure.</returns>
        internal StatusCode Attribute(ScreenPosition _cursor, ref byte _attribute)
        {
            ushort pos;
            if (!Utility.CursorToPosition(_cursor, winHllapi.Session, out pos))
            {
                return StatusCode.NotConnected;
            }

            ushort attrib;
            StatusCode sc = winHllapi.QueryFieldAttribute(out attrib, pos);

            if (sc == StatusCode.Ok)
            {
                // The attribute arrives as a ushort and is narrowed with Convert.ToByte, which
                // throws OverflowException for values above 255.
                _attribute = Convert.ToByte(attrib);
            }

            return sc;
        }
        #endregion

        #region Session handling
        /// <summary>
        /// Starts an emulator session.
        /// </summary>
        /// <param name="_qwsPath">Fully qualified path to the emulator executable.</param>
        /// <param name="_sessionName">Name of the session to start.</param>
        /// <returns>Success or failure.</returns>
        internal StatusCode StartSession(string _qwsPath, string _sessionName)
        {
            // The name is attached directly to the -z switch with no separator or quoting.
            string args = "-z" + _sessionName;

            Process p = new Process();
            ProcessStartInfo psi = new ProcessStartInfo(_qwsPath, args);

            p.StartInfo = psi;
            if (!p.Start())
            {
                p.Dispose();
                return StatusCode.StartProcessError;
            }

            // The emulator gets up to 10 seconds to become idle, so its main window handle is
            // available before it is recorded.
            if (p.WaitForInputIdle(10000) == true)
            {
                p.Refresh();
                // This throws if the name is already mapped. The process is left running in that
                // case.
                mapping.Add(_sessionName, p.MainWindowHandle);
                p.Dispose();
                return StatusCode.Ok;
            }
            else
            {
                p.Dispose();
                return StatusCode.UnknownError;
            }
        }

        /// <summary>
        /// Starts a host session.
        /// </summary>
        /// <param name="_qwsPath">Fully qualified path to the emulator executable.</param>
        /// <param name="_hostname">Host name (can be IP address) to connect to.</param>
        /// <param name="_id">Session ID to use.</param>
        /// <param name="_port">Port of host.</param>
        /// <param name="_termType">Terminal type.</param>
        /// <param name="_luName">LUname.</param>
        /// <returns>Success or failure.</returns>
        internal StatusCode Start(string _qwsPath, string _hostname, ref char _id, int _port, string _termType, string _luName)
        {
            // Argument checks run before any ID work or process start, so bad input never leaves a
            // temp file behind.
            if (string.IsNullOrEmpty(_qwsPath))
            {
                throw new ArgumentException("No path to program specified.", "_qwsPath");
            }

            if (string.IsNullOrEmpty(_hostname))
            {
                throw new ArgumentException("Host name not specified.", "_hostname");
            }
 
            if (!File.Exists(_qwsPath))
            {
                throw new FileNotFoundException(string.Format("The file '{0}' does not exist.", _qwsPath), _qwsPath);
            }

            if (!Utility.IsValidSession(_id))
            {
                return StatusCode.InvalidPsId;
            }

            // A taken ID is replaced by a free one, and the caller sees the change through ref
            // _id.
            if (Utility.IsSessionUsed(_id))
            {
                _id = Utility.FindUnusedSessionId();
            }

            // A space is the value that means no free ID was found.
            if (_id == ' ')
            {
                return StatusCode.TooManySessions;
            }

            // The script goes to a fresh temp file, which is passed to the emulator with -s.
            string filepath = Path.GetTempFileName();

            // create and populate script file
            ScriptInfo si = new ScriptInfo(filepath, _hostname, _id, _port, _termType, _luName);
            if (!WriteScriptFile(si))
            {
                File.Delete(filepath);
                return StatusCode.StartProcessError;
            }

            string args = string.Format("-s{0}", filepath);

            Process p = new Process();
            ProcessStartInfo psi = new ProcessStartInfo(_qwsPath, args);

            p.StartInfo = psi;
            if (!p.Start())
            {
                p.Dispose();
                File.Delete(filepath);
                return StatusCode.StartProcessError;
            }

            // The temp file is deleted on both outcomes of the idle wait, once the emulator has
            // had time to read it.
            if (p.WaitForInputIdle(10000) == true)
            {
                // appears to need slight delay before refreshing and obtaining the HWND
                System.Threading.Thread.Sleep(500);
                p.Refresh();
                // The ID is stored as its one-character string, so Close takes the same character
                // as text.
                mapping.Add(_id.ToString(), p.MainWindowHandle);
                File.Delete(filepath);
                p.Dispose();
                return StatusCode.Ok;
            }
            else
            {
                File.Delete(filepath);
                p.Dispose();
                return StatusCode.UnknownError;
            }
        }

        /// <summary>
        /// Create a script file for the emulator to execute.
        /// </summary>
        /// <param name="_si">Script parameters.</param>
        /// <returns>True if successful, false if not.</returns>
        internal bool WriteScriptFile(ScriptInfo _si)
        {
            try
            {
                // now, create our script
                using (StreamWriter sw = new StreamWriter(_si.Filepath))
                {
                    // The settings lines are written before the final connect line, so they are in
                    // place when the connection is made.
                    sw.WriteLine("hllapisessionid {0}", _si.Id.ToString());
                    sw.WriteLine("port {0}", _si.Port);

                    string term = _si.Termtype;

                    // Blank or whitespace-only terminal types and LU names are left out, leaving
                    // the emulator defaults.
                    if (!string.IsNullOrEmpty(term) && term.Trim().Length > 0)
                    {
                        sw.WriteLine("terminal {0}", term.Trim());
                    }

                    string lu = _si.Luname;

                    if (!string.IsNullOrEmpty(lu) && lu.Trim().Length > 0)
                    {
                        sw.WriteLine("luname {0}", lu.Trim());
                    }

                    sw.WriteLine("connect {0}", _si.Hostname.Trim());
                    sw.Close();
                }
            }
            catch (Exception)
            {
                // Any write error is turned into false instead of an exception.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Closes the window of a session started by this class.
        /// </summary>
        /// <param name="_id">Session ID or session name to close.</param>
        /// <returns>Success or failure.</returns>
        internal StatusCode Close(string _id)
        {
            IntPtr hwnd;
            // Only sessions started through this class can be closed; other IDs give InvalidPsId.
            if (!mapping.TryGetValue(_id, out hwnd))
            {
                return StatusCode.InvalidPsId;
            }

            if (!Utility.CloseWindow(hwnd))
            {
                return StatusCode.UnknownError; 
            }

            // The entry is removed only after the window closed, so a failed close can be retried.
            mapping.Remove(_id);
            return StatusCode.Ok;
        }

        /// <summary>
        /// Retrieves the sessions supported by QWS3270.
        /// </summary>
        /// <param name="_sessions">Sessions are returned in this out param.</param>
        /// <param name="_numSessions">How many sessions there are.</param>
        /// <returns>Success or failure.</returns>
        internal StatusCode GetSessions(ref string _sessions, out int _numSessions)
        {
            _numSessions = 0;

            // Room for 312 bytes, which is 26 entries of 12 bytes each.
            ushort br = 312;
            byte[] array = new byte[br];

            StatusCode sc = winHllapi.QuerySessions(ref array, ref br);

            // On ParameterError, br still carries a session count, which is passed back without
            // any text.
            if (sc == StatusCode.ParameterError)
            {
                _numSessions = br;
            }
            else if (sc == StatusCode.Ok)
            {
                _numSessions = br;
                // Each session takes 12 bytes, so 3 sessions give 36 characters.
                _sessions = Utility.ByteArrayToString(array, (_numSessions * 12));
            }

            return sc;
        }

        /// <summary>
        /// Set options for subsequent sessions spawned by StartSession.
        /// </summary>
        /// <param name="_options">Session options in INI format.</param>
        /// <param name="_cb">Count of bytes of parameters sent, returned from call.</param>
        /// <returns>Success or failure.</returns>
        internal StatusCode SetSessionOptions(string _options, ref int _cb)
        {
            byte[] array = Utility.StringToByteArray(_options);
            // The length sent comes from the caller's _cb, not from the byte array. The returned
            // length is written back to _cb.
            ushort strLen = (ushort)_cb;

            StatusCode sc = winHllapi.SetSessionParms(array, ref strLen);
            _cb = strLen;

            return sc;
        }
        #endregion
    }
}
