/*
 * Declares the COM-visible enums and interfaces of the emulator automation API: an application
 * object for starting, listing and closing sessions, plus cursor, field, file transfer, screen,
 * session and window interfaces. Their members match the internal methods of the Hllapi class in
 * name and parameters. The main interface gathers the others as properties and adds row/column
 * helpers. Overloads marked ComVisible(false) are hidden from COM clients, so each of those
 * operations also has a COM-visible overload.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using System.Collections;

using TorroTo.Emulation;
using TorroTo.Emulation.Hllapi;

namespace TorroTo.Emulation
{
    /// <summary>
    /// FieldType enumeration
    /// </summary>
    [ComVisible(true)]
    public enum FieldType
    {
        /// <summary>
        /// Hllapi turns these into the second byte of a field search code: Protected gives 'P',
        /// Unprotected gives 'U', and DontCare or any other value gives a space.
        /// </summary>
        Protected,
        Unprotected,
        DontCare
    };

    /// <summary>
    /// SearchDirection enumeration
    /// </summary>
    [ComVisible(true)]
    public enum SearchDirection
    {
        Forward,
        Backward
    };

    /// <summary>
    /// Application: Interface starting and ending emulator sessions.
    /// </summary>
    [ComVisible(true)]
    public interface IApplication
    {
        ISessionInfoCollection SessionsInfoCollection { get; }
        StatusCode StartSession(String qwsPath, String sessionName);
        /// <summary>
        /// Hllapi.Start has the same ref char parameter. If that session ID is already in use, it
        /// writes back an unused ID. It returns TooManySessions when the ID ends up as a space.
        /// </summary>
        [ComVisible(false)]
        StatusCode Start(String qwsPath, String hostname, ref char sessionID);
        [ComVisible(false)]
        StatusCode Start(String qwsPath, String hostname, ref char sessionID, int port);
        [ComVisible(false)]
        StatusCode Start(String qwsPath, String hostname, ref char sessionID, int port, String terminalType);
        [ComVisible(false)]
        StatusCode Start(String qwsPath, String hostname, ref char sessionID, int port, String terminalType, String logicalUnitName);
        /// <summary>
        /// This is the only Start overload COM clients see. Optional lets them omit port, terminal
        /// type and LU name.
        /// </summary>
        StatusCode Start(String qwsPath, String hostname, ref String sessionID, [Optional] int port, [Optional] string termType, [Optional] string luName);
        /// <summary>
        /// Hllapi.Close looks up a window handle by a case-insensitive key. StartSession stores
        /// that key as the session name, and Start stores it as the ID character as a string.
        /// Unknown keys give InvalidPsId.
        /// </summary>
        StatusCode Close(Object sessionID);
        /// <summary>
        /// Hllapi asks for up to 312 bytes and returns 12 bytes per session, so 26 sessions fill
        /// the buffer. On ParameterError only the count is set.
        /// </summary>
        StatusCode GetSessions(ref String sessions, out int numberOfSessions);
        /// <summary>
        /// optionsLength is read as the byte count to send and is overwritten with the count the
        /// call reports back.
        /// </summary>
        StatusCode SetSessionOptions(String options, ref int optionsLength);
        /// <summary>
        /// Generic List types cannot be exposed to COM, so this overload is .NET-only.
        /// </summary>
        [ComVisible(false)]
        List<ISessionInfo> GetSessions();
    }

    /// <summary>
    /// Cursor: Interface to get and set the cursor position on the screen.
    /// </summary>
    [ComVisible(true)]
    public interface ICursor
    {
        /// <summary>
        /// Hllapi converts the position to a linear offset first. If the conversion fails, it
        /// returns NotConnected without calling the emulator.
        /// </summary>
        StatusCode Set(ScreenPosition position);
        StatusCode Get(out ScreenPosition position);
    }

    [ComVisible(true)]
    public interface IField
    {
        /// <summary>
        /// The Hllapi versions set length to 0 whenever the result is not Ok.
        /// </summary>
        StatusCode GetLength(ScreenPosition position, ref int length);
        StatusCode GetNextLength(ScreenPosition position, ref int length, FieldType fieldType);
        StatusCode GetPreviousLength(ScreenPosition position, ref int length, FieldType fieldType);
        /// <summary>
        /// position is replaced only when the result is Ok, and otherwise keeps its input value.
        /// </summary>
        StatusCode GetPosition(ref ScreenPosition position);
        StatusCode GetNextPosition(ref ScreenPosition position, FieldType fieldType);
        StatusCode GetPreviousPosition(ref ScreenPosition position, FieldType fieldType);
        /// <summary>
        /// toCopy sets the receive buffer size in bytes. A DataTruncated result still fills
        /// fieldText.
        /// </summary>
        StatusCode GetText(ScreenPosition position, ref String fieldText, int toCopy);
        StatusCode SetText(ScreenPosition position, String fieldText);
        StatusCode Search(ref ScreenPosition position, String searchText);
        StatusCode Attribute(ScreenPosition position, ref byte attribute);
    }

    /// <summary>
    /// Send and Receive: Send and receive files.
    /// </summary>
    public interface IFileTransfer
    {
        StatusCode Send(String cmdline);
        StatusCode Receive(String cmdline);
    }

    /// <summary>
    /// Main object.
    /// </summary>
    [ComVisible(true)]
    [Guid("6987D9D7-8847-4e80-AF90-BC0AEA340D5C")]
    public interface IQWS3270
    {
        /// <summary>
        /// Hidden from COM. GetCursorPosition and SetCursorPosition give COM clients the same
        /// access through row and column integers.
        /// </summary>
        [ComVisible(false)]
        ScreenPosition CursorPosition { get; set; }
        IApplication Application { get; }
        IWindow Window { get; }
        IField Field { get; }
        ICursor Cursor { get; }
        IFileTransfer FileTransfer { get; }
        IScreen Screen { get; }
        ISession Session { get; }
        char ForegroundSession { get; }
        String ForegroundSessionString { get; }
        StatusCode GetCursorPosition(out int row, out int column);
        StatusCode SetCursorPosition(int row, int column);
        StatusCode FieldPosition(ref int row, ref int column);
        StatusCode NextFieldPosition(ref int row, ref int column, FieldType fieldType);
        StatusCode PreviousFieldPosition(ref int row, ref int column, FieldType fieldType);
        StatusCode FieldLength(int row, int column, ref int length);
        StatusCode NextFieldLength(int row, int column, ref int length, FieldType fieldType);
        StatusCode PreviousFieldLength(int row, int column, ref int length, FieldType fieldType);
        StatusCode FieldTextGet(int row, int column, ref String fieldText, int toCopy);
        StatusCode FieldTextSet(int row, int column, String fieldText);
        StatusCode FieldSearch(ref int row, ref int column, String searchText);
        StatusCode FieldAttribute(int row, int column, ref byte attribute);
        bool RowColumnToPosition(int row, int column, Object sessionID, out int position);
        bool PositionToRowColumn(int position, Object sessionID, out int row, out int column);
        ScreenPosition PositionToCursor(Object sessionID, int position);
        bool GetSessionSize(Object sessionID, out int rows, out int columns);
        String ErrorToString(int code);
        StatusCode WaitForString(String waitString, int timeout);
    }

    /// <summary>
    /// Screen: Interface to query and manhandle screen data.
    /// </summary>
    [ComVisible(true)]
    public interface IScreen
    {
        /// <summary>
        /// Hllapi copies into a 14256-byte buffer and keeps rows times columns characters. A 24x80
        /// screen gives 1920 characters, and the whole buffer is kept if the size query fails.
        /// </summary>
        StatusCode GetScreen(ref String screen);
        /// <summary>
        /// Each cell takes two bytes, text plus attribute, so 24x80 gives 3840 bytes. Hllapi turns
        /// the extended-attribute option on only for this copy and restores the options afterwards.
        /// </summary>
        StatusCode GetScreenWithAttribs(out byte[] screen);
        StatusCode GetString(int row, int column, ref String screen, int charsToCopy);
        StatusCode GetStringWithAttribs(int row, int column, ref String screen, int charsToCopy);
        StatusCode SetString(int row, int column, String text);
        StatusCode Search(ref int row, ref int column, String searchText);
        StatusCode GetScreenSize(ref int rows, ref int columns);
    }

    /// <summary>
    /// Session: Interaction with the host.
    /// </summary>
    [ComVisible(true)]
    public interface ISession
    {
        StatusCode Connect(Object sessionId);
        StatusCode Disconnect();
        StatusCode WaitForKeyboardUnlocked();
        StatusCode TestForKeyboardUnlocked();
        /// <summary>
        /// seconds must be above zero or Hllapi throws ArgumentOutOfRangeException. The pause
        /// counts half-seconds, so 5 seconds becomes 10 units.
        /// </summary>
        StatusCode WaitForUpdate(Object sessionID, int seconds);
        StatusCode SendKeys(String keys);
    }

    [ComVisible(true)]
    public interface ISessionInfo
    {
        char ID { get; }
        int ScreenSize { get; }
    }

    /// <summary>
    /// The collection is its own enumerator. Current, MoveNext and Reset are declared directly so
    /// COM clients can iterate it.
    /// </summary>
    [ComVisible(true)]
    public interface ISessionInfoCollection : IEnumerable, IEnumerator
    {
        int Count { get; }
        object Current { get; }
        bool MoveNext();
        void Reset();
        IEnumerator GetEnumerator();
    }

    /// <summary>
    /// Coordinates: Interface to manipulate window coordinates.
    /// </summary>
    [ComVisible(true)]
    public interface IWindow
    {
        WindowCoordinates Coordinates { get; }
        WindowStatus Status { get; }

        /// <summary>
        /// Hllapi packs a 16-byte buffer: session ID, operation, status word, then X, Y, Cx and Cy
        /// words low byte first, then a 32-bit z-order.
        /// </summary>
        [ComVisible(false)]
        StatusCode SetStatus(Object sessionID, WindowStatus status);
        StatusCode SetStatus(Object sessionID, int status, int x, int y, int width, int height, int zorder);

        [ComVisible(false)]
        StatusCode GetStatus(Object sessionID, ref WindowStatus status);
        StatusCode GetStatus(Object sessionID, ref int status, ref int x, ref int y, ref int width, ref int height, ref int zorder);

        StatusCode SetName(Object sessionID, string title);

        [ComVisible(false)]
        StatusCode GetCoordinates(Object sessionID, ref WindowCoordinates windowCoordinates);
        /// <summary>
        /// Hllapi reads the window edges and subtracts to get width and height. For example, left
        /// 100 and right 740 give a width of 640.
        /// </summary>
        StatusCode GetCoordinates(Object sessionID, ref int x, ref int y, ref int cx, ref int cy);

        [ComVisible(false)]
        StatusCode SetCoordinates(Object sessionID, WindowCoordinates windowCoordinates);
        /// <summary>
        /// Hllapi sends the window-status set buffer with status word 1 and z-order 0.
        /// </summary>
        StatusCode SetCoordinates(Object sessionID, int x, int y, int cx, int cy);
    }
}
