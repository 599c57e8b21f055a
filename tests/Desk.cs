using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace DeskGrid.Tests
{
    /// <summary>Test helpers: a fresh desktop and settings folder, a running GridManager, waiting on the window system, and answering dialogs.</summary>
    static class Desk
    {
        public static string BinDir => Path.GetDirectoryName(typeof(GridManager).Assembly.Location);

        /// <summary>Empties the desktop and DeskGrid's settings, then starts DeskGrid's manager as the program does (without its window).</summary>
        static readonly List<GridManager> sRunning = new List<GridManager>();

        public static GridManager Start(bool fresh = true)
        {
            foreach (GridManager left in sRunning.ToList())
                Stop(left);     // left running by a test that failed
            if (fresh)
                foreach (string dir in new[] { Store.Desktop, Store.AppDataDir })
                {
                    // With fresh set, the desktop and settings folders both start empty. With
                    // fresh false, both are kept, which is how tests act out a restart.
                    if (Directory.Exists(dir)) Directory.Delete(dir, true);
                    Directory.CreateDirectory(dir);
                }
            GridManager m = new GridManager();
            m.Start(false, false);
            sRunning.Add(m);
            // Gives the window system time to create and show the grids before a test probes them.
            Pump(300);
            return m;
        }

        public static string Put(string name, string text = "x")
        {
            string p = Path.Combine(Store.Desktop, name);
            File.WriteAllText(p, text);
            return p;
        }

        public static void Pump(int ms)
        {
            DateTime until = DateTime.Now.AddMilliseconds(ms);
            // DoEvents keeps WinForms messages, timers and painting flowing while waiting.
            // Thread.Sleep alone would block them on this thread.
            while (DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(20); }
        }

        public static bool Until(Func<bool> ok, int ms = 10000)
        {
            DateTime until = DateTime.Now.AddMilliseconds(ms);
            // The condition is checked before any pumping, so a condition already true returns at
            // once. On timeout this returns false rather than throwing, so callers wrap it in
            // Assert.True.
            while (!ok())
            {
                if (DateTime.Now > until) return false;
                Application.DoEvents();
                Thread.Sleep(30);
            }
            return true;
        }

        /// <summary>Runs <paramref name="answer"/> on the next shown form that <paramref name="which"/> accepts (a dialog a modal call is waiting on).</summary>
        public static void When(Func<Form, bool> which, Action<Form> answer)
        {
            // A WinForms timer ticks from the message loop, so it still fires while a modal dialog
            // runs its own loop and the call that opened it has not returned.
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 100 };
            t.Tick += delegate
            {
                Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Visible && which(x));
                if (f == null) return;
                // Stopped and disposed before answer runs, so each When answers exactly one form.
                // A When registered inside answer then waits for the next form.
                t.Stop();
                t.Dispose();
                answer(f);
            };
            t.Start();
        }

        /// <summary>
        /// Matching by type name also catches Mono's own message box class.
        /// </summary>
        public static bool IsMessageBox(Form f) { return f.GetType().Name.Contains("MessageBox"); }

        /// <summary>Answers the next message box with the button that has this text; returns a list that receives the answered box's text.</summary>
        public static List<string> Answer(string button)
        {
            List<string> seen = new List<string>();
            When(IsMessageBox, f => { seen.Add(Text(f)); Click(f, button); });
            return seen;
        }

        /// <summary>The words a message box shows (Mono paints them itself).</summary>
        public static string Text(Form f)
        {
            var field = f.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // If that field is not there, the form's caption is used instead.
            return field != null ? (string)field.GetValue(f) : f.Text;
        }

        public static IEnumerable<Control> All(Control c)
        {
            foreach (Control k in c.Controls)
            {
                yield return k;
                foreach (Control kk in All(k)) yield return kk;
            }
        }

        public static void Click(Control c, string text)
        {
            // First throws if no button has this text, so a missing button fails the test at once.
            All(c).OfType<Button>().First(b => b.Text.Trim() == text).PerformClick();
        }

        /// <summary>Ends a manager as File > Exit does, without leaving anything behind for the next test.</summary>
        public static void Stop(GridManager m)
        {
            sRunning.Remove(m);
            m.ExitApp();
            Pump(200);
            // in the program the process ends here; in this one no timer of it may go on working
            // (Mono restarts a disposed timer that a grid's pending reload starts)
            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
            // Finds every non-public Timer field of each grid and of the manager by reflection.
            foreach (object owner in m.Grids.Cast<object>().Concat(new[] { m }))
                foreach (var f in owner.GetType().GetFields(flags))
                    (f.GetValue(owner) as System.Windows.Forms.Timer)?.Stop();
        }

        /// <summary>Starts bin/DeskGrid.exe (or a copy) under mono with its own home folder.</summary>
        public static Process Run(string exe, string home, string args)
        {
            ProcessStartInfo si = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false };
            si.EnvironmentVariables["HOME"] = home;
            return Process.Start(si);
        }

        /// <summary>A new home folder whose DeskGrid settings hold these lines.</summary>
        public static string Home(params string[] settings)
        {
            // Eight hex digits from a new Guid give each run its own home under the temp folder.
            string home = Path.Combine(Path.GetTempPath(), "deskgrid-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            string data = Path.Combine(home, ".config", "Belvelor", "DeskGrid");
            Directory.CreateDirectory(data);
            Directory.CreateDirectory(Path.Combine(home, "Desktop"));
            File.WriteAllLines(Path.Combine(data, "settings.txt"), settings);
            return home;
        }
    }
}
