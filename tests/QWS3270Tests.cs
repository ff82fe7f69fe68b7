/*
 * Exercises QWS3270 and its Application, Session, Screen, Window, cursor, field and FileTransfer
 * members against an Emulator on session A. That emulator shows the Logon screen and, after Enter,
 * the Ready screen. xUnit builds a new instance for each test, so each test starts its own
 * emulator in the field initializer and connects to A in the constructor. Dispose then disconnects
 * before the process is killed. Tests that need another session start a further Emulator by
 * argument, which shows up as B.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

namespace TorroTo.Emulation.Tests
{
    /// <summary>
    /// The main object and its parts, used against the stand-in emulator on session A.
    /// </summary>
    public class QWS3270Tests : IDisposable
    {
        /// <summary>
        /// Row 1 a protected field; row 3 two unprotected fields of 8, at columns 10 and 29.
        /// </summary>
        private const string Logon = "]WELCOME TO TEST HOST\n\n]USERID:[        ]PASSWORD:[        ]\n";
        /// <summary>
        /// In these screen texts, ] marks a protected field attribute and [ an unprotected one, and
        /// each takes a screen position. So READY sits on row 1 from column 2, and the attributes
        /// read back as 0xE0 and 0xC0.
        /// </summary>
        private const string Ready = "]READY\n";

        /// <summary>
        /// Field initializers run before the constructor body, so the emulator is up when Connect
        /// runs.
        /// </summary>
        private readonly Emulator emulator = new Emulator('A', Logon, Ready);
        private readonly QWS3270 qws = new QWS3270();

        public QWS3270Tests()
        {
            Assert.Equal(StatusCode.Ok, qws.Session.Connect("A"));
        }

        public void Dispose()
        {
            qws.Session.Disconnect();
            emulator.Dispose();
        }

        [Fact]
        public void MainObjectIsCreatableAndHasItsParts()
        {
            // Created through the parameterless constructor; only Screen is checked to be the same
            // object on every read.
            IQWS3270 created = (IQWS3270)Activator.CreateInstance(typeof(QWS3270));

            Assert.NotNull(created.Application);
            Assert.NotNull(created.Window);
            Assert.NotNull(created.Field);
            Assert.NotNull(created.Cursor);
            Assert.NotNull(created.FileTransfer);
            Assert.NotNull(created.Session);
            Assert.Same(created.Screen, created.Screen);
        }

        [Fact]
        public void GetSessionsListsRunningSessionsWithScreenSize()
        {
            // Started with -z and a name instead of a script, this emulator becomes session B.
            using (new Emulator("-zSECOND"))
            {
                string sessions = null;
                int count;
                Assert.Equal(StatusCode.Ok, qws.Application.GetSessions(ref sessions, out count));
                Assert.Equal(2, count);
                // Each entry takes 12 characters, the short name followed by the long name, so B's
                // entry begins at index 12.
                Assert.Equal("Atesthost", sessions.Substring(0, 9));
                Assert.Equal("BSECOND", sessions.Substring(12, 7));

                Assert.Equal(new[] { 'A', 'B' }, qws.Application.GetSessions().Select(s => s.ID));
                Assert.All(qws.Application.GetSessions(), s => Assert.Equal(24 * 80, s.ScreenSize));

                ISessionInfoCollection collection = qws.Application.SessionsInfoCollection;
                Assert.Equal(2, collection.Count);
                Assert.Equal(new[] { 'A', 'B' }, collection.Cast<ISessionInfo>().Select(s => s.ID));
            }
        }

        [Fact]
        public void StartReplacesAUsedIdAndCloseKnowsOnlyRecordedSessions()
        {
            // A program that stays up a moment and opens no session. Process.WaitForInputIdle is
            // a Windows call; under Mono it answers false for a running process, so Start ends in
            // UnknownError once the program started.
            string program = Path.Combine(Emulator.Directory, "idle");
            File.WriteAllText(program, "#!/bin/sh\nexec sleep 1\n");
            Process.Start("chmod", "+x " + program).WaitForExit();

            char id = 'A';
            // A is held by the emulator, so Start takes the next free ID and writes B back through
            // id.
            Assert.Equal(StatusCode.UnknownError, qws.Application.Start(program, "host", ref id));
            Assert.Equal('B', id);

            string stringId = "A";
            Assert.Equal(StatusCode.UnknownError, qws.Application.Start(program, "host", ref stringId, 0, null, null));
            Assert.Equal("B", stringId);

            stringId = "";
            // An empty string holds no ID and is refused with InvalidPsId.
            Assert.Equal(StatusCode.InvalidPsId, qws.Application.Start(program, "host", ref stringId, 0, null, null));
            Assert.Equal(StatusCode.UnknownError, qws.Application.StartSession(program, "name"));

            // B was chosen but its start failed, so Close has no record of it.
            Assert.Equal(StatusCode.InvalidPsId, qws.Application.Close("B"));
        }

        [Fact]
        public void StartAnswersTooManySessionsWhenAllIdsAreUsed()
        {
            // Together with A, these 25 emulators take all 26 letters from A to Z.
            var others = Enumerable.Range(0, 25).Select(i => new Emulator("-zOTHER")).ToList();
            try
            {
                char id = 'A';
                Assert.Equal(StatusCode.TooManySessions, qws.Application.Start("/bin/true", "host", ref id));
                // With no ID free, the answer is TooManySessions and id comes back as a space.
                Assert.Equal(' ', id);
            }
            finally
            {
                // Runs even when an assertion fails, so the 25 processes do not outlive the test.
                others.ForEach(e => e.Dispose());
            }
        }

        [Fact]
        public void SetSessionOptionsSetsSearchFromPosition()
        {
            // length goes in as the option name's length (8 for SRCHFROM) and comes back as 1 on
            // success, or 0 for an unknown option.
            int length = 8;
            Assert.Equal(StatusCode.Ok, qws.Application.SetSessionOptions("SRCHFROM", ref length));
            Assert.Equal(1, length);
            int row = 3;
            int column = 2;
            // With SRCHFROM, the search starts at row 3, column 2, which is after WELCOME on row
            // 1. So WELCOME is not found, and row and column stay 3, 2.
            Assert.Equal(StatusCode.NotFound, qws.Screen.Search(ref row, ref column, "WELCOME"));

            length = 7;
            Assert.Equal(StatusCode.Ok, qws.Application.SetSessionOptions("SRCHALL", ref length));
            Assert.Equal(StatusCode.Ok, qws.Screen.Search(ref row, ref column, "WELCOME"));
            Assert.Equal(1, row);

            length = 9;
            Assert.Equal(StatusCode.ParameterError, qws.Application.SetSessionOptions("NOSUCHOPT", ref length));
            Assert.Equal(0, length);
        }

        [Fact]
        public void ConnectSetsTheForegroundSessionAndDisconnectClearsIt()
        {
            // The constructor's Connect made A the foreground session; Disconnect resets it to a
            // space.
            Assert.Equal('A', qws.ForegroundSession);
            Assert.Equal("A", qws.ForegroundSessionString);
            Assert.Equal(StatusCode.Ok, qws.Session.Disconnect());
            Assert.Equal(' ', qws.ForegroundSession);

            Assert.Equal(StatusCode.NotConnected, qws.Session.Connect('Q'));
            // A double cannot be turned into an ID byte, so Session.ToSessionId throws; an int is
            // taken as a character code, so 65 is A.
            Assert.Throws<InvalidOleVariantTypeException>(() => qws.Session.Connect(1.5));
            Assert.Equal(StatusCode.Ok, qws.Session.Connect(65));
            Assert.Equal('A', qws.ForegroundSession);
        }

        [Fact]
        public void SendKeysTypesTabsAndSendsAidKeys()
        {
            // @T tabs to the next unprotected field and @@ types a single @. So ALICE lands at 3,
            // 10 and S@CRET at 3, 29.
            Assert.Equal(StatusCode.Ok, qws.Session.SendKeys("ALICE@TS@@CRET"));
            string text = null;
            qws.Screen.GetString(3, 10, ref text, 27);
            // The 27 positions are columns 10 to 36: ALICE and three blanks, then the attribute at
            // 18 read as a blank, then PASSWORD: at 19 to 27, then the attribute at 28, then
            // S@CRET and two blanks.
            Assert.Equal("ALICE    PASSWORD: S@CRET  ", text);

            // @E sends Enter, and until the host answers, further keys get
            // PresentationSpaceIsBusy.
            Assert.Equal(StatusCode.Ok, qws.Session.SendKeys("@E"));
            Assert.Equal(StatusCode.PresentationSpaceIsBusy, qws.Session.SendKeys("X"));
            Assert.Equal(StatusCode.Ok, qws.Session.WaitForKeyboardUnlocked());
            qws.Screen.GetString(1, 2, ref text, 5);
            Assert.Equal("READY", text);
        }

        [Fact]
        public void TypingIntoAProtectedFieldLocksTheKeyboardUntilReset()
        {
            // Column 5 of row 1 lies inside the protected WELCOME field. Once typing there locks
            // the keyboard, only @R unlocks it.
            qws.SetCursorPosition(1, 5);
            Assert.Equal(StatusCode.KeyboardLocked, qws.Session.SendKeys("X"));
            Assert.Equal(StatusCode.KeyboardLocked, qws.Session.TestForKeyboardUnlocked());
            Assert.Equal(StatusCode.KeyboardLocked, qws.Session.SendKeys("Y"));
            Assert.Equal(StatusCode.Ok, qws.Session.SendKeys("@R"));
            Assert.Equal(StatusCode.Ok, qws.Session.TestForKeyboardUnlocked());
            Assert.Equal(StatusCode.ParameterError, qws.Session.SendKeys("@Z"));
        }

        [Fact]
        public void WaitsEndWithTheHostsAnswer()
        {
            qws.Session.SendKeys("@E");
            Assert.Equal(StatusCode.PresentationSpaceIsBusy, qws.Session.TestForKeyboardUnlocked());
            // The wait ends with HostUpdated when the host's answer arrives; a wait of 0 seconds
            // throws instead.
            Assert.Equal(StatusCode.HostUpdated, qws.Session.WaitForUpdate("A", 5));
            Assert.Equal(StatusCode.Ok, qws.Session.TestForKeyboardUnlocked());
            Assert.Throws<ArgumentOutOfRangeException>(() => qws.Session.WaitForUpdate("A", 0));

            qws.Session.SendKeys("@E");
            Assert.Equal(StatusCode.Ok, qws.WaitForString("READY", 5));
            Assert.Equal(StatusCode.NotFound, qws.WaitForString("WELCOME", 1));
        }

        [Fact]
        public void ScreenIsReadWithAndWithoutAttributes()
        {
            byte[] attributed;
            Assert.Equal(StatusCode.Ok, qws.Screen.GetScreenWithAttribs(out attributed));
            // There are two bytes per position, character then attribute, so the length is 2 *
            // 1920 = 3840. The attribute position itself reads as a blank.
            Assert.Equal(2 * 24 * 80, attributed.Length);
            Assert.Equal(new byte[] { (byte)' ', 0xE0, (byte)'W', 0xE0 }, attributed.Take(4));

            string screen = null;
            Assert.Equal(StatusCode.Ok, qws.Screen.GetScreen(ref screen));
            Assert.Equal(24 * 80, screen.Length);
            Assert.StartsWith(" WELCOME TO TEST HOST ", screen);

            string text = null;
            // Two positions give four characters, and each attribute byte 0xC0 comes back as the
            // character U+00C0. Column 9 is the attribute and column 10 is the blank field.
            Assert.Equal(StatusCode.Ok, qws.Screen.GetStringWithAttribs(3, 9, ref text, 2));
            Assert.Equal(" \u00C0 \u00C0", text);
            int rows = 0;
            int columns = 0;
            Assert.Equal(StatusCode.Ok, qws.Screen.GetScreenSize(ref rows, ref columns));
            Assert.Equal(new[] { 24, 80 }, new[] { rows, columns });

            // Row 25 is past the 24 rows and is answered with NotConnected. After Disconnect,
            // every read is answered with NotConnected too.
            Assert.Equal(StatusCode.NotConnected, qws.Screen.GetString(25, 1, ref text, 1));
            qws.Session.Disconnect();
            Assert.Equal(StatusCode.NotConnected, qws.Screen.GetString(1, 1, ref text, 1));
            Assert.Equal(StatusCode.NotConnected, qws.Screen.GetScreenSize(ref rows, ref columns));
        }

        [Fact]
        public void SetStringWritesOnlyUnprotectedPositions()
        {
            Assert.Equal(StatusCode.Ok, qws.Screen.SetString(3, 10, "BOB"));
            string text = null;
            qws.Screen.GetString(3, 10, ref text, 3);
            Assert.Equal("BOB", text);

            // Columns 15 to 22 run over the protected attribute at column 18 and the PASSWORD:
            // label, so the write is refused.
            Assert.Equal(StatusCode.KeyboardLocked, qws.Screen.SetString(3, 15, "CAROLINE"));
        }

        [Fact]
        public void SearchFindsTextAndSetsRowAndColumn()
        {
            int row = 1;
            int column = 1;
            Assert.Equal(StatusCode.Ok, qws.Screen.Search(ref row, ref column, "PASSWORD"));
            Assert.Equal(new[] { 3, 19 }, new[] { row, column });
            Assert.Equal(StatusCode.NotFound, qws.Screen.Search(ref row, ref column, "NOWHERE"));
        }

        [Fact]
        public void CursorIsMovedAndRead()
        {
            Assert.Equal(3, qws.CursorPosition.Row);
            Assert.Equal(StatusCode.Ok, qws.Cursor.Set(new ScreenPosition(5, 7)));
            ScreenPosition position;
            Assert.Equal(StatusCode.Ok, qws.Cursor.Get(out position));
            Assert.Equal(new[] { 5, 7 }, new[] { position.Row, position.Column });

            qws.CursorPosition = new ScreenPosition(24, 80);
            int row;
            int column;
            Assert.Equal(StatusCode.Ok, qws.GetCursorPosition(out row, out column));
            Assert.Equal(new[] { 24, 80 }, new[] { row, column });
            // Column 81 is past the 80 columns and is answered with NotConnected.
            Assert.Equal(StatusCode.NotConnected, qws.SetCursorPosition(1, 81));
        }

        [Fact]
        public void FieldsAreFoundByTypeAndDirection()
        {
            int length = 0;
            // Column 12 is inside the USERID field, which covers columns 10 to 17. So its length
            // is 8, and its position is column 10, the first column after its attribute.
            Assert.Equal(StatusCode.Ok, qws.FieldLength(3, 12, ref length));
            Assert.Equal(8, length);
            int row = 3;
            int column = 12;
            Assert.Equal(StatusCode.Ok, qws.FieldPosition(ref row, ref column));
            Assert.Equal(new[] { 3, 10 }, new[] { row, column });

            Assert.Equal(StatusCode.Ok, qws.NextFieldPosition(ref row, ref column, FieldType.Unprotected));
            Assert.Equal(new[] { 3, 29 }, new[] { row, column });
            // DontCare takes the next field of any kind, here the protected PASSWORD: label at
            // columns 19 to 27, which is 9 long.
            Assert.Equal(StatusCode.Ok, qws.NextFieldLength(3, 10, ref length, FieldType.DontCare));
            Assert.Equal(9, length);
            // From 3, 29 the previous protected field is the label at column 19, and the previous
            // unprotected field is USERID, which is 8 long.
            Assert.Equal(StatusCode.Ok, qws.PreviousFieldPosition(ref row, ref column, FieldType.Protected));
            Assert.Equal(new[] { 3, 19 }, new[] { row, column });
            Assert.Equal(StatusCode.Ok, qws.PreviousFieldLength(3, 29, ref length, FieldType.Unprotected));
            Assert.Equal(8, length);

            byte attribute = 0;
            Assert.Equal(StatusCode.Ok, qws.FieldAttribute(3, 10, ref attribute));
            Assert.Equal(0xC0, attribute);
            Assert.Equal(StatusCode.Ok, qws.FieldAttribute(1, 5, ref attribute));
            Assert.Equal(0xE0, attribute);
        }

        [Fact]
        public void FieldTextIsSetReadAndSearched()
        {
            // Column 33 lies inside the field at 29 to 36, and the text is written from the
            // field's start. So reading 8 characters from 29 gives SECRET and two blanks.
            Assert.Equal(StatusCode.Ok, qws.FieldTextSet(3, 33, "SECRET"));
            string text = null;
            Assert.Equal(StatusCode.Ok, qws.FieldTextGet(3, 29, ref text, 8));
            Assert.Equal("SECRET  ", text);
            // Asking for fewer characters than the field holds returns the first 3 with
            // DataTruncated.
            Assert.Equal(StatusCode.DataTruncated, qws.FieldTextGet(3, 29, ref text, 3));
            Assert.Equal("SEC", text);

            int row = 3;
            int column = 36;
            // The search stays within the field that holds column 36. SECRET starts at column 29,
            // so RET is found at 32.
            Assert.Equal(StatusCode.Ok, qws.FieldSearch(ref row, ref column, "RET"));
            Assert.Equal(new[] { 3, 32 }, new[] { row, column });

            Assert.Equal(StatusCode.DataTruncated, qws.FieldTextSet(3, 10, "LONGER THAN 8"));
            Assert.Equal(StatusCode.KeyboardLocked, qws.FieldTextSet(1, 2, "X"));
        }

        [Fact]
        public void UnformattedScreenHasNoFieldsAndEndsAtItsLastPosition()
        {
            using (new Emulator("-zPLAIN"))
            {
                qws.Session.Connect("B");
                // From 24, 79 only two positions remain before the end of the screen, so XYZ is
                // truncated.
                Assert.Equal(StatusCode.DataTruncated, qws.Screen.SetString(24, 79, "XYZ"));
                int length = 0;
                // An unformatted screen has no field attributes, so field queries answer NotFound.
                Assert.Equal(StatusCode.NotFound, qws.FieldLength(1, 1, ref length));
                int row = 1;
                int column = 1;
                Assert.Equal(StatusCode.NotFound, qws.NextFieldPosition(ref row, ref column, FieldType.DontCare));
            }
        }

        [Fact]
        public void SendThenReceiveGivesTheSameBytes()
        {
            string sent = Path.Combine(Emulator.Directory, "sent");
            string received = Path.Combine(Emulator.Directory, "received");
            // Includes 0, 0xFF and a newline (10), so the comparison covers bytes that a text
            // round trip could alter.
            byte[] bytes = { 0, 1, 2, 0xC0, 0xFF, 10 };
            File.WriteAllBytes(sent, bytes);

            Assert.Equal(StatusCode.FileTransferComplete, qws.FileTransfer.Send(sent + " A:DATA ASCII"));
            Assert.Equal(StatusCode.FileTransferComplete, qws.FileTransfer.Receive(received + " A:DATA"));
            Assert.Equal(bytes, File.ReadAllBytes(received));

            // A command with no host file part is a ParameterError, and a host file that does not
            // exist gives SystemError.
            Assert.Equal(StatusCode.ParameterError, qws.FileTransfer.Send(sent));
            Assert.Equal(StatusCode.SystemError, qws.FileTransfer.Receive(received + " A:NOSUCHFILE"));
        }

        [Fact]
        public void WindowStatusCoordinatesAndTitleAreSetAndRead()
        {
            // 0x000F asks for Show, ZOrder, Move and Size at 10, 20 with a size of 300 by 200 and
            // z-order 1 (Back). Only the Show bit is read back.
            Assert.Equal(StatusCode.Ok, qws.Window.SetStatus("A", 0x0008 | 0x0004 | 0x0002 | 0x0001, 10, 20, 300, 200, 1));
            int status = 0, x = 0, y = 0, width = 0, height = 0, zorder = 0;
            Assert.Equal(StatusCode.Ok, qws.Window.GetStatus("A", ref status, ref x, ref y, ref width, ref height, ref zorder));
            Assert.Equal(new[] { 0x0008, 10, 20, 300, 200, 1 }, new[] { status, x, y, width, height, zorder });
            Assert.Equal("window A status: 0x0008 z-order 1", emulator.ReadLine());

            Assert.Equal(StatusCode.Ok, qws.Window.SetCoordinates("A", 0, 0, 640, 480));
            Assert.Equal(StatusCode.Ok, qws.Window.GetCoordinates("A", ref x, ref y, ref width, ref height));
            // The position stays at 10, 20 while the size becomes 640 by 480.
            Assert.Equal(new[] { 10, 20, 640, 480 }, new[] { x, y, width, height });
            Assert.Equal(640, qws.Window.Coordinates.Cx);
            Assert.Equal(ZOrder.Back, qws.Window.Status.Order);

            Assert.Equal(StatusCode.Ok, qws.Window.SetName("A", "Payroll"));
            Assert.Contains("window A title: Payroll", new[] { emulator.ReadLine(), emulator.ReadLine(), emulator.ReadLine() });

            Assert.Equal(StatusCode.NotConnected, qws.Window.SetName("Q", "None"));
        }

        [Fact]
        public void PositionsConvertToRowsAndColumnsAndBack()
        {
            int position;
            Assert.True(qws.RowColumnToPosition(3, 10, "A", out position));
            // Positions count from 1, row by row: (3 - 1) * 80 + 10 = 170.
            Assert.Equal(170, position);
            int row;
            int column;
            // Converting back: (170 - 1) / 80 = 2 full rows gives row 3, and 169 % 80 + 1 = 10
            // gives column 10.
            Assert.True(qws.PositionToRowColumn(170, 'A', out row, out column));
            Assert.Equal(new[] { 3, 10 }, new[] { row, column });
            Assert.Equal(10, qws.PositionToCursor("A", 170).Column);
            int rows;
            int columns;
            Assert.True(qws.GetSessionSize("A", out rows, out columns));
            Assert.Equal(new[] { 24, 80 }, new[] { rows, columns });

            Assert.False(qws.RowColumnToPosition(25, 1, "A", out position));
            // 1921 is one past the last position, 1920. These helpers answer false, even for 1.5,
            // where Connect throws.
            Assert.False(qws.PositionToRowColumn(24 * 80 + 1, "A", out row, out column));
            Assert.False(qws.GetSessionSize("Q", out rows, out columns));
            Assert.False(qws.GetSessionSize(1.5, out rows, out columns));
        }

        [Fact]
        public void ErrorToStringDescribesKnownAndUnknownCodes()
        {
            // A known code gets its text, since 5 is StatusCode.KeyboardLocked, and any other
            // number is reported with its value.
            Assert.Equal("Keyboard locked", qws.ErrorToString(5));
            Assert.Equal("Unknown status code 999", qws.ErrorToString(999));
        }
    }
}
