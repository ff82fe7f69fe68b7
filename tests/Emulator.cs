using System;
using System.Diagnostics;
using System.IO;
using TorroTo.Emulation.Scripting;
using Xunit;

// HLLAPI has one connection a process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorroTo.Emulation.Tests
{
    /// <summary>
    /// Runs the stand-in emulator (stubs/hllapi) on one session, started as Hllapi.Start starts an
    /// emulator: with -s and the script that WriteScriptFile writes. Its screens are given as text.
    /// </summary>
    internal sealed class Emulator : IDisposable
    {
        internal static readonly string Program = Path.GetFullPath(
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/hllapi/emulator"));

        internal static readonly string Directory = Path.Combine(Path.GetTempPath(), "hllapi-tests");

        private readonly Process process;

        /// <summary>
        /// Sessions of earlier runs go, so that no reused process ID brings one back.
        /// </summary>
        static Emulator()
        {
            if (System.IO.Directory.Exists(Directory))
            {
                System.IO.Directory.Delete(Directory, true);
            }

            System.IO.Directory.CreateDirectory(Directory);
            Environment.SetEnvironmentVariable("HLLAPI_DIR", Directory);
        }

        internal Emulator(char id, params string[] screens) : this("-s" + Script(id), screens)
        {
        }

        internal Emulator(string argument, params string[] screens)
        {
            ProcessStartInfo start = new ProcessStartInfo(Program, argument);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            for (int i = 0; i < screens.Length; i++)
            {
                string file = Path.Combine(Directory, "screen" + i);
                File.WriteAllText(file, screens[i]);
                start.EnvironmentVariables["HLLAPI_SCREENS"] += file + ":";
            }

            process = Process.Start(start);
            Assert.StartsWith("session", ReadLine());
        }

        /// <summary>
        /// The next line the emulator prints, null when none comes within two seconds.
        /// </summary>
        internal string ReadLine()
        {
            var line = process.StandardOutput.ReadLineAsync();
            return line.Wait(2000) ? line.Result : null;
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }

        private static string Script(char id)
        {
            string script = Path.Combine(Directory, "script");
            Assert.True(new Hllapi.Hllapi().WriteScriptFile(new ScriptInfo(script, "testhost", id, 23, null, null)));
            return script;
        }
    }
}
