/*
 * Gives COM scripts one object that builds the emulator parts once and hands them out, plus
 * row-and-column forms of the field and cursor calls. Calls that may move a position go through
 * AtRowColumn, which packs row and column into a ScreenPosition and unpacks the result. Position
 * conversions go through Utility, which asks the emulator for the session's screen size on each
 * call. WaitForString alternates Screen.Search with Session.WaitForUpdate until a deadline.
 */
using System;
using System.Runtime.InteropServices;
using TorroTo.Emulation.Hllapi;

namespace TorroTo.Emulation
{
    /// <summary>
    /// Main object: the parts, and the row and column forms of their calls for scripts.
    /// </summary>
    [ComVisible(true)]
    [Guid("27b8781c-1325-46ce-b5ae-1a1c4cdfab0c")]
    [ClassInterface(ClassInterfaceType.None)]
    public class QWS3270 : IQWS3270
    {
        /// <summary>
        /// A call that takes a screen position and may set it.
        /// </summary>
        internal delegate StatusCode PositionCall(ref ScreenPosition _position);

        private IApplication application = new Application();
        private IWindow window = new Window();
        private IField field = new Field();
        private ICursor cursor = new Cursor();
        private IFileTransfer fileTransfer = new FileTransfer();
        private IScreen screen = new Screen();
        private ISession session = new Session();
        /// <summary>
        /// Read only for its Session; the connected short name lives in a static field of
        /// WinHllapi, so this instance sees the name set by any WinHllapi.Connect in the process.
        /// </summary>
        private WinHllapi winHllapi = new WinHllapi();

        public ScreenPosition CursorPosition
        {
            get
            {
                ScreenPosition position;
                cursor.Get(out position);
                return position;
            }
            set { cursor.Set(value); }
        }

        public IApplication Application
        {
            get { return application; }
        }

        public IWindow Window
        {
            get { return window; }
        }

        public IField Field
        {
            get { return field; }
        }

        public ICursor Cursor
        {
            get { return cursor; }
        }

        public IFileTransfer FileTransfer
        {
            get { return fileTransfer; }
        }

        public IScreen Screen
        {
            get { return screen; }
        }

        public ISession Session
        {
            get { return session; }
        }

        /// <summary>
        /// Short name of the connected session, a blank when none.
        /// </summary>
        public char ForegroundSession
        {
            // WinHllapi.Disconnect sets the stored short name to 0, which shows as a blank; any
            // other byte is cast to its char.
            get { return winHllapi.Session == 0 ? ' ' : (char)winHllapi.Session; }
        }

        public String ForegroundSessionString
        {
            get { return ForegroundSession.ToString(); }
        }

        public StatusCode GetCursorPosition(out int row, out int column)
        {
            ScreenPosition position;
            StatusCode sc = cursor.Get(out position);
            row = position.Row;
            column = position.Column;
            return sc;
        }

        public StatusCode SetCursorPosition(int row, int column)
        {
            return cursor.Set(new ScreenPosition(row, column));
        }

        public StatusCode FieldPosition(ref int row, ref int column)
        {
            // Row and column are both input and output: AtRowColumn sends them as the starting
            // position and writes back the position the call leaves.
            return AtRowColumn(ref row, ref column, field.GetPosition);
        }

        public StatusCode NextFieldPosition(ref int row, ref int column, FieldType fieldType)
        {
            return AtRowColumn(ref row, ref column, (ref ScreenPosition position) => field.GetNextPosition(ref position, fieldType));
        }

        public StatusCode PreviousFieldPosition(ref int row, ref int column, FieldType fieldType)
        {
            return AtRowColumn(ref row, ref column, (ref ScreenPosition position) => field.GetPreviousPosition(ref position, fieldType));
        }

        public StatusCode FieldLength(int row, int column, ref int length)
        {
            return field.GetLength(new ScreenPosition(row, column), ref length);
        }

        public StatusCode NextFieldLength(int row, int column, ref int length, FieldType fieldType)
        {
            return field.GetNextLength(new ScreenPosition(row, column), ref length, fieldType);
        }

        public StatusCode PreviousFieldLength(int row, int column, ref int length, FieldType fieldType)
        {
            return field.GetPreviousLength(new ScreenPosition(row, column), ref length, fieldType);
        }

        public StatusCode FieldTextGet(int row, int column, ref String fieldText, int toCopy)
        {
            return field.GetText(new ScreenPosition(row, column), ref fieldText, toCopy);
        }

        public StatusCode FieldTextSet(int row, int column, String fieldText)
        {
            return field.SetText(new ScreenPosition(row, column), fieldText);
        }

        public StatusCode FieldSearch(ref int row, ref int column, String searchText)
        {
            return AtRowColumn(ref row, ref column, (ref ScreenPosition position) => field.Search(ref position, searchText));
        }

        public StatusCode FieldAttribute(int row, int column, ref byte attribute)
        {
            return field.Attribute(new ScreenPosition(row, column), ref attribute);
        }

        public bool RowColumnToPosition(int row, int column, Object sessionID, out int position)
        {
            byte id;
            ushort pos = 0;
            // sessionID converts as in Utility.GetByte, and the position is (row - 1) * columns +
            // column, so on an 80-column screen row 2, column 5 gives 85. False when the ID does
            // not convert, the size is unknown or the row or column is off the screen.
            bool ok = Utility.GetByte(sessionID, out id) &&
                Utility.CursorToPosition(new ScreenPosition(row, column), id, out pos);
            // pos starts at 0 and Utility.CursorToPosition sets 0 before any check, so position is
            // 0 whenever ok is false.
            position = pos;
            return ok;
        }

        /// <summary>
        /// Row and column of a PS position; false when they are not on the session's screen.
        /// </summary>
        public bool PositionToRowColumn(int position, Object sessionID, out int row, out int column)
        {
            // The round trip back through RowColumnToPosition is the check: on 80 columns position
            // 0 gives column 0 and fails, and on 24 rows position 2000 gives row 25 and fails.
            ScreenPosition cursorPosition = PositionToCursor(sessionID, position);
            row = cursorPosition.Row;
            column = cursorPosition.Column;
            // position is overwritten with the value recomputed from row and column, or 0 when the
            // check fails.
            return RowColumnToPosition(row, column, sessionID, out position);
        }

        public ScreenPosition PositionToCursor(Object sessionID, int position)
        {
            byte id;
            Utility.GetByte(sessionID, out id);
            // The int is cast to ushort first; on 80 columns, 85 gives row 84 / 80 + 1 = 2 and
            // column 84 % 80 + 1 = 5, and an unknown size gives (0, 0).
            return Utility.PositionToCursor(id, (ushort)position);
        }

        public bool GetSessionSize(Object sessionID, out int rows, out int columns)
        {
            byte id;
            rows = 0;
            columns = 0;
            return Utility.GetByte(sessionID, out id) && Utility.GetSessionSize(id, out rows, out columns);
        }

        public String ErrorToString(int code)
        {
            switch ((StatusCode)code)
            {
                case StatusCode.Ok: return "Ok";
                case StatusCode.NotConnected: return "Not connected to a session";
                case StatusCode.ParameterError: return "Parameter error";
                case StatusCode.FileTransferComplete: return "File transfer complete";
                case StatusCode.PresentationSpaceIsBusy: return "Presentation space is busy";
                case StatusCode.KeyboardLocked: return "Keyboard locked";
                case StatusCode.DataTruncated: return "Data truncated";
                case StatusCode.InvalidPosition: return "Invalid presentation space position";
                case StatusCode.SystemError: return "System error";
                case StatusCode.NotFound: return "Not found";
                case StatusCode.HostUpdated: return "Host updated";
                case StatusCode.FieldLengthZero: return "Field length is 0";
                case StatusCode.InvalidPsId: return "Invalid session ID";
                case StatusCode.TooManySessions: return "Too many sessions";
                case StatusCode.StartProcessError: return "Emulator could not be started";
                case StatusCode.UnknownError: return "Unknown error";
                default: return string.Format("Unknown status code {0}", code);
            }
        }

        /// <summary>
        /// Waits until the text is on the screen, for timeout seconds at most.
        /// </summary>
        /// <returns>Ok when the text is found, NotFound when the time is out, else the search's error.</returns>
        public StatusCode WaitForString(String waitString, int timeout)
        {
            // The deadline is fixed once from the local clock; a timeout of 0 or less gives
            // exactly one search.
            DateTime end = DateTime.Now.AddSeconds(timeout);

            while (true)
            {
                // Each pass searches from row 1, column 1 again, since Search takes row and column
                // by ref.
                int row = 1;
                int column = 1;
                StatusCode sc = screen.Search(ref row, ref column, waitString);
                // Seconds left round up, so 2.3 seconds left gives 3 and the wait is not shorter
                // than the time remaining; past the deadline the value is 0 or less.
                int left = (int)Math.Ceiling((end - DateTime.Now).TotalSeconds);

                // Any status but NotFound ends the loop at once, errors included; a NotFound after
                // the deadline is returned as it is.
                if (sc != StatusCode.NotFound || left <= 0)
                {
                    return sc;
                }

                // The wait's own status is not used; the next pass searches again whatever it
                // returns, so only a search result or the deadline ends the loop.
                session.WaitForUpdate(ForegroundSession, left);
            }
        }

        /// <summary>
        /// Makes a position call at row and column, and sets them back from the position.
        /// </summary>
        internal static StatusCode AtRowColumn(ref int _row, ref int _column, PositionCall _call)
        {
            // Row and column are written back whatever the call returns, so the caller sees the
            // position the call left even when it fails.
            ScreenPosition position = new ScreenPosition(_row, _column);
            StatusCode sc = _call(ref position);
            _row = position.Row;
            _column = position.Column;
            return sc;
        }
    }
}
