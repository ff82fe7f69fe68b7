/*
 * Reads and sets a session's window status, coordinates and title through Hllapi. Methods that
 * take a session ID convert it with Session.ToSessionId, which throws
 * InvalidOleVariantTypeException for a value it cannot turn into an ID byte. The integer overloads
 * pack their arguments into a WindowStatus or WindowCoordinates and call the object overload. The
 * integer getters then copy the filled object back into their ref arguments. The Coordinates and
 * Status properties use winHllapi.Session as the session and do not pass on the StatusCode.
 */
using System;

namespace TorroTo.Emulation
{
    /// <summary>
    /// Window: status, title and coordinates of a session's window.
    /// </summary>
    internal class Window : IWindow
    {
        private Hllapi.Hllapi hllapi = new Hllapi.Hllapi();
        /// <summary>
        /// Used only for its Session, which the two properties hand to hllapi.
        /// </summary>
        private Hllapi.WinHllapi winHllapi = new Hllapi.WinHllapi();

        /// <summary>
        /// Coordinates of the connected session's window.
        /// </summary>
        public WindowCoordinates Coordinates
        {
            get
            {
                WindowCoordinates coordinates = new WindowCoordinates();
                hllapi.GetCoordinates(winHllapi.Session, ref coordinates);
                return coordinates;
            }
        }

        /// <summary>
        /// Status of the connected session's window.
        /// </summary>
        public WindowStatus Status
        {
            get
            {
                WindowStatus status = new WindowStatus();
                hllapi.GetStatus(winHllapi.Session, ref status);
                return status;
            }
        }

        public StatusCode SetStatus(Object sessionID, WindowStatus status)
        {
            return hllapi.SetStatus(Session.ToSessionId(sessionID), status);
        }

        public StatusCode SetStatus(Object sessionID, int status, int x, int y, int width, int height, int zorder)
        {
            // Goes through ToWindowStatus, so width and height end up in Coordinates.Cx and
            // Coordinates.Cy.
            return SetStatus(sessionID, ToWindowStatus(status, x, y, width, height, zorder));
        }

        public StatusCode GetStatus(Object sessionID, ref WindowStatus status)
        {
            return hllapi.GetStatus(Session.ToSessionId(sessionID), ref status);
        }

        public StatusCode GetStatus(Object sessionID, ref int status, ref int x, ref int y, ref int width, ref int height, ref int zorder)
        {
            WindowStatus windowStatus = ToWindowStatus(status, x, y, width, height, zorder);
            // The ref inputs only seed windowStatus. Afterwards every ref is overwritten from it,
            // whatever sc is.
            StatusCode sc = GetStatus(sessionID, ref windowStatus);
            // In the tests, a status set as 0x000F (Show, ZOrder, Move and Size) reads back here
            // as 0x0008.
            status = (int)windowStatus.Status;
            x = windowStatus.Coordinates.X;
            y = windowStatus.Coordinates.Y;
            width = windowStatus.Coordinates.Cx;
            height = windowStatus.Coordinates.Cy;
            zorder = (int)windowStatus.Order;
            return sc;
        }

        public StatusCode SetName(Object sessionID, string title)
        {
            return hllapi.SetWindowTitle(Session.ToSessionId(sessionID), title);
        }

        public StatusCode GetCoordinates(Object sessionID, ref WindowCoordinates windowCoordinates)
        {
            return hllapi.GetCoordinates(Session.ToSessionId(sessionID), ref windowCoordinates);
        }

        public StatusCode GetCoordinates(Object sessionID, ref int x, ref int y, ref int cx, ref int cy)
        {
            // As in GetStatus, the inputs seed the object and are then replaced by whatever
            // GetCoordinates left in it.
            WindowCoordinates coordinates = ToWindowCoordinates(x, y, cx, cy);
            StatusCode sc = GetCoordinates(sessionID, ref coordinates);
            x = coordinates.X;
            y = coordinates.Y;
            cx = coordinates.Cx;
            cy = coordinates.Cy;
            return sc;
        }

        public StatusCode SetCoordinates(Object sessionID, WindowCoordinates windowCoordinates)
        {
            return hllapi.SetCoordinates(Session.ToSessionId(sessionID), windowCoordinates);
        }

        public StatusCode SetCoordinates(Object sessionID, int x, int y, int cx, int cy)
        {
            return SetCoordinates(sessionID, ToWindowCoordinates(x, y, cx, cy));
        }

        private static WindowCoordinates ToWindowCoordinates(int _x, int _y, int _cx, int _cy)
        {
            WindowCoordinates coordinates = new WindowCoordinates();
            // Each int is cast to ushort. In an unchecked context, -1 becomes 65535 and 70000
            // becomes 4464.
            coordinates.X = (ushort)_x;
            coordinates.Y = (ushort)_y;
            coordinates.Cx = (ushort)_cx;
            coordinates.Cy = (ushort)_cy;
            return coordinates;
        }

        private static WindowStatus ToWindowStatus(int _status, int _x, int _y, int _width, int _height, int _zorder)
        {
            WindowStatus status = new WindowStatus();
            // The casts keep any int, so bits outside WinStat and z-orders other than 0 and 1 pass
            // through unchanged.
            status.Status = (WinStat)_status;
            status.Coordinates = ToWindowCoordinates(_x, _y, _width, _height);
            status.Order = (ZOrder)_zorder;
            return status;
        }
    }
}
