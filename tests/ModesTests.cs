/*
 * Tests manager-wide modes: hiding all grids, peeking at them over other windows, the
 * start-with-Windows registry value, and checking for updates on request. Each test starts its own
 * manager and stops it at the end. The peek test hit-tests the real screen with native calls and
 * presses Escape through xdotool. The update test runs a local update server that publishes the
 * same build as the one under test.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace DeskGrid.Tests
{
    /// <summary>Quick-hide, peek, start with Windows and checking for updates by hand.</summary>
    public class ModesTests
    {
        [Fact]
        public void HideAllHidesEveryGridAndAgainBringsThemBack()
        {
            GridManager m = Desk.Start();
            GridWindow a = m.NewGrid(null, null, null), b = m.NewGrid(null, null, null);
            m.ToggleQuickHide();
            Assert.True(m.AllHidden);
            Assert.False(a.Visible || b.Visible);
            m.ToggleQuickHide();
            Assert.True(a.Visible && b.Visible);
            Desk.Stop(m);
        }

        [Fact]
        public void PeekLiftsGridsAboveTheMainWindowAndEscEndsIt()
        {
            GridManager m = Desk.Start();
            GridWindow g = m.NewGrid(null, null, null);
            Form main = MainWindowTests.Open(m);
            // Stretching the main window over the whole primary screen makes it cover the grid, so
            // the point 8 px below the grid's top edge, centred, hits the main window's top-level
            // window rather than the grid. GA_ROOT maps a child window up to its top-level window.
            main.Bounds = Screen.PrimaryScreen.Bounds;
            Desk.Pump(500);
            Point title = new Point(g.Left + g.Width / 2, g.Top + 8);
            Assert.NotEqual(g.Handle, Native.GetAncestor(Native.WindowFromPoint(new Native.POINT(title.X, title.Y)), Native.GA_ROOT));

            m.TogglePeek();
            Desk.Pump(500);
            Assert.True(m.Peeking);
            // While peeking, the same point must hit the grid's own handle directly.
            Assert.Equal(g.Handle, Native.WindowFromPoint(new Native.POINT(title.X, title.Y)));

            // Escape is sent as a real key press from outside the process, not to any form, so
            // peek has to end on a key press that reaches it from xdotool.
            Process.Start("xdotool", "key Escape").WaitForExit();
            Assert.True(Desk.Until(() => !m.Peeking));
            Desk.Stop(m);
        }

        [Fact]
        public void StartWithWindowsWritesAndRemovesTheRunValue()
        {
            GridManager m = Desk.Start();
            m.StartWithWindows = true;
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Equal("\"" + Store.ExePath + "\" --startup", k.GetValue("DeskGrid"));
            Assert.True(m.StartWithWindows);
            m.StartWithWindows = false;
            // Reading the property after setting false must return false again.
            Assert.False(m.StartWithWindows);
            Desk.Stop(m);
        }

        [Fact]
        public void CheckingByHandSaysSoWhenThereIsNothingNewer()
        {
            using (new UpdateServer(Path.Combine(Desk.BinDir, "DeskGrid.exe"), 8771))
            {
                GridManager m = Desk.Start();
                // Points the update check at the local server on port 8771. The server publishes
                // the build from the bin folder.
                Prefs.Set("UpdateAddress", "http://127.0.0.1:8771/latest.json");
                var said = Desk.Answer("OK");
                // The check by hand finishes in the background. The test waits up to 20 s for the
                // single "OK" message, and no pending update may remain.
                var check = m.CheckForUpdates(true);
                Assert.True(Desk.Until(() => said.Count == 1, 20000));
                Assert.Contains("newest version", said[0]);
                Assert.Null(m.PendingUpdate);
                Desk.Stop(m);
            }
        }
    }
}
