/*
 * Checks the arguments that Hllapi.Start rejects and the script file that WriteScriptFile writes,
 * with no emulator running.
 */
using System;
using System.IO;
using TorroTo.Emulation.Scripting;
using Xunit;

namespace TorroTo.Emulation.Tests
{
    /// <summary>
    /// Hllapi's rules that need no emulator.
    /// </summary>
    public class HllapiTests
    {
        private readonly Hllapi.Hllapi hllapi = new Hllapi.Hllapi();

        [Fact]
        public void StartChecksItsArgumentsBeforeStartingAnything()
        {
            // The test assembly is an existing file, so the last call can fail only on its ID: a
            // lowercase 'a' gives InvalidPsId.
            string program = typeof(HllapiTests).Assembly.Location;
            char id = 'A';
            Assert.Throws<ArgumentException>(() => hllapi.Start("", "host", ref id, 23, null, null));
            Assert.Throws<ArgumentException>(() => hllapi.Start(program, null, ref id, 23, null, null));
            Assert.Throws<FileNotFoundException>(() => hllapi.Start("/no/such/emulator", "host", ref id, 23, null, null));
            id = 'a';
            Assert.Equal(StatusCode.InvalidPsId, hllapi.Start(program, "host", ref id, 23, null, null));
        }

        [Fact]
        public void WriteScriptFileWritesTheSessionAndLeavesBlankSettingsOut()
        {
            string file = Path.GetTempFileName();
            // Host and terminal are trimmed, and the lines come in a fixed order with connect
            // last.
            Assert.True(hllapi.WriteScriptFile(new ScriptInfo(file, " mainframe ", 'C', 992, " IBM-3278-2 ", "LU01")));
            Assert.Equal(new[] { "hllapisessionid C", "port 992", "terminal IBM-3278-2", "luname LU01", "connect mainframe" },
                File.ReadAllLines(file));

            // A terminal of only spaces and a null LU name each produce no line at all.
            Assert.True(hllapi.WriteScriptFile(new ScriptInfo(file, "host", 'D', 23, " ", null)));
            Assert.Equal(new[] { "hllapisessionid D", "port 23", "connect host" }, File.ReadAllLines(file));
            File.Delete(file);
        }
    }
}
