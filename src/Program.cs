using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace DeskGrid
{
    /// <summary>The start: one copy only, then the grids, the notification-area icon and (unless started with Windows) the main window.</summary>
    static class Program
    {
        /// <summary>The program's icon. Its art is missing, so this is the stock application icon.</summary>
        public static Icon AppIcon { get { return SystemIcons.Application; } }

        [STAThread]
        static void Main(string[] args)
        {
            bool startup = args.Contains("--startup"), updated = args.Contains("--updated");

            // A copy is running already: ask it to show its window, and stop. Right after an
            // update the previous copy is still closing, so give it a few seconds to go.
            IntPtr other = Native.FindWindow(null, MessageWindow.Caption);
            for (int i = 0; updated && other != IntPtr.Zero && i < 50; i++)
            {
                Thread.Sleep(200);
                other = Native.FindWindow(null, MessageWindow.Caption);
            }
            if (other != IntPtr.Zero)
            {
                Native.PostMessage(other, MessageWindow.WM_SHOWMAIN, IntPtr.Zero, IntPtr.Zero);
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Store.MigrateFromDeskScout();
            Updater.CleanUp();
            GridManager mgr = new GridManager();
            mgr.Start(!startup && !updated, updated);
            Application.Run();
        }
    }
}
