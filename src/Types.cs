using System;
using System.Runtime.InteropServices;

namespace TorroTo.Emulation
{
    /// <summary>
    /// Return codes: the HLLAPI codes by value, then the library's own, numbered apart.
    /// </summary>
    [ComVisible(true)]
    public enum StatusCode
    {
        Ok = 0,
        NotConnected = 1,
        ParameterError = 2,
        FileTransferComplete = 3,
        PresentationSpaceIsBusy = 4,
        KeyboardLocked = 5,
        DataTruncated = 6,
        InvalidPosition = 7,
        SystemError = 9,
        NotFound = 24,
        HostUpdated = 26,
        FieldLengthZero = 28,
        InvalidPsId = 1000,
        TooManySessions = 1001,
        StartProcessError = 1002,
        UnknownError = 1003
    };

    /// <summary>
    /// Window Status bits.
    /// </summary>
    [ComVisible(true)]
    [Flags]
    public enum WinStat
    {
        Size = 0x0001,
        Move = 0x0002,
        ZOrder = 0x0004,
        Show = 0x0008,
        Hide = 0x0010,
        Activate = 0x0080,
        Deactivate = 0x0100,
        Minimize = 0x0400,
        Maximize = 0x0800,
        Restore = 0x1000
    };

    /// <summary>
    /// Window Z order.
    /// </summary>
    [ComVisible(true)]
    public enum ZOrder
    {
        Front = 0,
        Back = 1
    };

    /// <summary>
    /// Row and column on the screen, both 1-based.
    /// </summary>
    [ComVisible(true)]
    public class ScreenPosition
    {
        public ScreenPosition(int row, int column)
        {
            Row = row;
            Column = column;
        }

        public int Row { get; set; }
        public int Column { get; set; }
    }

    /// <summary>
    /// Window position (X, Y) and size (Cx width, Cy height).
    /// </summary>
    [ComVisible(true)]
    public class WindowCoordinates
    {
        public ushort X { get; set; }
        public ushort Y { get; set; }
        public ushort Cx { get; set; }
        public ushort Cy { get; set; }
    }

    /// <summary>
    /// Window state, coordinates and Z order.
    /// </summary>
    [ComVisible(true)]
    public class WindowStatus
    {
        public WindowStatus()
        {
            Coordinates = new WindowCoordinates();
        }

        public WinStat Status { get; set; }
        public WindowCoordinates Coordinates { get; set; }
        public ZOrder Order { get; set; }
    }
}
