using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Forms;

namespace DeskGrid
{
    static class Desktop
    {
        /// <summary>
        /// These are list-view messages at LVM_FIRST (0x1000) plus their offset.
        /// </summary>
        private const int LVM_GETSELECTEDCOUNT = 0x1000 + 50;
        private const int LVM_GETHOTITEM       = 0x1000 + 61;

        /// <summary>Finds the window that holds the desktop icons.</summary>
        public static IntPtr DefView()
        {
            // Progman is searched first. The WorkerW search below runs only when its child isn't
            // found.
            IntPtr progman = Native.FindWindow("Progman", null);
            IntPtr v = Native.FindWindowEx(progman, IntPtr.Zero, "SHELLDLL_DefView", null);
            if (v != IntPtr.Zero) return v;

            // On some systems the desktop is drawn by a separate WorkerW window.
            IntPtr found = IntPtr.Zero;
            // Returning false stops the enumeration at the first WorkerW that holds the view. If
            // none does, IntPtr.Zero is returned.
            Native.EnumWindows(delegate (IntPtr h, IntPtr l)
            {
                if (Native.ClassOf(h) != "WorkerW") return true;
                IntPtr dv = Native.FindWindowEx(h, IntPtr.Zero, "SHELLDLL_DefView", null);
                // The result is captured through the closure, because EnumWindows only returns
                // whether it finished.
                if (dv != IntPtr.Zero) { found = dv; return false; }
                return true;
            }, IntPtr.Zero);
            return found;
        }

        /// <summary>The list-view that draws the icons themselves.</summary>
        public static IntPtr IconList()
        {
            IntPtr view = DefView();
            return view == IntPtr.Zero ? IntPtr.Zero
                : Native.FindWindowEx(view, IntPtr.Zero, "SysListView32", null);
        }

        /// <summary>True when the desktop icons are currently shown.</summary>
        public static bool IconsVisible
        {
            get
            {
                IntPtr v = IconList();
                return v != IntPtr.Zero && Native.IsWindowVisible(v);
            }
        }

        /// <summary>
        /// Shows or hides the icons using Explorer's own command, which is also what
        /// the right-click menu's "Show desktop icons" uses.  29698 is that command.
        /// Only toggles when the requested state doesn't already hold.
        /// </summary>
        public static void SetIconsVisible(bool show)
        {
            // The command toggles rather than sets. Sending it when the state already matches
            // would flip the icons the wrong way.
            if (IconsVisible == show) return;
            IntPtr view = DefView();
            if (view != IntPtr.Zero)
                Native.SendMessage(view, Native.WM_COMMAND, (IntPtr)29698, IntPtr.Zero);
        }

        /// <summary>
        /// True when the point on screen is empty desktop — i.e. there's a desktop
        /// window there (WorkerW/Progman/DefView), or it's the icon list with no icon
        /// under the pointer and nothing selected.
        /// </summary>
        public static bool IsEmptyDesktopAt(Point screen)
        {
            IntPtr h = Native.WindowFromPoint(new Native.POINT(screen.X, screen.Y));
            string c = Native.ClassOf(h);
            if (c == "WorkerW" || c == "Progman" || c == "SHELLDLL_DefView") return true;
            // The parent check limits this to the desktop's own list, so list-views in Explorer
            // folder windows count as not empty.
            if (c != "SysListView32" || Native.ClassOf(Native.GetParent(h)) != "SHELLDLL_DefView")
                return false;

            // It's the icon list — is the pointer over an icon, or is any icon selected?
            int hot      = (int)Native.SendMessage(h, LVM_GETHOTITEM, IntPtr.Zero, IntPtr.Zero);
            // LVM_GETHOTITEM gives -1 when no icon is under the pointer.
            int selected = (int)Native.SendMessage(h, LVM_GETSELECTEDCOUNT, IntPtr.Zero, IntPtr.Zero);
            // A desktop with any selected icon is not treated as empty, even where the pointer is
            // on blank space.
            return hot < 0 && selected == 0;
        }
    }

    /// <summary>
    /// A hidden window that receives the program's hotkeys, requests from the Start
    /// menu shortcut and the setup, Explorer restarts and left-button clicks.
    /// </summary>
    class MessageWindow : NativeWindow
    {
        /// <summary>
        /// These are WM_USER (0x0400) plus an offset. Other copies and the setup must post these
        /// same numbers.
        /// </summary>
        public const int WM_SHOWMAIN = 0x0400 + 77;   // our own private numbers
        public const int WM_EXITAPP  = 0x0400 + 78;

        // The title of the window, so other copies and the setup can find it.
        public const string Caption = "DeskGrid message window (Belvelor)";

        public event Action<int> Hotkey;          // hotkey id
        public event Action ExplorerRestarted;    // Explorer rebuilds its taskbar when it restarts
        public event Action ShowMainRequested;    // the Start-menu shortcut
        public event Action ExitRequested;        // the setup, around an upgrade
        public event Action LeftButtonDown;       // raw input, WM_INPUT

        /// <summary>
        /// TaskbarCreated has no fixed number. Windows assigns it at run time, so it is compared
        /// through this field.
        /// </summary>
        private readonly int mTaskbarCreated = Native.RegisterWindowMessage("TaskbarCreated");

        public MessageWindow()
        {
            // There is no parent and no visible style. Other processes find the window by its
            // Caption.
            CreateHandle(new CreateParams { Caption = Caption });
        }

        // ---- watching for clicks, without a hook ----------------------------------------
        //
        // A low-level mouse hook (SetWindowsHookEx, WH_MOUSE_LL) is what keyloggers and most
        // malware use to read the mouse, and security products such as SentinelOne, CrowdStrike,
        // Huntress and Sophos may flag one even in a friendly program.
        //
        // Raw Input does the same job: with RIDEV_INPUTSINK Windows sends this window every mouse
        // report whichever window has focus.  It needs no elevation, and the device is registered
        // for this window, which gets the reports.

        private const int WM_INPUT = 0x00FF;
        /// <summary>
        /// With INPUTSINK the reports arrive even while this window is not in front. Windows
        /// requires a target window for it.
        /// </summary>
        private const uint RIDEV_INPUTSINK = 0x00000100;
        private const uint RID_INPUT = 0x10000003;
        private const uint RIM_TYPEMOUSE = 0;

        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUTDEVICE { public ushort UsagePage, Usage; public uint Flags; public IntPtr Target; }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] devices, uint count, uint size);
        [DllImport("user32.dll")]
        private static extern uint GetRawInputData(IntPtr hRawInput, uint command, byte[] data, ref uint size, uint headerSize);

        /// <summary>Starts or stops listening for left-button clicks anywhere.</summary>
        public bool ListenForClicks(bool on)
        {
            // Usage page 1, usage 2 is the generic mouse. Flag 1 removes the registration, and
            // Windows then expects a null target.
            RAWINPUTDEVICE[] d = { new RAWINPUTDEVICE
            { UsagePage = 1, Usage = 2, Flags = on ? RIDEV_INPUTSINK : 1u, Target = on ? Handle : IntPtr.Zero } };
            return RegisterRawInputDevices(d, 1, (uint)Marshal.SizeOf(typeof(RAWINPUTDEVICE)));
        }

        /// <summary>True when a WM_INPUT report is a mouse report with the left button down.</summary>
        private static bool IsLeftDown(IntPtr lParam)
        {
            // The header holds dwType and dwSize (4 bytes each) plus two pointer-sized fields.
            // That is 16 bytes in a 32-bit process and 24 in a 64-bit one.
            uint header = (uint)(8 + 2 * IntPtr.Size);   // RAWINPUTHEADER
            uint size = 0;
            // With a null buffer, the call only reports the size the report needs.
            GetRawInputData(lParam, RID_INPUT, null, ref size, header);
            // This bounds the buffer size taken from Windows. An empty or oversized report is
            // simply ignored.
            if (size == 0 || size > 1024) return false;
            byte[] buf = new byte[size];
            if (GetRawInputData(lParam, RID_INPUT, buf, ref size, header) != size) return false;
            if (BitConverter.ToUInt32(buf, 0) != RIM_TYPEMOUSE) return false;  // not the mouse
            // In RAWMOUSE, the 2-byte usFlags and 2 bytes of alignment come before usButtonFlags,
            // so it sits 4 bytes past the header.
            uint buttons = BitConverter.ToUInt16(buf, (int)header + 4);        // RAWMOUSE.usButtonFlags
            return (buttons & 0x0001) != 0;                                     // RI_MOUSE_LEFT_BUTTON_DOWN
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == Native.WM_HOTKEY)
            {
                if (Hotkey != null) Hotkey((int)m.WParam);
            }
            else if (m.Msg == mTaskbarCreated)
            {
                if (ExplorerRestarted != null) ExplorerRestarted();
            }
            else if (m.Msg == WM_SHOWMAIN)
            {
                if (ShowMainRequested != null) ShowMainRequested();
            }
            else if (m.Msg == WM_EXITAPP)
            {
                if (ExitRequested != null) ExitRequested();
            }
            else if (m.Msg == WM_INPUT)
            {
                // A failing handler is swallowed, so one bad report can't escape into the message
                // loop.
                try { if (IsLeftDown(m.LParam) && LeftButtonDown != null) LeftButtonDown(); }
                catch { }
            }
            // Every message, WM_INPUT included, still goes to the default handling.
            base.WndProc(ref m);
        }
    }
}
