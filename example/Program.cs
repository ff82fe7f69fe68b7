/*
 * Connects to emulator session A, prints its screen, types a name into the first unprotected field
 * found from the top left, then sends a key string and waits up to 10 seconds for READY before
 * printing again and disconnecting. The exit code is 0 only when that wait returns Ok.
 */
using System;
using TorroTo.Emulation;

namespace TorroTo.Emulation.Example
{
    /// <summary>
    /// A script's part: logs on to session A of a running emulator and prints what the host shows.
    /// </summary>
    internal static class Program
    {
        private static int Main()
        {
            IQWS3270 qws = new QWS3270();
            StatusCode sc = qws.Session.Connect("A");
            if (sc != StatusCode.Ok)
            {
                Console.WriteLine("Connect: " + qws.ErrorToString((int)sc));
                return 1;
            }

            PrintScreen(qws);

            int row = 1;
            int column = 1;
            string typed = null;
            // NextFieldPosition moves row and column to the field it finds, so the set and get
            // below act on that field; their status codes are not checked.
            qws.NextFieldPosition(ref row, ref column, FieldType.Unprotected);
            qws.FieldTextSet(row, column, "ALICE");
            qws.FieldTextGet(row, column, ref typed, 5);
            Console.WriteLine("Typed '{0}' at row {1}, column {2}; sending Enter", typed, row, column);

            qws.Session.SendKeys("@E");
            sc = qws.WaitForString("READY", 10);
            Console.WriteLine("WaitForString: " + qws.ErrorToString((int)sc));
            PrintScreen(qws);

            qws.Session.Disconnect();
            return sc == StatusCode.Ok ? 0 : 1;
        }

        private static void PrintScreen(IQWS3270 _qws)
        {
            string screen = null;
            int rows = 0;
            int columns = 0;
            _qws.Screen.GetScreenSize(ref rows, ref columns);
            _qws.Screen.GetScreen(ref screen);
            Console.WriteLine(new string('-', columns));
            for (int row = 0; row < rows; row++)
            {
                // The screen string is read as rows of columns chars each, so on an 80-column
                // screen row index 2 starts at offset 160; all-blank rows are skipped but keep
                // their number.
                string line = screen.Substring(row * columns, columns).TrimEnd();
                if (line.Length > 0)
                {
                    Console.WriteLine("{0,2} {1}", row + 1, line);
                }
            }

            Console.WriteLine(new string('-', columns));
        }
    }
}
