/*
 * Shows one folder as a borderless layered window owned by the desktop. The window is drawn
 * entirely into an off-screen bitmap by Render and pushed to the screen with Native.ShowLayered.
 * Reload reads and sorts the folder contents on a worker thread and hands them back to the UI
 * thread; a FileSystemWatcher and a 350 ms debounce timer trigger a reread whenever the folder
 * changes. Draw lays out the title bar and item cells and records each cell in mItemRects, which
 * the mouse, keyboard and drag-and-drop handlers use through ItemAt for hit-testing, selection and
 * file actions. Window messages make the title bar a caption for moving and the edges resize
 * borders, snapping to rectangles supplied by the GridManager; nearly every state change ends in
 * Render, and settings changes are reported to the manager.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DeskGrid.UI;

namespace DeskGrid
{
    /// <summary>
    /// One grid or portal window: a frosted plate sitting on the desktop under the
    /// icons, with its own folder, look, folder navigation, selection, hit-testing
    /// for move/resize, hover preview when rolled up, and drag &amp; drop in/out.
    /// </summary>
    internal class GridWindow : Form
    {
        /// <summary>
        /// Settings shared with the GridManager. Menu actions write into it directly and then call
        /// Changed, so the window redraws and the manager is told.
        /// </summary>
        public readonly GridData Data;
        /// <summary>
        /// The folder shown right now. It starts as Data.Folder, but a portal can browse away from
        /// it with ShowFolder, so the two can differ.
        /// </summary>
        public string CurrentFolder { get; private set; }

        private readonly GridManager mMgr;
        /// <summary>
        /// Folders left through ShowFolder(…, true), newest on top. GoBack pops from it, and the
        /// title bar shows a back button whenever it is not empty.
        /// </summary>
        private readonly Stack<string> mBack = new Stack<string>();
        /// <summary>
        /// Replaced as a whole after each read or re-sort, never edited in place. Its indexes line
        /// up with mItemRects once the next Draw has run.
        /// </summary>
        private List<GridItem> mItems = new List<GridItem>();
        /// <summary>
        /// Message from the last read, or null when the folder was read without trouble. When set,
        /// it replaces the items in the content area.
        /// </summary>
        private string mFolderError;
        private FileSystemWatcher mWatcher;
        /// <summary>
        /// Debounce for watcher events: SoonReload restarts it, so a burst of changes leads to a
        /// single Reload 350 ms after the last one.
        /// </summary>
        private readonly System.Windows.Forms.Timer mReloadTimer = new System.Windows.Forms.Timer { Interval = 350 };

        /// <summary>
        /// Both are written by Draw and read by hit-testing, so they describe the last bitmap
        /// drawn. mBackRect stays empty whenever no back button is shown.
        /// </summary>
        private Rectangle mContentRect, mBackRect = Rectangle.Empty;
        /// <summary>
        /// One cell rectangle per item, in mItems order and already shifted by mScroll, including
        /// cells that are scrolled out of view.
        /// </summary>
        private readonly List<Rectangle> mItemRects = new List<Rectangle>();
        /// <summary>
        /// Selection is kept by path and compared case-insensitively, as Windows paths are, so it
        /// survives a reload that refills or re-sorts mItems.
        /// </summary>
        private readonly HashSet<string> mSelected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// mScroll is the pixel offset of the content, held between 0 and mContentHeight minus the
        /// visible height. mContentHeight is the total height of all rows.
        /// </summary>
        private int mScroll, mContentHeight;
        /// <summary>
        /// Indexes into mItems, where -1 means none; mHover also uses -2 for the back button in the
        /// title bar.
        /// </summary>
        private int mHover = -1, mDropHover = -1;
        private string mAnchor;   // where a shift-click selects from, by path: the list is re-read and re-sorted under it
        /// <summary>
        /// True while a drag hovers over the window. It brightens the plate and border and keeps a
        /// fading grid from fading.
        /// </summary>
        private bool mDropping;
        /// <summary>
        /// Set on a left press over an item. Once the mouse moves beyond the system drag size with
        /// the button still down, OnMouseMove starts a drag out.
        /// </summary>
        private Point mDragStart;
        private bool mDragArmed;
        private readonly ToolTip mTip = new ToolTip { InitialDelay = 700, ReshowDelay = 300, AutoPopDelay = 15000, ShowAlways = true };
        public bool PointerInside;             // or a menu we opened is showing
        public bool PeekUnrolled;              // temporarily full size while hovered
        public Rectangle FullBounds;           // size/position when not peeking
        /// <summary>
        /// True between WM_ENTERSIZEMOVE and WM_EXITSIZEMOVE, so OnLocationChanged redraws only
        /// during a user move or resize.
        /// </summary>
        private bool mSizingNow;
        /// <summary>
        /// Holds 0 or 1 and is swapped atomically by RequestRender, so any number of requests from
        /// other threads queue a single render.
        /// </summary>
        private int mRenderQueued;
        /// <summary>
        /// The last text handed to mTip, so SetToolTip is called only when the text actually
        /// changes.
        /// </summary>
        private string mTipText;

        /// <summary>
        /// Only stores state and configures the form. The folder is watched and read later in
        /// OnHandleCreated, once a window handle exists.
        /// </summary>
        public GridWindow(GridManager mgr, GridData data)
        {
            mMgr = mgr;
            Data = data;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            // Deliberately not TopMost: a desktop grid lives in the desktop's Z-order,
            // where every real window still comes first. "Always on top" is opt-in.
            AllowDrop = true;
            // Key presses go through the form's key handlers first, so OnKeyDown sees Delete, F2,
            // Ctrl+C and the other shortcuts.
            KeyPreview = true;

            // Windows never draws this caption because there is no border; it still names the
            // window, and ApplySettings keeps it in step with Data.Title.
            Text = "DeskGrid grid: " + data.Title;
            CurrentFolder = data.Folder;

            // Stopping first makes the timer one-shot, so each burst of SoonReload calls ends in
            // exactly one Reload.
            mReloadTimer.Tick += (s, e) => { mReloadTimer.Stop(); Reload(); };
        }

        /// <summary>
        /// Screen DPI divided by 96, read once from the desktop device context on first use; zero
        /// means it has not been measured yet. At 144 DPI it is 1.5, so Px(28) gives 42.
        /// </summary>
        private static float sScale;
        private static float S
        {
            get
            {
                if (sScale == 0)
                {
                    using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                        sScale = g.DpiX / 96f;
                }
                return sScale;
            }
        }
        /// <summary>
        /// Scales a design size at 96 DPI to device pixels, rounding to the nearest whole pixel.
        /// </summary>
        private static int Px(float v) { return (int)Math.Round(v * S); }
        /// <summary>
        /// Height of the title bar. It is also the whole window height while the grid is rolled up.
        /// </summary>
        private int TitleH { get { return Px(28); } }

        // ------------------------------------------------------------------ native

        protected override CreateParams CreateParams
        {
            get
            {
                // WS_EX_LAYERED lets the window show a per-pixel-alpha bitmap through ShowLayered
                // instead of painting. WS_EX_TOOLWINDOW keeps it out of the Alt+Tab list.
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= Native.WS_EX_LAYERED | Native.WS_EX_TOOLWINDOW;
                // no CS_HREDRAW/CS_VREDRAW: resizing a layered window must not flash a
                // borderless rectangle while we prepare the next bitmap
                return cp;
            }
        }
        /// <summary>
        /// Showing the grid must not take focus from the window the user is working in.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        /// <summary>
        /// Attaching to the desktop needs the handle, so it happens here. Watch runs before Reload,
        /// so changes made during the first read still queue a reread.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            AttachToDesktop();
            Watch();
            Reload();
        }

        /// <summary>
        /// Let the desktop's root window (or Progman) own this window, then settle its
        /// place in the Z-order with <see cref="SendToBottom"/>.
        /// </summary>
        public void AttachToDesktop()
        {
            // The owner is the root of the shell's desktop view if one is found, otherwise the
            // Progman window. If both lookups fail, the owner is left as it is and only the
            // Z-order is adjusted.
            IntPtr parent = IntPtr.Zero;
            IntPtr defView = Desktop.DefView();
            if (defView != IntPtr.Zero)
                parent = Native.GetAncestor(defView, Native.GA_ROOT);
            if (parent == IntPtr.Zero)
                parent = Native.FindWindow("Progman", null);
            if (parent != IntPtr.Zero)
                Native.SetWindowLongPtr(Handle, Native.GWLP_HWNDPARENT, parent);

            SendToBottom();
        }

        /// <summary>
        /// Place the grid directly beneath the foreground window, so every real window
        /// stays in front of it. Nothing happens when the foreground window is the
        /// desktop itself, the taskbar or another grid.
        /// </summary>
        public void SendToBottom()
        {
            // Without a handle there is nothing to reorder.
            if (!IsHandleCreated)
                return;
            // Passing a window as the insert-after argument of SetWindowPos places the grid
            // directly beneath it.
            IntPtr above = Native.GetForegroundWindow();
            if (above == IntPtr.Zero || above == Handle || !Native.IsWindowVisible(above))
                return;
            string cls = Native.ClassOf(above);
            if (cls == "Progman" || cls == "WorkerW" || cls == "Shell_TrayWnd")
                return;     // the desktop itself, or the taskbar
            uint pid;
            Native.GetWindowThreadProcessId(above, out pid);
            // The grid check runs only for windows of this process with a Windows Forms class, so
            // IsGridHandle is never asked about foreign windows.
            if ((int)pid == Process.GetCurrentProcess().Id
                && Native.ClassOf(above).StartsWith("WindowsForms") && mMgr.IsGridHandle(above))
                return;     // another grid is in front: leave it be
            // SWP_NOACTIVATE leaves focus where it is; position and size are untouched.
            Native.SetWindowPos(Handle, above, 0, 0, 0, 0,
                Native.SWP_NOSIZE | Native.SWP_NOMOVE | Native.SWP_NOACTIVATE);
        }

        /// <summary>
        /// Whether the desktop is showing our window, right now, at a spot with no real
        /// window on top of it. Unlike <see cref="SendToBottom"/> this does not move
        /// anything: it asks the desktop what it sees. Null when the answer cannot be
        /// told this time (window not up, too narrow, or covered by other windows), so
        /// the caller can simply check again later.
        /// </summary>
        public bool? ProbeVisible()
        {
            // A narrow window leaves nothing to sample, because the x loop starts 12 px in from
            // each side.
            if (!IsHandleCreated || !Visible || Width < 20)
                return null;

            // 1. Is any part of the grid's title bar actually showing? If nothing of it
            //    is, a question about its pixels would be a question about the wallpaper.
            Point? spot = null;
            bool onlyDesktopAround = true;      // everything in the way is the desktop itself
            // Samples the title bar on a grid of points and stops at the first point where this
            // window is topmost. Along x the step is a twentieth of the width but at least 8 px,
            // so a 400 px grid is sampled every 20 px; along y the step is 4 px.
            for (int x = Left + 12; x < Right - 12 && spot == null; x += Math.Max(8, Width / 20))
                for (int y = Top + 4; y < Top + TitleH - 2 && spot == null; y += 4)
                {
                    IntPtr top = Native.WindowFromPoint(new Native.POINT(x, y));
                    if (top == Handle)
                        spot = new Point(x, y);
                    else
                    {
                        // Anything under the point other than the desktop windows counts as a real
                        // window covering the grid.
                        string cls = Native.ClassOf(Native.GetAncestor(top, Native.GA_ROOT));
                        if (cls != "Progman" && cls != "WorkerW")
                            onlyDesktopAround = false;
                    }
                }
            // If no point is visible and only desktop windows were in the way, the desktop is
            // hiding the grid, so the answer is false. If a real window covers it, no answer can
            // be given and the result is null.
            if (spot == null)
                return onlyDesktopAround ? false : (bool?)null;

            // 2. Does that pixel change when the grid disappears? Look once, blank our
            //    own backing store, look again, then draw the grid back.
            Color lit = ScreenPixel(spot.Value);
            // A new 32bpp ARGB bitmap starts fully transparent, so showing it takes the grid off
            // the screen without moving or hiding the window. ShowLayered gets 0 here where Render
            // passes 255.
            using (Bitmap blank = new Bitmap(Math.Max(1, Width), Math.Max(1, Height),
                System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                Native.ShowLayered(Handle, blank, Location, 0);
            // Gives the screen time to show the blank frame before the second sample.
            Thread.Sleep(60);
            Color plain = ScreenPixel(spot.Value);
            // Draws the grid back at once, so the blank frame lasts only as long as the probe.
            Render();
            // The grid counts as visible when the summed difference over the three channels is
            // above 12. For example, (200,200,200) against (195,196,197) sums to exactly 12 and
            // counts as unchanged.
            return (Math.Abs(lit.R - plain.R) + Math.Abs(lit.G - plain.G) + Math.Abs(lit.B - plain.B)) > 12;
        }

        [DllImport("gdi32.dll")] private static extern uint GetPixel(IntPtr hdc, int x, int y);

        /// <summary>
        /// GetPixel returns a COLORREF with red in the low byte, hence the unpacking order. The
        /// screen DC is released in finally, even when reading throws.
        /// </summary>
        private static Color ScreenPixel(Point p)
        {
            IntPtr dc = Native.GetDC(IntPtr.Zero);
            try
            {
                uint rgb = GetPixel(dc, p.X, p.Y);
                return Color.FromArgb((int)(rgb & 0xFF), (int)((rgb >> 8) & 0xFF), (int)((rgb >> 16) & 0xFF));
            }
            finally
            {
                Native.ReleaseDC(IntPtr.Zero, dc);
            }
        }

        /// <summary>
        /// Turning topmost off also calls SendToBottom, so the grid drops back beneath the
        /// foreground window.
        /// </summary>
        public void SetTopmost(bool top)
        {
            if (!IsHandleCreated)
                return;
            Native.SetWindowPos(Handle, top ? Native.HWND_TOPMOST : Native.HWND_NOTOPMOST,
                0, 0, 0, 0, Native.SWP_NOSIZE | Native.SWP_NOMOVE | Native.SWP_NOACTIVATE);
            if (!top)
                SendToBottom();
        }

        /// <summary>
        /// Replaces any previous watcher. No watcher is created when the folder does not exist, and
        /// any failure is swallowed; the grid then refreshes only on explicit reloads until Watch
        /// runs again.
        /// </summary>
        private void Watch()
        {
            try { if (mWatcher != null) mWatcher.Dispose(); }
            catch { }
            mWatcher = null;
            try
            {
                if (!Directory.Exists(CurrentFolder))
                    return;
                mWatcher = new FileSystemWatcher(CurrentFolder)
                {
                    IncludeSubdirectories = false,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Attributes
                                 | NotifyFilters.Size | NotifyFilters.LastWrite
                };
                // Every event just schedules a full reread, including Error (for example a buffer
                // overflow); the event details are not used.
                FileSystemEventHandler h = (s, e) => SoonReload();
                mWatcher.Created += h; mWatcher.Deleted += h; mWatcher.Changed += h;
                // Renamed and Error have their own delegate types, so they need separate lambdas.
                mWatcher.Renamed += (s, e) => SoonReload();
                mWatcher.Error += (s, e) => SoonReload();
                // Events start only after all handlers are attached.
                mWatcher.EnableRaisingEvents = true;
            }
            catch { }
        }

        /// <summary>
        /// Watcher events arrive on worker threads, so the timer is restarted through BeginInvoke
        /// on the UI thread. Before a handle exists or after disposal the call does nothing, and a
        /// BeginInvoke failure during shutdown is ignored.
        /// </summary>
        public void SoonReload()
        {
            if (!IsHandleCreated || IsDisposed)
                return;
            try
            {
                BeginInvoke((Action)(() => { if (IsDisposed) return; mReloadTimer.Stop(); mReloadTimer.Start(); }));
            }
            catch { }
        }

        // ------------------------------------------------------------------ content

        public void Reload()
        {
            // CurrentFolder and the manager setting are copied on the UI thread. The worker then
            // reads a fixed folder, and the result can be checked against CurrentFolder when it
            // comes back.
            string folder = CurrentFolder;
            bool hideExt = mMgr.HideExtensions;
            // A grid whose folder has gone (renamed or deleted from Explorer) gets one back.
            if (Data.Kind == GridKind.Grid && folder == Data.Folder && !string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
            {
                try
                {
                    Directory.CreateDirectory(folder);
                    Watch();
                }
                catch { }
            }

            // Reads the folder on a thread-pool thread, so a slow or network folder does not block
            // the UI. Every failure becomes a message in err rather than an exception.
            Task.Run(() =>
            {
                List<GridItem> list = new List<GridItem>();
                string err = null;
                try
                {
                    if (string.IsNullOrEmpty(folder))
                        err = "No folder chosen yet.\nRight-click the title and choose \"Change folder\".";
                    else if (!Directory.Exists(folder))
                        err = "This folder can't be found:\n" + folder;
                    else
                    {
                        DirectoryInfo di = new DirectoryInfo(folder);
                        foreach (FileSystemInfo fsi in di.EnumerateFileSystemInfos())
                        {
                            // Hidden and system entries are skipped.
                            if ((fsi.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0)
                                continue;
                            bool isDir = (fsi.Attributes & FileAttributes.Directory) != 0;
                            string ext = isDir ? "" : fsi.Extension.ToLowerInvariant();
                            string display = fsi.Name;
                            // Shortcut-like files always lose their extension in the label, and
                            // other files lose it only when the manager hides extensions. Folders
                            // keep their full name, so a folder called a.b stays a.b.
                            if (!isDir && (ext == ".lnk" || ext == ".url" || ext == ".pif" || ext == ".appref-ms"
                                || (hideExt && ext.Length > 0)))
                                display = Path.GetFileNameWithoutExtension(fsi.Name);
                            list.Add(new GridItem
                            {
                                Path = fsi.FullName,
                                Name = fsi.Name,
                                Display = display,
                                Ext = ext,
                                IsDir = isDir,
                                Modified = fsi.LastWriteTime,
                                Size = isDir ? 0 : ((FileInfo)fsi).Length
                            });
                        }
                    }
                }
                catch (UnauthorizedAccessException)
                { err = "Windows won't let DeskGrid read this folder:\n" + folder; }
                catch (Exception ex)
                { err = "This folder can't be read right now:\n" + ex.Message; }
                // An anonymous pair carries the list and the error back to the continuation.
                return new { List = list, Err = err };
            }).ContinueWith(t =>
            {
                // Runs on the UI thread through FromCurrentSynchronizationContext. A result for a
                // disposed window, or for a folder the user has since left, is dropped, so a slow
                // read cannot overwrite a newer folder.
                if (IsDisposed || folder != CurrentFolder)
                    return;
                mItems = SortItems(t.Result.List);
                mFolderError = t.Result.Err;
                // Drops selected paths that no longer exist, so keyboard and menu actions act only
                // on items still listed.
                mSelected.RemoveWhere(p => !mItems.Any(i => i.Path.Equals(p, StringComparison.OrdinalIgnoreCase)));
                // After a re-sort the old hover index may point at a different item, so it is
                // cleared.
                mHover = -1;
                Render();
                mMgr.ItemsChanged(this);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Sorts folders first, then by the chosen key, ascending or descending. The descending
        /// flag reverses only the key, so folders stay first either way. An unknown sort value
        /// falls back to the display name. With "type", ".txt|b" sorts after ".pdf|z" and before
        /// ".txt|c"; folders have an empty Ext, so among themselves they order by name.
        /// </summary>
        private List<GridItem> SortItems(List<GridItem> list)
        {
            var q = list.OrderBy(i => i.IsDir ? 0 : 1);   // folders first, like Explorer
            Func<GridItem, object> key;
            switch (Data.Sort)
            {
                case "type": key = i => i.Ext + "|" + i.Display.ToLowerInvariant(); break;
                case "date": key = i => i.Modified; break;
                case "size": key = i => i.Size; break;
                default: key = i => i.Display.ToLowerInvariant(); break;
            }
            // Keys are boxed as object, so the default comparer compares them as string, DateTime
            // or long. OrderBy and ThenBy are stable, so ties keep the order the folder listing
            // returned.
            q = Data.SortDescending ? q.ThenByDescending(key) : q.ThenBy(key);
            return q.ToList();
        }

        public int ItemCount { get { return mItems.Count; } }

        /// <summary>
        /// Re-sorts the items already in memory instead of rereading the disk, then refits the roll
        /// state (which renders) and renders once more.
        /// </summary>
        public void ApplySettings()
        {
            // changing type/date order needs a re-sort without waiting for the disk
            mItems = SortItems(mItems);
            Text = "DeskGrid grid: " + Data.Title;
            FitRollState();
            Render();
        }

        /// <summary>
        /// remember=true pushes the current folder for Back, and false starts a fresh history.
        /// Scroll and selection reset because they belong to the old folder. Watch is renewed
        /// before Reload, so the new folder is watched from the start.
        /// </summary>
        public void ShowFolder(string folder, bool remember)
        {
            if (remember && CurrentFolder != null)
                mBack.Push(CurrentFolder);
            if (!remember)
                mBack.Clear();
            CurrentFolder = folder;
            mScroll = 0;
            mSelected.Clear();
            Watch();
            Reload();
        }

        /// <summary>
        /// Does nothing when the history is empty. Otherwise it takes the same steps as ShowFolder,
        /// without pushing.
        /// </summary>
        private void GoBack()
        {
            if (mBack.Count == 0)
                return;
            CurrentFolder = mBack.Pop();
            mScroll = 0;
            mSelected.Clear();
            Watch();
            Reload();
        }

        /// <summary>
        /// Stores the full-size rectangle; the actual window may be shorter while rolled up.
        /// </summary>
        public void PlaceAt(Rectangle full)
        {
            FullBounds = full;
            FitRollState();
        }

        /// <summary>
        /// The window is full height when not rolled, when it is peeking on hover, or while the
        /// manager has every grid peeking; otherwise it shows only the title bar. SetBounds runs
        /// only on a real change, to avoid needless move and size messages, but the bitmap is
        /// always redrawn.
        /// </summary>
        public void FitRollState()
        {
            bool unrolled = !Data.Rolled || PeekUnrolled || mMgr.Peeking;
            Rectangle r = FullBounds;
            int h = unrolled ? r.Height : TitleH;
            if (Bounds != new Rectangle(r.X, r.Y, r.Width, h))
                SetBounds(r.X, r.Y, r.Width, h);
            Render();
        }

        // ------------------------------------------------------------------ window messages

        private const int WM_CONTEXTMENU = 0x007B;
        private const int WM_SYSMENU_POPUP = 0x0313;

        /// <summary>
        /// A layered window shows only the last bitmap it was given, so every size change needs a
        /// new bitmap at the new size.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            Render();
        }

        protected override void OnLocationChanged(EventArgs e)
        {
            base.OnLocationChanged(e);
            if (mSizingNow)
                Render();   // keep the bitmap matching the window while dragging the edge
        }

        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                case Native.WM_NCHITTEST:
                {
                    // lParam packs screen x and y into 16 bits each. The short casts keep negative
                    // coordinates on monitors to the left of or above the primary one.
                    Point p = PointToClient(new Point((short)(long)m.LParam, (short)((long)m.LParam >> 16)));
                    // Returning without calling base.WndProc makes this answer final: caption
                    // areas move the window and border codes resize it.
                    m.Result = (IntPtr)HitTest(p);
                    return;
                }
                // A double-click on the caption arrives as a non-client message because HitTest
                // reported HTCAPTION there. It rolls the grid, just like a client double-click on
                // the title.
                case Native.WM_NCLBUTTONDBLCLK:
                    if ((int)m.WParam == Native.HTCAPTION)
                    {
                        ToggleRoll();
                        return;
                    }
                    break;
                case Native.WM_NCRBUTTONUP:
                    // A right-click on the caption shows the grid menu at the cursor's screen
                    // position.
                    if ((int)m.WParam == Native.HTCAPTION)
                    {
                        GridMenu().Show(Cursor.Position);
                        return;
                    }
                    break;
                case WM_CONTEXTMENU:
                    return;                 // our own menus open on mouse-up
                // Swallowed, so no system menu pops up over the caption area.
                case WM_SYSMENU_POPUP:
                    return;
                case Native.WM_ENTERSIZEMOVE:
                    mSizingNow = true;
                    break;
                case Native.WM_EXITSIZEMOVE:
                    mSizingNow = false;
                    // While the grid is rolled and not peeking, the window is only title-high, so
                    // the stored full height is kept rather than the current Height.
                    FullBounds = new Rectangle(Left, Top, Width, (Data.Rolled && !PeekUnrolled) ? FullBounds.Height : Height);
                    mMgr.BoundsChanged(this);
                    break;
                case Native.WM_MOVING:
                case Native.WM_SIZING:
                    // The proposed rectangle is read from lParam, adjusted and written back, and
                    // TRUE is returned so Windows uses it. During sizing, wParam names the edge
                    // being dragged.
                    if (mMgr.SnapToEdges)
                    {
                        Native.RECT r = Marshal.PtrToStructure<Native.RECT>(m.LParam);
                        Snap(ref r, m.Msg == Native.WM_MOVING, (int)m.WParam);
                        Marshal.StructureToPtr(r, m.LParam, false);
                        m.Result = (IntPtr)1;
                    }
                    break;
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Edges Px(6) wide resize the grid unless it is locked, and corners are tested first so a
        /// point in two bands picks the diagonal. While rolled, the top and bottom bands are
        /// switched off, so only the width can change. In the title bar, the back button and a
        /// locked grid answer HTCLIENT, so clicks reach OnMouseDown instead of starting a move.
        /// </summary>
        private int HitTest(Point p)
        {
            int e = Px(6);
            bool rolled = Data.Rolled && !PeekUnrolled && !mMgr.Peeking;
            if (!Data.Locked)
            {
                bool left = p.X < e, right = p.X >= Width - e, top = p.Y < e && !rolled, bottom = p.Y >= Height - e && !rolled;
                if (top && left) return Native.HTTOPLEFT;
                if (top && right) return Native.HTTOPRIGHT;
                if (bottom && left) return Native.HTBOTTOMLEFT;
                if (bottom && right) return Native.HTBOTTOMRIGHT;
                if (left) return Native.HTLEFT;
                if (right) return Native.HTRIGHT;
                if (top) return Native.HTTOP;
                if (bottom) return Native.HTBOTTOM;
            }
            if (p.Y < TitleH)
            {
                if (mBackRect.Contains(p))
                    return Native.HTCLIENT;
                return Data.Locked ? Native.HTCLIENT : Native.HTCAPTION;
            }
            return Native.HTCLIENT;
        }

        /// <summary>
        /// Finds the closest snap line within Px(12) of each edge being moved, separately for x and
        /// y. The lines are each target's edges plus the same edges Px(8) outside them, which
        /// leaves a gap between neighbours. At 96 DPI, r.Left at 105 against a target Left at 100
        /// gives distance 5, so dx = -5 and the grid lands at 100.
        /// </summary>
        private void Snap(ref Native.RECT r, bool moving, int edge)
        {
            int margin = Px(12);
            List<Rectangle> targets = mMgr.SnapTargets(this);
            int bestX = int.MaxValue, bestY = int.MaxValue, dx = 0, dy = 0;
            foreach (Rectangle t in targets)
                foreach (int edgeX in new[] { t.Left, t.Right, t.Left - Px(8), t.Right + Px(8) })
                {
                    // The left edge takes part when moving or when dragging a left side. bestX is
                    // shared with the right-edge test, so whichever edge lies closer to some line
                    // decides dx.
                    if (moving || edge == Native.WMSZ_LEFT || edge == Native.WMSZ_TOPLEFT || edge == Native.WMSZ_BOTTOMLEFT)
                        if (Math.Abs(r.Left - edgeX) < margin && Math.Abs(r.Left - edgeX) < bestX) { bestX = Math.Abs(r.Left - edgeX); dx = edgeX - r.Left; }
                    if (moving || edge == Native.WMSZ_RIGHT || edge == Native.WMSZ_TOPRIGHT || edge == Native.WMSZ_BOTTOMRIGHT)
                        if (Math.Abs(r.Right - edgeX) < margin && Math.Abs(r.Right - edgeX) < bestX) { bestX = Math.Abs(r.Right - edgeX); dx = edgeX - r.Right; }
                }
            foreach (Rectangle t in targets)
                foreach (int edgeY in new[] { t.Top, t.Bottom, t.Top - Px(8), t.Bottom + Px(8) })
                {
                    if (moving || edge == Native.WMSZ_TOP || edge == Native.WMSZ_TOPLEFT || edge == Native.WMSZ_TOPRIGHT)
                        if (Math.Abs(r.Top - edgeY) < margin && Math.Abs(r.Top - edgeY) < bestY) { bestY = Math.Abs(r.Top - edgeY); dy = edgeY - r.Top; }
                    if (moving || edge == Native.WMSZ_BOTTOM || edge == Native.WMSZ_BOTTOMLEFT || edge == Native.WMSZ_BOTTOMRIGHT)
                        if (Math.Abs(r.Bottom - edgeY) < margin && Math.Abs(r.Bottom - edgeY) < bestY) { bestY = Math.Abs(r.Bottom - edgeY); dy = edgeY - r.Bottom; }
                }
            // A move shifts the whole rectangle; a resize moves only the dragged edges.
            if (moving)
            {
                r.Left += dx; r.Right += dx; r.Top += dy; r.Bottom += dy;
            }
            else
            {
                if (edge == Native.WMSZ_LEFT || edge == Native.WMSZ_TOPLEFT || edge == Native.WMSZ_BOTTOMLEFT) r.Left += dx;
                else if (edge == Native.WMSZ_RIGHT || edge == Native.WMSZ_TOPRIGHT || edge == Native.WMSZ_BOTTOMRIGHT) r.Right += dx;
                if (edge == Native.WMSZ_TOP || edge == Native.WMSZ_TOPLEFT || edge == Native.WMSZ_TOPRIGHT) r.Top += dy;
                else if (edge == Native.WMSZ_BOTTOM || edge == Native.WMSZ_BOTTOMLEFT || edge == Native.WMSZ_BOTTOMRIGHT) r.Bottom += dy;
                // After snapping, a resized grid is held to at least Px(120) wide and the title
                // height plus Px(40) tall, by pushing back the edge being dragged.
                if (r.Right - r.Left < Px(120))
                {
                    if (edge == Native.WMSZ_LEFT || edge == Native.WMSZ_TOPLEFT || edge == Native.WMSZ_BOTTOMLEFT) r.Left = r.Right - Px(120);
                    else r.Right = r.Left + Px(120);
                }
                if (r.Bottom - r.Top < TitleH + Px(40))
                {
                    if (edge == Native.WMSZ_TOP || edge == Native.WMSZ_TOPLEFT || edge == Native.WMSZ_TOPRIGHT) r.Top = r.Bottom - TitleH - Px(40);
                    else r.Bottom = r.Top + TitleH + Px(40);
                }
            }
        }

        // ------------------------------------------------------------------ painting

        public void Render()
        {
            // Redraws the whole window into a fresh 32bpp ARGB bitmap and hands it to ShowLayered
            // with 255; nothing is painted through WM_PAINT. It skips before the handle exists,
            // after disposal and at zero size, where the Bitmap constructor would throw.
            if (!IsHandleCreated || IsDisposed || Width <= 0 || Height <= 0)
                return;
            using (Bitmap bmp = new Bitmap(Width, Height, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                    Draw(g);
                Native.ShowLayered(Handle, bmp, Location, 255);
            }
        }

        /// <summary>
        /// May be called from any thread, since it is handed to ShellIcons.Get as a callback. The
        /// first call sets the flag and posts one Render, and later calls return at once while the
        /// flag is set. The flag is cleared just before rendering, so a request arriving during
        /// Render queues another one. If BeginInvoke fails, the flag is reset so later requests are
        /// not blocked.
        /// </summary>
        private void RequestRender()
        {
            if (Interlocked.Exchange(ref mRenderQueued, 1) == 1)
                return;
            try
            {
                BeginInvoke((Action)(() => { mRenderQueued = 0; Render(); }));
            }
            catch { mRenderQueued = 0; }
        }

        /// <summary>
        /// Returns the same color with its alpha clamped to 0..255, so callers can add to alpha
        /// values freely.
        /// </summary>
        private static Color A(int a, Color c) { return Color.FromArgb(Util.Clamp(a, 0, 255), c.R, c.G, c.B); }
        /// <summary>
        /// Scales each channel by k, so 0.70 turns 200 into 140.
        /// </summary>
        private static Color Darker(Color c, float k) { return Color.FromArgb((int)(c.R * k), (int)(c.G * k), (int)(c.B * k)); }

        private void Draw(Graphics g)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;

            // The faded look applies only while nothing draws attention to the grid: no pointer
            // over it, no manager-wide peek and no drag in progress.
            bool fading = Data.Look == "fade" && !PointerInside && !mMgr.Peeking && !mDropping;
            float radius = Px(7);
            // The half-pixel inset keeps a 1 px border on the edge from being cut off by the
            // bitmap bounds.
            RectangleF plate = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);

            // Opacity 0..100 maps to alpha 8..238, so 60 gives 8 + 138 = 146. Fading cuts that to
            // a third, at least 4 (146 becomes 48), and a drag over empty space adds 40, capped at
            // 255.
            int bodyAlpha = 8 + (int)(Data.Opacity * 2.3f);
            if (fading) bodyAlpha = Math.Max(4, bodyAlpha / 3);
            if (mDropping && mDropHover < 0) bodyAlpha = Math.Min(255, bodyAlpha + 40);

            Theme.FillRound(g, A(bodyAlpha, Data.Color), plate, radius);
            using (GraphicsPath path = Theme.RoundRect(plate, radius))
            {
                // Clipping to the rounded plate keeps the rectangular title fill inside the
                // rounded corners; the old clip is restored afterwards.
                Region oldClip = g.Clip;
                g.SetClip(path, CombineMode.Intersect);
                // The title bar is the grid color at 70 % brightness and a little more opaque than
                // the body: +50 alpha normally, +10 while fading.
                using (SolidBrush title = new SolidBrush(A(Math.Min(255, bodyAlpha + (fading ? 10 : 50)), Darker(Data.Color, 0.70f))))
                    g.FillRectangle(title, 0, 0, Width, TitleH);
                g.Clip = oldClip;
            }
            // The border is strongest while a drag hovers (blue, 2 px), then with the pointer
            // inside, then normal, and weakest when faded.
            int borderAlpha = mDropping ? 200 : (PointerInside ? 110 : (fading ? 25 : 60));
            Theme.DrawRound(g, A(borderAlpha, mDropping ? Color.FromArgb(120, 190, 255) : Color.White), plate, radius, mDropping ? Px(2) : 1);

            using (Font titleFont = new Font("Segoe UI Semibold", Px(13), GraphicsUnit.Pixel))   // 9 pt
            using (Font glyph = new Font("Segoe MDL2 Assets", Px(11), GraphicsUnit.Pixel))
            {
                int left = Px(10), right = Width - Px(10);
                // Rebuilt on every draw, so HitTest and the mouse handlers only ever see a back
                // button that is actually on screen.
                mBackRect = Rectangle.Empty;
                // A portal shows a back button when it has history and a folder glyph otherwise.
                // left moves right past either one, so the title text stays clear of it.
                if (Data.Kind == GridKind.Portal)
                {
                    if (mBack.Count > 0)
                    {
                        mBackRect = new Rectangle(Px(4), Px(4), TitleH - Px(8), TitleH - Px(8));
                        if (mHover == -2)
                            Theme.FillRound(g, A(60, Color.White), mBackRect, Px(4));
                        DrawGlyph(g, "\uE72B", glyph, mBackRect, fading ? 90 : 230);   // back arrow
                        left = mBackRect.Right + Px(4);
                    }
                    else
                    {
                        DrawGlyph(g, "\uE8B7", glyph, new Rectangle(Px(6), 0, Px(18), TitleH), fading ? 70 : 170);  // folder
                        left = Px(26);
                    }
                }
                // The lock glyph takes precedence over the roll glyph, and either one reserves
                // space on the right.
                if (Data.Locked)
                {
                    DrawGlyph(g, "\uE72E", glyph, new Rectangle(Width - Px(24), 0, Px(18), TitleH), fading ? 60 : 150); // lock
                    right = Width - Px(26);
                }
                else if (Data.Rolled)
                {
                    DrawGlyph(g, "\uE70D", glyph, new Rectangle(Width - Px(24), 0, Px(18), TitleH), fading ? 60 : 150); // collapse arrow
                    right = Width - Px(26);
                }
                string title = Data.Title;
                // While browsing inside a portal, the current folder's name replaces the portal
                // title. Trimming the trailing backslash keeps GetFileName from returning an empty
                // name.
                if (Data.Kind == GridKind.Portal && mBack.Count > 0)
                    title = Path.GetFileName(CurrentFolder.TrimEnd('\\'));
                RectangleF tr = new RectangleF(left, 0, Math.Max(10, right - left), TitleH);
                // The title is centred across the full width only when its measured width fits
                // between the reserved left and right areas. Otherwise it is centred within the
                // free span between them.
                if (Data.TitleAlign == "center")
                {
                    float w = g.MeasureString(title, titleFont).Width;
                    if ((Width - w) / 2 >= left && (Width + w) / 2 <= right)
                        tr = new RectangleF(0, 0, Width, TitleH);
                }
                DrawShadowText(g, title, titleFont, tr, Data.TitleAlign == "center" ? StringAlignment.Center : StringAlignment.Near,
                    1, fading ? 110 : 255);
            }

            // When rolled up to the title height there is no content. Clearing the item rectangles
            // keeps ItemAt from matching cells that are no longer drawn.
            if (Height <= TitleH + 2)
            {
                mItemRects.Clear();
                return;
            }
            // The content area is inset by Px(6) on every side below the title bar, and items are
            // clipped to it.
            mContentRect = new Rectangle(Px(6), TitleH + Px(6), Width - Px(12), Height - TitleH - Px(12));
            Region clip = g.Clip;
            g.SetClip(mContentRect);
            DrawItems(g, fading);
            g.Clip = clip;

            // The scrollbar shows only when content overflows and the pointer is inside. For
            // example, 600 px of content in a 200 px area gives a thumb one third of the height
            // (66 px, at least Px(24)). Scrolled 200 of a possible 400, its top sits half of the
            // remaining 134 px, 67 px, below the area's top.
            if (mContentHeight > mContentRect.Height && PointerInside)
            {
                float barH = (float)mContentRect.Height / mContentHeight;
                int h = Math.Max(Px(24), (int)(mContentRect.Height * barH));
                int top = mContentRect.Top + (int)((mContentRect.Height - h) * ((float)mScroll / Math.Max(1, mContentHeight - mContentRect.Height)));
                Theme.FillRound(g, A(140, Color.White), new RectangleF(Width - Px(7), top, Px(4), h), Px(2));
            }
        }

        /// <summary>
        /// Centres one icon-font character in r, drawn in white at the given alpha.
        /// </summary>
        private void DrawGlyph(Graphics g, string glyph, Font f, Rectangle r, int alpha)
        {
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            using (SolidBrush b = new SolidBrush(A(alpha, Color.White)))
                g.DrawString(glyph, f, b, r, sf);
        }

        /// <summary>
        /// Draws a black copy offset by one pixel under the white text, so labels stay readable on
        /// any wallpaper; the shadow's alpha is 170/255 of the text alpha. With lines == 1 the text
        /// stays on one line and ends in an ellipsis; otherwise it wraps, and LineLimit hides any
        /// line that does not fit completely.
        /// </summary>
        private static void DrawShadowText(Graphics g, string text, Font f, RectangleF r, StringAlignment align, int lines, int alpha, StringAlignment vAlign = StringAlignment.Center)
        {
            using (StringFormat sf = new StringFormat { Alignment = align, LineAlignment = vAlign, Trimming = StringTrimming.EllipsisCharacter })
            {
                sf.FormatFlags = lines == 1 ? StringFormatFlags.NoWrap : StringFormatFlags.LineLimit;
                using (SolidBrush shadow = new SolidBrush(Color.FromArgb(alpha * 170 / 255, 0, 0, 0)))
                using (SolidBrush fore = new SolidBrush(Color.FromArgb(alpha, 255, 255, 255)))
                {
                    RectangleF r2 = r;
                    r2.Offset(1, 1);
                    g.DrawString(text, f, shadow, r2, sf);
                    g.DrawString(text, f, fore, r, sf);
                }
            }
        }

        private void DrawItems(Graphics g, bool faded)
        {
            mItemRects.Clear();
            using (Font labelFont = new Font("Segoe UI", Px(12), GraphicsUnit.Pixel))     // 9 pt
            {
                // layout
                Rectangle body = mContentRect;
                int alpha = faded ? 95 : 255;
                // An error or an empty folder draws a message instead of items and sets
                // mContentHeight to 0, which turns off scrolling and the scrollbar.
                if (mFolderError != null || mItems.Count == 0)
                {
                    string msg = mFolderError ?? (Data.Kind == GridKind.Portal ? "This folder is empty." : "Drag files or shortcuts here.\nDouble-click the title to roll up.");
                    DrawShadowText(g, msg, labelFont, body, StringAlignment.Center, 4, faded ? 70 : 170);
                    mContentHeight = 0;
                    return;
                }
                bool list = Data.View == "list";
                // List view uses a small icon: 16 for icon sizes up to 32, else 24. Icon view uses
                // the chosen size. Both are scaled for DPI.
                int iSize = Px(list ? (Data.IconSize <= 32 ? 16 : 24) : Data.IconSize);
                int textH = labelFont.Height;
                int cellW, cellH;
                if (list)
                {
                    cellW = body.Width;
                    cellH = Math.Max(iSize, textH) + Px(6);
                }
                else
                {
                    cellW = Math.Max(iSize + Px(26), Px(78));
                    cellH = iSize + Px(8) + textH * 2 + Px(6);
                }
                // Cells widen to fill the width exactly. At 96 DPI, a width of 300 with 48 px
                // icons gives cellW max(74, 78) = 78 and 3 columns, then cellW becomes 100; 7
                // items need 3 rows.
                int cols = Math.Max(1, body.Width / cellW);
                cellW = body.Width / cols;
                int rows = (mItems.Count + cols - 1) / cols;
                mContentHeight = rows * cellH;
                // Clamped on every draw because the content height changes with items and size, so
                // a scroll position past the new end, for example after deletions, is pulled back.
                mScroll = Util.Clamp(mScroll, 0, Math.Max(0, mContentHeight - body.Height));

                // One ImageAttributes object serves every icon in this pass. It is null when icons
                // are drawn unchanged and is disposed after the loop.
                ImageAttributes attrs = MakeLookAttributes(faded);
                for (int i = 0; i < mItems.Count; i++)
                {
                    GridItem it = mItems[i];
                    int col = i % cols, row = i / cols;
                    Rectangle cell = new Rectangle(body.Left + col * cellW, body.Top + row * cellH - mScroll, cellW, cellH);
                    // Every cell is recorded, including off-screen ones, so indexes in mItemRects
                    // match indexes in mItems.
                    mItemRects.Add(cell);
                    // Cells lying wholly outside the visible area are not drawn.
                    if (cell.Bottom < body.Top || cell.Top > body.Bottom)
                        continue;

                    bool selected = mSelected.Contains(it.Path);
                    bool hover = (i == mHover || i == mDropHover);
                    Rectangle plate = Rectangle.Inflate(cell, -Px(2), -Px(1));
                    if (selected)
                        Theme.FillRound(g, Color.FromArgb(faded ? 60 : 120, 70, 140, 230), plate, Px(4));
                    else if (hover)
                        Theme.FillRound(g, Color.FromArgb(i == mDropHover ? 90 : 45, 255, 255, 255), plate, Px(4));

                    // RequestRender goes along as a callback together with the modification time
                    // in ticks. When no bitmap comes back, only the label is drawn.
                    Bitmap icon = ShellIcons.Get(it.Path, iSize, Data.Thumbnails, it.Modified.Ticks, RequestRender);
                    Rectangle ir; RectangleF tr;
                    // In list view the icon sits at the left, vertically centred, with a one-line
                    // label to its right. In icon view the icon is centred at the top, with the
                    // label below on up to two lines.
                    if (list)
                    {
                        ir = new Rectangle(cell.Left + Px(6), cell.Top + (cellH - iSize) / 2, iSize, iSize);
                        tr = new RectangleF(ir.Right + Px(8), cell.Top, cell.Right - ir.Right - Px(12), cellH);
                    }
                    else
                    {
                        ir = new Rectangle(cell.Left + (cellW - iSize) / 2, cell.Top + Px(5), iSize, iSize);
                        tr = new RectangleF(cell.Left + Px(3), ir.Bottom + Px(3), cellW - Px(6), textH * 2 + Px(2));
                    }
                    if (icon != null)
                    {
                        if (attrs == null)
                            g.DrawImage(icon, ir);
                        else
                            g.DrawImage(icon, ir, 0, 0, icon.Width, icon.Height, GraphicsUnit.Pixel, attrs);
                    }
                    DrawShadowText(g, it.Display, labelFont, tr,
                        list ? StringAlignment.Near : StringAlignment.Center,
                        list ? 1 : 2, alpha, list ? StringAlignment.Center : StringAlignment.Near);
                }
                if (attrs != null) attrs.Dispose();
            }
        }

        /// <summary>
        /// Grey and tint replace each pixel with its luminance (0.299 R + 0.587 G + 0.114 B),
        /// scaled per channel by rr, gg and bb; tint also adds 0.06 to each channel. keep scales
        /// alpha and is 0.4 when faded. For a normal, unfaded look the result is null, so the plain
        /// DrawImage path is used.
        /// </summary>
        private ImageAttributes MakeLookAttributes(bool faded)
        {
            float keep = faded ? 0.4f : 1f;
            ColorMatrix cm = null;
            if (Data.Look == "grey" || Data.Look == "tint")
            {
                // luminance to gray, optionally tinted toward the grid color
                float rr = 1, gg = 1, bb = 1;
                if (Data.Look == "tint")
                {
                    Color c = Data.Color;
                    // The tint factors are the grid color divided by its luminance, blended 45 %
                    // towards it. Pure red (255, 0, 0) has luma 0.299, giving rr = 0.55 + 0.45 /
                    // 0.299 ≈ 2.05 and gg = bb = 0.55. The 0.15 floor keeps very dark colors from
                    // blowing up the factors.
                    float luma = Math.Max(0.15f, (c.R * 0.299f + c.G * 0.587f + c.B * 0.114f) / 255f);
                    rr = 0.55f + 0.45f * (c.R / 255f) / luma;
                    gg = 0.55f + 0.45f * (c.G / 255f) / luma;
                    bb = 0.55f + 0.45f * (c.B / 255f) / luma;
                }
                cm = new ColorMatrix(new[] {
                    new[] { 0.299f * rr, 0.299f * gg, 0.299f * bb, 0, 0 },
                    new[] { 0.587f * rr, 0.587f * gg, 0.587f * bb, 0, 0 },
                    new[] { 0.114f * rr, 0.114f * gg, 0.114f * bb, 0, 0 },
                    new[] { 0f, 0f, 0f, keep, 0 },
                    new[] { Data.Look == "tint" ? 0.06f : 0f, Data.Look == "tint" ? 0.06f : 0f, Data.Look == "tint" ? 0.06f : 0f, 0, 1 } });
            }
            else if (faded)
                cm = new ColorMatrix { Matrix33 = keep };
            if (cm == null)
                return null;
            ImageAttributes a = new ImageAttributes();
            a.SetColorMatrix(cm);
            return a;
        }

        /// <summary>
        /// Returns the index of the cell under a client point, or -1 outside the content area or
        /// between cells. It uses the rectangles from the last Draw, so it is only as current as
        /// the last render.
        /// </summary>
        private int ItemAt(Point p)
        {
            if (!mContentRect.Contains(p))
                return -1;
            for (int i = 0; i < mItemRects.Count; i++)
                if (mItemRects[i].Contains(p))
                    return i;
            return -1;
        }

        // ------------------------------------------------------------------ mouse

        private List<string> SelectedPaths()
        {
            // Returns the selected paths in display order; selected paths missing from mItems are
            // left out.
            return mItems.Where(i => mSelected.Contains(i.Path)).Select(i => i.Path).ToList();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // A drag begins only after the pointer moves more than SystemInformation.DragSize from
            // the press, so a plain click never starts one.
            if (mDragArmed && e.Button == MouseButtons.Left)
            {
                Size drag = SystemInformation.DragSize;
                if (Math.Abs(e.X - mDragStart.X) > drag.Width || Math.Abs(e.Y - mDragStart.Y) > drag.Height)
                {
                    mDragArmed = false;
                    StartDragOut();
                    return;
                }
            }
            // -2 for the back button; otherwise the item index, or -1 for none.
            int hov = mBackRect.Contains(e.Location) ? -2 : ItemAt(e.Location);
            if (hov != mHover)
            {
                mHover = hov;
                Render();
                // The tooltip describes an item, or for the back button names the folder Back
                // returns to; elsewhere there is none.
                string tip = hov >= 0 ? TipFor(mItems[hov]) : (hov == -2 ? "Back to " + Path.GetFileName((mBack.Count > 0 ? mBack.Peek() : "").TrimEnd('\\')) : null);
                if (tip != mTipText)
                {
                    mTipText = tip;
                    mTip.SetToolTip(this, tip);
                }
            }
        }

        private static string TipFor(GridItem it)
        {
            string t = it.Name + "\r\n";
            if (it.IsDir) t += "Folder";
            else t += "Size: " + Human(it.Size);
            t += "\r\nChanged: " + it.Modified.ToString("g") + "\r\n" + it.Path +
                 "\r\n\r\nDouble-click to open. Drag it to another grid, the desktop or a folder to move it. Right-click for more.";
            return t;
        }

        /// <summary>
        /// Uses binary units with one decimal, two for GB: 1536 bytes gives "1.5 KB", and 500 gives
        /// "500 bytes".
        /// </summary>
        private static string Human(long b)
        {
            if (b < 1024) return b + " bytes";
            if (b < 1024 * 1024) return (b / 1024.0).ToString("0.#") + " KB";
            if (b < 1024 * 1024 * 1024) return (b / (1024.0 * 1024)).ToString("0.#") + " MB";
            return (b / (1024.0 * 1024 * 1024)).ToString("0.##") + " GB";
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Hover is cleared only when set, so leaving the window causes no needless redraw.
            if (mHover != -1)
            {
                mHover = -1;
                Render();
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Activating gives the grid keyboard focus, so Delete, F2 and the other keys reach
            // OnKeyDown.
            Activate();
            // A press in the title bar matters only on the back button. Elsewhere HitTest has
            // already reported the caption, unless the grid is locked.
            if (e.Y < TitleH)
            {
                if (mBackRect.Contains(e.Location) && e.Button == MouseButtons.Left)
                    GoBack();
                return;
            }
            int idx = ItemAt(e.Location);
            bool ctrl = (ModifierKeys & Keys.Control) != 0;
            bool shift = (ModifierKeys & Keys.Shift) != 0;
            // A left click on empty space clears the selection unless Ctrl is held.
            if (idx < 0)
            {
                if (!ctrl && e.Button == MouseButtons.Left)
                {
                    mSelected.Clear();
                    Render();
                }
                return;
            }
            string path = mItems[idx].Path;
            if (e.Button == MouseButtons.Left)
            {
                // The anchor is looked up by path each time, because a reload may have moved it.
                // If it is gone, FindIndex gives -1 and a shift-click is handled like a Ctrl or
                // plain click.
                int anchor = mItems.FindIndex(i => i.Path.Equals(mAnchor, StringComparison.OrdinalIgnoreCase));
                // Shift selects the range between the anchor and the clicked item in display
                // order, replacing the selection unless Ctrl is also held. The anchor stays put,
                // so later shift-clicks extend from the same point.
                if (shift && anchor >= 0)
                {
                    if (!ctrl) mSelected.Clear();
                    for (int i = Math.Min(anchor, idx); i <= Math.Max(anchor, idx); i++)
                        mSelected.Add(mItems[i].Path);
                }
                else if (ctrl)
                {
                    if (!mSelected.Remove(path)) mSelected.Add(path);
                    mAnchor = path;
                }
                else
                {
                    // A plain click on an item that is already selected keeps the whole selection,
                    // so it can be dragged together.
                    if (!mSelected.Contains(path))
                    {
                        mSelected.Clear();
                        mSelected.Add(path);
                    }
                    mAnchor = path;
                }
                mDragStart = e.Location;
                mDragArmed = true;
            }
            else if (e.Button == MouseButtons.Right && !mSelected.Contains(path))
            {
                mSelected.Clear();
                mSelected.Add(path);
                mAnchor = path;
            }
            Render();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Releasing any button disarms the drag. Menus open on right-button release: the item
            // menu over an item, the grid menu anywhere else.
            mDragArmed = false;
            if (e.Button != MouseButtons.Right)
                return;
            if (e.Y >= TitleH && ItemAt(e.Location) >= 0)
                ItemMenu().Show(this, e.Location);
            else
                GridMenu().Show(this, e.Location);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (e.Button != MouseButtons.Left)
                return;
            // A double-click in the title bar, away from the back button, toggles roll-up; a
            // double-click on an item opens it.
            if (e.Y < TitleH)
            {
                if (!mBackRect.Contains(e.Location))
                    ToggleRoll();
                return;
            }
            int idx = ItemAt(e.Location);
            if (idx >= 0)
                OpenItem(mItems[idx]);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // One notch moves Px(90) in icon view and Px(60) in list view. Only the sign of Delta
            // counts, so every wheel event moves a full step.
            int step = Px(Data.View == "list" ? 60 : 90);
            int old = mScroll;
            mScroll = Util.Clamp(mScroll - Math.Sign(e.Delta) * step, 0, Math.Max(0, mContentHeight - mContentRect.Height));
            if (old != mScroll)
                Render();
        }

        // ------------------------------------------------------------------ keyboard

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Taken before the switch, in display order.
            var sel = SelectedPaths();
            switch (e.KeyCode)
            {
                case Keys.Delete:
                    if (sel.Count > 0) RecycleSelected();
                    break;
                case Keys.F2:
                    // F2 renames only when exactly one item is selected.
                    if (sel.Count == 1)
                        RenameItem(mItems.First(i => i.Path == sel[0]));
                    break;
                case Keys.Enter:
                    // Enter opens at most the first 15 selected items, in display order.
                    if (sel.Count > 0)
                        foreach (var it in mItems.Where(i => mSelected.Contains(i.Path)).Take(15))
                            OpenItem(it);
                    break;
                case Keys.A:
                    if (e.Control)
                    {
                        foreach (var it in mItems) mSelected.Add(it.Path);
                        Render();
                    }
                    break;
                case Keys.C:
                    if (e.Control && sel.Count > 0) CopyToClipboard(sel, false);
                    break;
                case Keys.X:
                    if (e.Control && sel.Count > 0) CopyToClipboard(sel, true);
                    break;
                case Keys.V:
                    if (e.Control) PasteHere();
                    break;
                case Keys.Back:
                    // Does nothing when there is no history.
                    GoBack();
                    break;
                case Keys.F5:
                    Reload();
                    break;
                case Keys.Escape:
                    mSelected.Clear();
                    Render();
                    break;
            }
        }

        // ------------------------------------------------------------------ file actions

        public void ToggleRoll()
        {
            // Flips the stored roll state and drops any peek, so the new state shows at once. It
            // then resizes the window and reports the change to the manager.
            Data.Rolled = !Data.Rolled;
            PeekUnrolled = false;
            FitRollState();
            mMgr.SettingsChanged(this);
        }

        private void OpenItem(GridItem it)
        {
            // Folders open inside a portal when the manager allows browsing in portals. Everything
            // else, including folders in a grid, goes to FileOps.Open.
            if (it.IsDir && Data.Kind == GridKind.Portal && mMgr.BrowseInPortals)
                ShowFolder(it.Path, true);
            else
                FileOps.Open(it.Path);
        }

        private void RenameItem(GridItem it)
        {
            using (TextPrompt tp = new TextPrompt("Rename", "New name for \"" + it.Name + "\":", it.Name,
                "Type the new name. Keep the ending (for example .docx) or Windows may not know which program opens it."))
            {
                tp.Shown += (s, e) =>
                {
                    // select the file name, not the extension, like Explorer does
                    tp.Box.Select(0, it.IsDir || it.Ext.Length == 0 ? it.Name.Length : it.Name.Length - it.Ext.Length);
                };
                // A cancel, an unchanged name or an empty name leaves the item alone. There is no
                // Reload here; the watcher's Renamed event schedules one.
                if (tp.ShowDialog() != DialogResult.OK || tp.Value == it.Name || tp.Value.Length == 0)
                    return;
                // FileOps.Rename returns an error message, or null on success.
                string err = FileOps.Rename(it.Path, tp.Value);
                if (err != null)
                    MessageBox.Show(err, "Rename", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                else
                    mMgr.Log("Renamed \"" + it.Name + "\" to \"" + tp.Value + "\" in " + Data.Title, 0);
            }
        }

        private void RecycleSelected()
        {
            // Recycles each selected path in turn, logs how many were selected, and rereads at
            // once instead of waiting for the watcher.
            var paths = SelectedPaths();
            foreach (string p in paths)
                FileOps.Recycle(p);
            mMgr.Log("Sent " + paths.Count + " item(s) from " + Data.Title + " to the Recycle Bin", 0);
            Reload();
        }

        private void CopyToClipboard(List<string> paths, bool cut)
        {
            // Cut paths are reported to the manager with 600, where a drag out passes 60.
            if (cut)
                mMgr.ExpectOnDesktop(paths, 600);
            // Puts the paths on the clipboard as a file drop list, together with the shell's
            // Preferred DropEffect value, which tells a paste target whether to move or copy.
            DataObject d = new DataObject();
            StringCollection sc = new StringCollection();
            sc.AddRange(paths.ToArray());
            d.SetFileDropList(sc);
            d.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes(cut ? 2 : 5)));  // cut = move (2), copy = copy|link (5)
            // true keeps the data on the clipboard after the program exits.
            Clipboard.SetDataObject(d, true);
        }

        private void PasteHere()
        {
            if (!Clipboard.ContainsFileDropList())
                return;
            // The first four bytes of Preferred DropEffect are read as an integer, and bit 2 set
            // means the files were cut, so they are moved. If the value is missing or cannot be
            // read, the paste copies.
            var paths = Clipboard.GetFileDropList().Cast<string>().ToList();
            bool move = false;
            try
            {
                MemoryStream ms = Clipboard.GetData("Preferred DropEffect") as MemoryStream;
                if (ms != null)
                {
                    byte[] b = new byte[4];
                    ms.Read(b, 0, 4);
                    move = (BitConverter.ToInt32(b, 0) & 2) != 0;
                }
            }
            catch { }
            FileOps.MoveOrCopy(paths, CurrentFolder, !move);
            // After a move the source paths no longer exist, so the clipboard is cleared.
            if (move)
                Clipboard.Clear();
            Reload();
        }

        private void StartDragOut()
        {
            var paths = SelectedPaths();
            if (paths.Count == 0)
                return;
            DataObject d = new DataObject(DataFormats.FileDrop, paths.ToArray());
            // Reported to the manager before DoDragDrop, which returns only after the drop has
            // been handled.
            mMgr.ExpectOnDesktop(paths, 60);
            mMgr.DraggingFrom = this;
            try
            {
                // DoDragDrop blocks until the drag ends, so DraggingFrom is set only for its
                // length; a grid receiving the drop reads it to reload the source. finally clears
                // it even if the drag throws, and the Reload afterwards reflects whatever the drop
                // target did.
                DoDragDrop(d, DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link);
            }
            finally
            {
                mMgr.DraggingFrom = null;
            }
            Reload();
        }

        // ------------------------------------------------------------------ drop target

        /// <summary>The folder an item dropped at (x,y) should land in: a folder item under the pointer, else this grid's folder.</summary>
        private string DropTarget(Point screenPt, out int folderIndex)
        {
            Point p = PointToClient(screenPt);
            folderIndex = ItemAt(p);
            // folderIndex tells OnDragOver which folder cell to highlight. It is -1 whenever the
            // drop goes to this grid's own folder, including over a file item.
            if (folderIndex >= 0 && mItems[folderIndex].IsDir)
                return mItems[folderIndex].Path;
            folderIndex = -1;
            return CurrentFolder;
        }

        private DragDropEffects EffectFor(DragEventArgs e, string target, List<string> files)
        {
            // A missing or nonexistent target refuses the drop outright.
            if (string.IsNullOrEmpty(target) || !Directory.Exists(target))
                return DragDropEffects.None;
            // Refuse impossible drops: onto itself or into the folder it already holds.
            if (files.Any(f => f.Equals(target, StringComparison.OrdinalIgnoreCase)))
                return DragDropEffects.None;
            // Refused only when every item already lies in the target folder; a mix of items from
            // inside and outside it is allowed.
            if (files.All(f => string.Equals(Path.GetDirectoryName(f), target.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)))
                return DragDropEffects.None;
            // KeyState bit 8 is the Ctrl key.
            if ((e.KeyState & 8) != 0 && (e.AllowedEffect & DragDropEffects.Copy) != 0)
                return DragDropEffects.Copy;                    // ctrl held
            // Every item on the same drive root as the target means a move, and roots compare
            // case-insensitively. D:\a.txt dropped on a grid in C:\Grid falls through to a copy.
            if (files.All(f => string.Equals(Path.GetPathRoot(f), Path.GetPathRoot(target), StringComparison.OrdinalIgnoreCase)) && (e.AllowedEffect & DragDropEffects.Move) != 0)
                return DragDropEffects.Move;
            if ((e.AllowedEffect & DragDropEffects.Copy) != 0)
                return DragDropEffects.Copy;
            return DragDropEffects.None;
        }

        private static List<string> FilesOf(IDataObject d)
        {
            // Returns an empty list when the data carries no file drop, which makes every handler
            // refuse it.
            if (d.GetDataPresent(DataFormats.FileDrop) && d.GetData(DataFormats.FileDrop) is string[] a)
                return a.ToList();
            return new List<string>();
        }

        protected override void OnDragEnter(DragEventArgs e)
        {
            base.OnDragEnter(e);
            // Marks the drag as active and reuses OnDragOver, so the effect and highlight are set
            // from the first moment.
            mDropping = true;
            OnDragOver(e);
        }

        protected override void OnDragOver(DragEventArgs e)
        {
            base.OnDragOver(e);
            List<string> files = FilesOf(e.Data);
            int folderIndex;
            string target = DropTarget(new Point(e.X, e.Y), out folderIndex);
            e.Effect = files.Count == 0 ? DragDropEffects.None : EffectFor(e, target, files);
            // A rolled grid unrolls as a peek while something is dragged over it, so its folder
            // items can take the drop.
            if (Data.Rolled && !PeekUnrolled)
            {
                PeekUnrolled = true;
                FitRollState();
            }
            // Redraws only when the highlighted folder changes, or on the first pass after
            // entering.
            if (folderIndex != mDropHover || !mDropping)
            {
                mDropHover = folderIndex;
                mDropping = true;
                Render();
            }
            // edge auto-scroll
            Point pc = PointToClient(new Point(e.X, e.Y));
            // Holding the drag within Px(20) of the bottom or Px(14) of the top scrolls by Px(12)
            // on every DragOver event. Draw clamps any overshoot past the end.
            if (pc.Y > mContentRect.Bottom - Px(20) && mScroll < mContentHeight - mContentRect.Height)
            {
                mScroll += Px(12);
                Render();
            }
            else if (pc.Y < mContentRect.Top + Px(14) && mScroll > 0)
            {
                mScroll -= Px(12);
                Render();
            }
        }

        protected override void OnDragLeave(EventArgs e)
        {
            base.OnDragLeave(e);
            // Clears the drop highlight and brightened border.
            mDropping = false;
            mDropHover = -1;
            Render();
        }

        protected override void OnDragDrop(DragEventArgs e)
        {
            base.OnDragDrop(e);
            mDropping = false;
            mDropHover = -1;
            List<string> files = FilesOf(e.Data);
            int folderIndex;
            string target = DropTarget(new Point(e.X, e.Y), out folderIndex);
            // The effect is worked out again from the drop point, because the pointer may have
            // moved since the last DragOver.
            DragDropEffects eff = EffectFor(e, target, files);
            Render();
            // The source is told that no effect took place; the files are moved or copied below by
            // FileOps.MoveOrCopy.
            e.Effect = DragDropEffects.None;
            if (files.Count == 0 || eff == DragDropEffects.None)
                return;
            // Read before the file operation. When the drag came from another grid, that grid is
            // reloaded too, so the moved items leave it at once.
            GridWindow src = mMgr.DraggingFrom;
            int n = FileOps.MoveOrCopy(files, target, eff == DragDropEffects.Copy);
            // The log names the subfolder when the drop landed on a folder item; MoveOrCopy's
            // return value is the logged count.
            mMgr.Log((eff == DragDropEffects.Copy ? "Copied " : "Moved ") + n + " item(s) into " + Data.Title
                     + (target != CurrentFolder ? " \\ " + Path.GetFileName(target) : ""), 1);
            Reload();
            if (src != null)
                src.Reload();
        }

        // ------------------------------------------------------------------ menus

        private ToolStripMenuItem MI(string text, Action click, string tip = null, bool check = false, bool enabled = true)
        {
            // Builds a menu item with the given check, enabled state and tooltip; the click
            // handler is attached only when an action is given.
            ToolStripMenuItem m = new ToolStripMenuItem(text) { Checked = check, Enabled = enabled, ToolTipText = tip };
            if (click != null)
                m.Click += (s, e) => { click(); };
            return m;
        }

        private ContextMenuStrip NewMenu()
        {
            // Every menu of this window gets the same renderer, font and tooltip behaviour.
            ContextMenuStrip m = new ContextMenuStrip
            {
                Renderer = new ToolStripProfessionalRenderer(new ModernColors()),
                ShowItemToolTips = true,
                Font = Theme.UiFont
            };
            // Dispose the menu once it has finished closing. Doing it synchronously inside
            // Closed would cancel the click the user just made.
            m.Closed += (s, e) => BeginInvoke((Action)(() => m.Dispose()));
            return m;
        }

        private ContextMenuStrip ItemMenu()
        {
            // Built fresh on each right click from the selection at that moment, and the lambdas
            // capture that list, so the menu keeps acting on it while open. With nothing selected,
            // an empty menu comes back.
            ContextMenuStrip m = NewMenu();
            var sel = mItems.Where(i => mSelected.Contains(i.Path)).ToList();
            GridItem first = sel.FirstOrDefault();
            if (first == null)
                return m;

            string what = sel.Count == 1 ? "\"" + first.Display + "\"" : sel.Count + " items";
            // Like Enter, Open opens at most 15 items; bold marks it as the double-click action.
            ToolStripMenuItem open = MI("Open", () => { foreach (var it in sel.Take(15)) OpenItem(it); }, "Opens " + what + " just like double-clicking does.");
            open.Font = new Font(open.Font, FontStyle.Bold);
            m.Items.Add(open);
            if (sel.Count == 1 && !first.IsDir)
                m.Items.Add(MI("Open with...", () => FileOps.OpenWith(first.Path), "Lets you pick which program opens this file (Windows' \"Open with\" window)."));
            if (sel.Count == 1)
                m.Items.Add(MI("Open file location", () => FileOps.ShowInExplorer(first.Path), "Opens the folder that holds this item in File Explorer, with the item highlighted."));
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(MI("Cut", () => CopyToClipboard(sel.Select(i => i.Path).ToList(), true), "Ctrl+X. Then Paste in another grid or folder to MOVE " + what + " there."));
            m.Items.Add(MI("Copy", () => CopyToClipboard(sel.Select(i => i.Path).ToList(), false), "Ctrl+C. Then Paste anywhere to make a copy of " + what + "."));
            if (sel.Count == 1)
                m.Items.Add(MI("Rename", () => RenameItem(first), "F2. Gives this item a new name."));
            m.Items.Add(MI("Delete", RecycleSelected, "Delete key. Sends " + what + " to the Recycle Bin, so you can get it back if you change your mind."));
            m.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem moveTo = new ToolStripMenuItem("Move to") { ToolTipText = "Moves " + what + " to the desktop or into another grid." };
            moveTo.DropDownItems.Add(MI("Desktop", () => MoveSelectedTo(Store.Desktop, "the desktop"), "Puts " + what + " back on the plain desktop, outside any grid."));
            // Move to lists the desktop and every other grid (portals excluded), taking each
            // target from that grid's current folder.
            foreach (GridWindow f in mMgr.Grids.Where(f => f != this && f.Data.Kind == GridKind.Grid))
                moveTo.DropDownItems.Add(MI(f.Data.Title, () => MoveSelectedTo(f.CurrentFolder, f.Data.Title), "Moves " + what + " into the \"" + f.Data.Title + "\" grid."));
            m.Items.Add(moveTo);
            m.Items.Add(new ToolStripSeparator());
            if (sel.Count == 1)
                m.Items.Add(MI("Properties", () => Native.ShowProperties(first.Path), "Opens Windows' Properties window for this item (size, dates, security, shortcut target...)."));
            return m;
        }

        private void MoveSelectedTo(string folder, string name)
        {
            // A move to the desktop is reported to the manager first, as in a drag out. The move
            // then runs, this grid rereads, and the manager is asked to reload the target folder.
            var paths = SelectedPaths();
            if (string.Equals(folder.TrimEnd('\\'), Store.Desktop.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                mMgr.ExpectOnDesktop(paths, 60);
            int n = FileOps.MoveOrCopy(paths, folder, false);
            mMgr.Log("Moved " + n + " item(s) from " + Data.Title + " to " + name, 1);
            Reload();
            mMgr.ReloadFolder(folder);
        }

        public ContextMenuStrip GridMenu()
        {
            // Opened both from the title bar at a screen point and from the content area. Each
            // settings entry writes into Data and calls Changed, and check marks show the Data
            // values at the moment the menu is built.
            ContextMenuStrip m = NewMenu();
            bool portal = Data.Kind == GridKind.Portal;

            m.Items.Add(MI("New grid", () => mMgr.NewGrid(Cursor.Position, null, null), "Creates a new empty grid where you right-clicked. Drag files into it to fill it."));
            m.Items.Add(MI("New Folder Portal...", () => mMgr.NewPortal(Cursor.Position, null), "Creates a box that shows any folder (Documents, Downloads, a network share...) right on the desktop. Nothing is moved."));
            m.Items.Add(new ToolStripSeparator());

            m.Items.Add(MI("Rename grid...", RenameGrid, "Changes the name shown in this grid's title bar" + (portal ? "." : " (its storage folder is renamed too).")));
            ToolStripMenuItem colorMenu = new ToolStripMenuItem("Color") { ToolTipText = "The color of the grid's shaded background and title bar." };
            foreach (var kv in GridManager.Palette)
            {
                Color c = kv.Item2;
                // Palette colors are compared by ARGB value, so the check mark appears only on an
                // exact match. c is a per-iteration local, so each lambda keeps its own color.
                ToolStripMenuItem mi = MI(kv.Item1, () => { Data.Color = c; Changed(); }, null, Data.Color.ToArgb() == c.ToArgb(), true);
                mi.Image = Swatch(c);
                colorMenu.DropDownItems.Add(mi);
            }
            colorMenu.DropDownItems.Add(new ToolStripSeparator());
            colorMenu.DropDownItems.Add(MI("Custom color...", () =>
            {
                using (ColorDialog cd = new ColorDialog { Color = Data.Color, FullOpen = true })
                    if (cd.ShowDialog() == DialogResult.OK)
                    {
                        Data.Color = cd.Color;
                        Changed();
                    }
            }, "Pick any color you like."));
            m.Items.Add(colorMenu);

            ToolStripMenuItem seeThrough = new ToolStripMenuItem("See-through") { ToolTipText = "How much of the wallpaper shows through the grid background. Icons always stay solid." };
            // Opacity is stored as the percentage itself, and Draw maps it to alpha, so 0 still
            // leaves alpha 8 while 100 gives 238.
            foreach (int pct in new[] { 0, 15, 30, 45, 60, 75, 90, 100 })
                seeThrough.DropDownItems.Add(MI(pct == 100 ? "Solid" : (pct == 0 ? "Invisible background (icons only)" : pct + " % shaded"),
                    () => { Data.Opacity = pct; Changed(); }, null, Data.Opacity == pct, true));
            m.Items.Add(seeThrough);

            ToolStripMenuItem size = new ToolStripMenuItem("Icon size") { ToolTipText = "How big the icons in this grid are." };
            foreach (var kv in new[] { new Tuple<string, int>("Small", 32), new Tuple<string, int>("Medium", 48), new Tuple<string, int>("Large", 64), new Tuple<string, int>("Extra large", 96) })
            {
                int v = kv.Item2;
                size.DropDownItems.Add(MI(kv.Item1, () => { Data.IconSize = v; Changed(); }, null, Data.IconSize == v, true));
            }
            size.DropDownItems.Add(new ToolStripSeparator());
            size.DropDownItems.Add(MI("Large icons", () => { Data.View = "icons"; Changed(); }, "Big icons with their names underneath, like the desktop.", Data.View == "icons", true));
            size.DropDownItems.Add(MI("List", () => { Data.View = "list"; Changed(); }, "One item per line with a small icon: fits many more items in a small grid.", Data.View == "list", true));
            m.Items.Add(size);

            ToolStripMenuItem sort = new ToolStripMenuItem("Sort by") { ToolTipText = "The order of the items. Folders always come first, like in Explorer." };
            foreach (var kv in new[] { new Tuple<string, string>("Name", "name"), new Tuple<string, string>("Type (file ending)", "type"), new Tuple<string, string>("Date changed", "date"), new Tuple<string, string>("Size", "size") })
            {
                string v = kv.Item2;
                sort.DropDownItems.Add(MI(kv.Item1, () => { Data.Sort = v; Changed(); }, null, Data.Sort == v, true));
            }
            sort.DropDownItems.Add(new ToolStripSeparator());
            sort.DropDownItems.Add(MI("Reverse order", () => { Data.SortDescending = !Data.SortDescending; Changed(); }, "Z to A, newest first, biggest first.", Data.SortDescending, true));
            m.Items.Add(sort);

            ToolStripMenuItem look = new ToolStripMenuItem("Icon look") { ToolTipText = "Calm the desktop down: fade or recolor the icons in this grid." };
            look.DropDownItems.Add(MI("Normal", () => { Data.Look = "normal"; Changed(); }, "Icons in their own colors.", Data.Look == "normal", true));
            look.DropDownItems.Add(MI("Faded until I point at it", () => { Data.Look = "fade"; Changed(); }, "The whole grid fades into the wallpaper and comes back as soon as the mouse is over it.", Data.Look == "fade", true));
            look.DropDownItems.Add(MI("Grayscale", () => { Data.Look = "grey"; Changed(); }, "Icons in shades of gray: less visual noise.", Data.Look == "grey", true));
            look.DropDownItems.Add(MI("Tinted with the grid color", () => { Data.Look = "tint"; Changed(); }, "Icons take on the grid's color, for a uniform look.", Data.Look == "tint", true));
            look.DropDownItems.Add(new ToolStripSeparator());
            // Toggling thumbnails clears the shared icon cache, so every icon is fetched again
            // under the new setting.
            look.DropDownItems.Add(MI("Show photo and video thumbnails", () => { Data.Thumbnails = !Data.Thumbnails; ShellIcons.Clear(); Changed(); },
                "On: pictures and videos show a small preview of themselves. Off: they show the plain file-type icon.", Data.Thumbnails, true));
            // Toggles between left and centre. Any other stored value counts as not left, so the
            // first click sets it to left.
            look.DropDownItems.Add(MI("Title on the left", () => { Data.TitleAlign = Data.TitleAlign == "left" ? "center" : "left"; Changed(); },
                "On: the title starts at the left. Off: it is centered.", Data.TitleAlign == "left", true));
            m.Items.Add(look);
            m.Items.Add(new ToolStripSeparator());

            m.Items.Add(MI("Roll up", ToggleRoll, "Shrinks the grid to just its title bar to keep the desktop clear. Point at it to peek inside; double-click the title to unroll. Shortcut: double-click the title.", Data.Rolled, true));
            m.Items.Add(MI("Lock position and size", () => { Data.Locked = !Data.Locked; Changed(); }, "Stops the grid being moved or resized by accident. A small padlock shows in its title bar.", Data.Locked, true));
            m.Items.Add(new ToolStripSeparator());

            if (portal)
            {
                m.Items.Add(MI("Change folder...", ChangePortalFolder, "Choose which folder this portal shows."));
                // Disabled when there is no folder, or when GetDirectoryName yields no parent for
                // the trimmed path.
                m.Items.Add(MI("Go up one folder", () =>
                {
                    string parent = Path.GetDirectoryName(CurrentFolder.TrimEnd('\\'));
                    if (parent != null)
                        ShowFolder(parent, true);
                }, "Shows the folder that contains this one.", false,
                    !string.IsNullOrEmpty(CurrentFolder) && Path.GetDirectoryName(CurrentFolder.TrimEnd('\\')) != null));
            }
            m.Items.Add(MI("Open folder in Explorer", () => FileOps.Open(CurrentFolder), "Opens the folder behind this " + (portal ? "portal" : "grid") + " in File Explorer."));
            // Enabled only if the clipboard holds a file list at the moment the menu is built.
            m.Items.Add(MI("Paste", PasteHere, "Ctrl+V. Puts the files you cut or copied into this " + (portal ? "folder." : "grid."), false, Clipboard.ContainsFileDropList()));
            m.Items.Add(MI("Refresh", Reload, "F5. Reads the folder again."));
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(MI("DeskGrid settings...", () => mMgr.ShowMain(this, false), "Opens the DeskGrid window: every grid and setting in one place, sorting rules, snapshots and help."));
            m.Items.Add(MI(portal ? "Remove this portal" : "Remove this grid...", () => mMgr.RemoveGrid(this, true), portal ? "Takes the portal off the desktop. The folder it showed is not touched." : "Takes the grid off the desktop and puts its files back on the desktop. Nothing is deleted."));
            return m;
        }

        private static Bitmap Swatch(Color c)
        {
            // A 16×16 sample of the color with a gray outline for the color menu. The bitmap goes
            // to the menu item and is not disposed here.
            Bitmap b = new Bitmap(16, 16);
            using (Graphics g = Graphics.FromImage(b))
            using (SolidBrush br = new SolidBrush(c))
            {
                g.FillRectangle(br, 1, 1, 14, 14);
                g.DrawRectangle(Pens.Gray, 1, 1, 13, 13);
                return b;
            }
        }

        private void Changed()
        {
            // The common end of every settings change: re-sort and redraw locally, then report to
            // the manager.
            ApplySettings();
            mMgr.SettingsChanged(this);
        }

        private void RenameGrid()
        {
            using (TextPrompt tp = new TextPrompt("Rename grid", "Name for this grid:", Data.Title,
                "The name shown in the grid's title bar, for example \"Apps\", \"Work\" or \"Screenshots\"."))
            {
                // A blank name is ignored; the trimmed name is passed to the manager, which
                // carries out the rename.
                if (tp.ShowDialog() != DialogResult.OK || tp.Value.Trim().Length == 0)
                    return;
                mMgr.RenameGrid(this, tp.Value.Trim());
            }
        }

        private void ChangePortalFolder()
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog
            {
                Description = "Choose the folder this portal shows on the desktop",
                SelectedPath = Data.Folder,
                ShowNewFolderButton = true
            })
            {
                if (dlg.ShowDialog() != DialogResult.OK)
                    return;
                // Replaces the portal's folder and starts a fresh history. A portal still carrying
                // the default title, or none, takes the chosen folder's name. ShowFolder rereads,
                // then Changed redraws and reports the new settings.
                Data.Folder = dlg.SelectedPath;
                if (Data.Title == "New Folder Portal" || Data.Title.Length == 0)
                    Data.Title = Path.GetFileName(dlg.SelectedPath.TrimEnd('\\'));
                ShowFolder(Data.Folder, false);
                Changed();
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Releases the watcher (errors are ignored, as in Watch), the reload timer and the
            // tooltip. A read still running sees IsDisposed in its continuation and drops its
            // result.
            if (disposing)
            {
                try { if (mWatcher != null) mWatcher.Dispose(); }
                catch { }
                mReloadTimer.Dispose();
                mTip.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
