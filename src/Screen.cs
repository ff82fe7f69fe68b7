/*
 * Reads, writes and searches the connected session's screen by passing each call to a private
 * Hllapi instance. Methods that take a row and a column first wrap them in a 1-based
 * ScreenPosition, and every result is the StatusCode that Hllapi returns.
 */
using System;

namespace TorroTo.Emulation
{
    /// <summary>
    /// Screen: reads, writes and searches the connected session's screen.
    /// </summary>
    internal class Screen : IScreen
    {
        private Hllapi.Hllapi hllapi = new Hllapi.Hllapi();

        public StatusCode GetScreen(ref String screen)
        {
            return hllapi.Get(ref screen);
        }

        public StatusCode GetScreenWithAttribs(out byte[] screen)
        {
            return hllapi.GetWithAttribs(out screen);
        }

        public StatusCode GetString(int row, int column, ref String screen, int charsToCopy)
        {
            return hllapi.GetString(new ScreenPosition(row, column), ref screen, charsToCopy);
        }

        public StatusCode GetStringWithAttribs(int row, int column, ref String screen, int charsToCopy)
        {
            return hllapi.GetStringWithAttribs(new ScreenPosition(row, column), ref screen, charsToCopy);
        }

        public StatusCode SetString(int row, int column, String text)
        {
            return hllapi.SetString(new ScreenPosition(row, column), text);
        }

        public StatusCode Search(ref int row, ref int column, String searchText)
        {
            // AtRowColumn carries row and column through a ScreenPosition into the search callback
            // and back out again. In the tests, a search for PASSWORD that starts from 1, 1 leaves
            // them at 3, 19.
            return QWS3270.AtRowColumn(ref row, ref column, (ref ScreenPosition position) => hllapi.Search(ref position, searchText));
        }

        public StatusCode GetScreenSize(ref int rows, ref int columns)
        {
            return hllapi.GetSize(ref rows, ref columns);
        }
    }
}
