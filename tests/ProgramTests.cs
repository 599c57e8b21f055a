/*
 * Runs the built program as separate processes, each from a copy in its own temporary folder with
 * its own home folder from Desk.Home, and checks single-instance behaviour, the exit message and
 * self-update. A process is identified by whether its command line, read from /proc, contains the
 * path of that test's copy. Kill runs in finally blocks so copies are stopped even when an assert
 * fails. Sha compares files byte for byte through their SHA-256 hashes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace DeskGrid.Tests
{
    /// <summary>The program itself, started with mono as the README starts it: one copy only, exiting, and updating itself.</summary>
    public class ProgramTests
    {
        /// <summary>
        /// Returns the hash as dash-separated hex. It is only compared for equality.
        /// </summary>
        static string Sha(string file)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file)));
        }

        /// <summary>A copy of the built program in a folder of its own, so that an update may replace it.</summary>
        static string CopyOfProgram()
        {
            // An eight-character random suffix gives each test its own folder, so tests do not
            // share or replace each other's copy.
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "deskgrid-app-" + Guid.NewGuid().ToString("N").Substring(0, 8))).FullName;
            // Copies the executable together with its config, the native stub library and the
            // VisualBasic assembly from the bin folder.
            foreach (string f in new[] { "DeskGrid.exe", "DeskGrid.exe.config", "libdeskstub.so", "Microsoft.VisualBasic.dll" })
                File.Copy(Path.Combine(Desk.BinDir, f), Path.Combine(dir, f));
            return Path.Combine(dir, "DeskGrid.exe");
        }

        static void Kill(string exe)
        {
            // Only processes whose command line names this copy are killed. Exceptions are
            // swallowed for processes that exit or cannot be stopped in the meantime.
            foreach (Process p in Process.GetProcesses().Where(p => CommandLine(p).Contains(exe)))
                try { p.Kill(); p.WaitForExit(10000); }
                catch { }
        }

        static string CommandLine(Process p)
        {
            // The command line comes back with its arguments separated by NUL characters, which
            // Contains searches as plain text. A process that has vanished gives "".
            try { return File.ReadAllText("/proc/" + p.Id + "/cmdline"); }
            catch { return ""; }
        }

        [Fact]
        public void ASecondStartShowsTheFirstCopysWindowAndExitEndsIt()
        {
            string exe = CopyOfProgram(), home = Desk.Home("UpdateAddress=http://127.0.0.1:1/latest.json");
            Process first = Desk.Run(exe, home, "--startup");
            try
            {
                IntPtr msg = IntPtr.Zero;
                // Started with --startup, the first copy must create its message window, found by
                // caption, within 30 s, but must not show the main window titled with the version.
                Assert.True(Desk.Until(() => (msg = Native.FindWindow(null, MessageWindow.Caption)) != IntPtr.Zero, 30000));
                Assert.Equal(IntPtr.Zero, Native.FindWindow(null, "DeskGrid " + AppInfo.Version));

                // A second start with no arguments must exit on its own. Afterwards the main
                // window appears, and the first copy keeps running.
                Process second = Desk.Run(exe, home, "");
                Assert.True(second.WaitForExit(30000));
                Assert.True(Desk.Until(() => Native.FindWindow(null, "DeskGrid " + AppInfo.Version) != IntPtr.Zero, 30000));
                Assert.False(first.HasExited);

                // Posting WM_EXITAPP to the first copy's message window must make that copy exit.
                Native.PostMessage(msg, MessageWindow.WM_EXITAPP, IntPtr.Zero, IntPtr.Zero);
                Assert.True(first.WaitForExit(30000));
            }
            finally { Kill(exe); }
        }

        [Fact]
        public void ANewerBuildIsInstalledAndStartedWhenItsFingerprintMatches()
        {
            string newer = Path.Combine(Desk.BinDir, "newer", "DeskGrid.exe");
            using (new UpdateServer(newer, 8772))
            {
                string exe = CopyOfProgram(), home = Desk.Home("UpdateAddress=http://127.0.0.1:8772/latest.json", "AutoUpdate=1");
                try
                {
                    Desk.Run(exe, home, "--startup");
                    // Waits up to 60 s for the copy's file to become identical to the newer build.
                    // File.Exists covers the moment while the file is being replaced.
                    Assert.True(Desk.Until(() => File.Exists(exe) && Sha(exe) == Sha(newer), 60000));
                    // The installed build must then be running from the same path with --updated
                    // on its command line.
                    Assert.True(Desk.Until(() => Process.GetProcesses().Any(p => CommandLine(p).Contains(exe) && CommandLine(p).Contains("--updated")), 30000));
                }
                finally { Kill(exe); }
            }
        }

        [Fact]
        public void ABuildWhoseFingerprintDoesNotMatchIsNotInstalled()
        {
            // The final true makes the server advertise a fingerprint that does not match the
            // build it serves.
            using (new UpdateServer(Path.Combine(Desk.BinDir, "newer", "DeskGrid.exe"), 8773, true))
            {
                string exe = CopyOfProgram(), home = Desk.Home("UpdateAddress=http://127.0.0.1:8773/latest.json", "AutoUpdate=1");
                string before = Sha(exe);
                try
                {
                    Process p = Desk.Run(exe, home, "--startup");
                    // After 15 s the copy must still be running, its file unchanged, and with no
                    // DeskGrid.new left beside it.
                    Desk.Pump(15000);
                    Assert.False(p.HasExited);
                    Assert.Equal(before, Sha(exe));
                    Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(exe), "DeskGrid.new")));
                }
                finally { Kill(exe); }
            }
        }
    }
}
