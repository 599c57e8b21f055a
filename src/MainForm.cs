/*
 * Builds the main settings window and keeps it in step with the shared GridManager. The window has
 * a ribbon, a File menu, a left column that counts and lists every grid, and five tabs: a start
 * guide, settings for the selected grid, sorting rules, global options and an activity log.
 * Commands and edits are passed to the manager, which raises Changed and Logged; OnChanged
 * rebuilds both lists and reloads every control from the manager's data, and OnLogged adds a row
 * at the top of the log. While controls are being filled from data, the mLoading flag is set so
 * that their change handlers do not write those values straight back. mSel holds the grid being
 * edited, and ShowGrid copies its GridData into the Grid settings controls. All sizes are physical
 * pixels scaled by S, and Fit registers refit actions that RefitAll reruns after load, after show
 * and on tab switches.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DeskGrid.UI;

namespace DeskGrid
{
    /// <summary>
    /// The Office-style window that shows up when you double-click the DeskGrid icon in the notification area.
    /// Everything here also exists on the right-click menu of the tray icon and of each grid, but this window explains
    /// it and is where rules, options and the activity list live.
    /// </summary>
    internal class MainForm : Form
    {
        /// <summary>
        /// Shared manager that owns the grids, rules and options. Its Changed and Logged events are
        /// subscribed in the constructor and unsubscribed when the form closes.
        /// </summary>
        private readonly GridManager mMgr;
        /// <summary>
        /// Ratio of the monitor DPI to 96, measured once in the constructor. For example, at 144
        /// DPI it is 1.5, so S(300) gives 450 pixels.
        /// </summary>
        private readonly float mScale;

        private Ribbon mRibbon;
        private FlatTabs mTabs;
        /// <summary>
        /// The grid list on the left, the rule list on the Rules tab and the log on the Activity
        /// tab. All three are cleared and refilled from manager data rather than edited in place,
        /// except the log, which only grows at the top.
        /// </summary>
        private BufferedListView mGridList, mRuleList, mLogList;
        private Label mCounter, mCounterNote, mNoGrid;
        private TextBox tTitle;
        private ComboBox cColor, cOpacity, cIcon, cView, cSort, cLook, cAlign;
        private CheckBox kDesc, kRolled, kLocked, kThumbs;
        private Label lFolder, lKind;
        private Button bFolder, bOpenFolder, bRemove, bFind;
        private CheckBox oQuick, oQuickIcons, oAuto, oSnap, oBrowse, oStart, oHoverRoll, oUpdate;
        private ComboBox oPeek;
        private Label oPeekErr;
        private CheckBox rAuto;
        private ToolStripStatusLabel mSbStatus, mSbUpdate;
        private Panel mGridPage;
        /// <summary>
        /// The grid currently shown on the Grid settings tab. Null means the placeholder label
        /// shows instead of the controls. OnChanged resets it to null once the grid is no longer in
        /// mMgr.Grids.
        /// </summary>
        private GridWindow mSel;
        /// <summary>
        /// A fresh File menu is built on every click, and the previous one is disposed first.
        /// </summary>
        private ContextMenuStrip mFileMenu;
        /// <summary>
        /// Bitmaps backing the grid list's image list. They are disposed and rebuilt on every
        /// OnChanged, so each refresh does not leave the old swatches behind.
        /// </summary>
        private readonly List<Bitmap> mSwatches = new List<Bitmap>();
        /// <summary>
        /// True while controls are being set from data. Every change handler that writes to a grid,
        /// a rule or an option checks this flag first, so programmatic updates do not loop back
        /// into the manager.
        /// </summary>
        private bool mLoading;

        /// <summary>
        /// These indexes must match the order of the AddPage calls in BuildUi.
        /// </summary>
        private const int TabStart = 0, TabGrid = 1, TabRules = 2, TabOptions = 3, TabActivity = 4;

        /// <summary>Scale a design-time pixel value to the monitor DPI.</summary>
        private int S(float v) { return (int)Math.Round(v * mScale); }

        /// <summary>
        /// The order matters. The scale must be known before BuildUi, because every S call uses it.
        /// Events are hooked only after the controls exist, and OnChanged then fills them for the
        /// first time.
        /// </summary>
        public MainForm(GridManager mgr)
        {
            mMgr = mgr;
            // We lay the form out at physical pixels ourselves, so turn off automatic scaling entirely.
            // (Leaving it on made the form grow a second time after controls had already been sized.)
            AutoScaleMode = AutoScaleMode.None;
            // CreateGraphics reports the DPI of the form's screen. For example, 120 DPI gives
            // mScale 1.25.
            using (Graphics g = CreateGraphics())
                mScale = g.DpiX / 96f;
            Font = Theme.UiFont;

            BackColor = Theme.Window;
            Text = "DeskGrid " + AppInfo.Version;
            Icon = Program.AppIcon;
            StartPosition = FormStartPosition.CenterScreen;
            // The 1080 by 720 design size becomes 1350 by 900 at a scale of 1.25. The minimum size
            // is scaled the same way.
            Size = new Size(S(1080), S(720));
            MinimumSize = new Size(S(820), S(560));

            // BuildUi creates every control that OnChanged and ShowGrid later fill in.
            BuildUi();

            mMgr.Changed += OnChanged;
            mMgr.Logged += OnLogged;
            // Unhooking on close stops the manager's events from reaching a closed form. OnChanged
            // and OnLogged also check IsDisposed.
            FormClosed += delegate { mMgr.Changed -= OnChanged; mMgr.Logged -= OnLogged; };
            // The notice is shown only when the user closes the window, not when the application
            // exits or Windows shuts down. The static flag limits it to once per process.
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                // The window closing should not stop DeskGrid. Say so once.
                if (!sToldStillRunning && e.CloseReason == CloseReason.UserClosing)
                {
                    // The flag is set before the message box, so it is already set while the box
                    // is open.
                    sToldStillRunning = true;
                    MessageBox.Show(this,
                        "DeskGrid keeps running in the notification area (bottom-right, next to the clock) so your grids stay on the desktop.\r\n\r\n" +
                        "Double-click its icon there to open this window again, or right-click it for quick options. " +
                        "To close DeskGrid completely, use File > Exit DeskGrid.",
                        "DeskGrid is still running", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            // Fills the counter, the lists and the option controls with the manager's current
            // state.
            OnChanged();
            // Replays the activity the manager already holds. AddLog inserts each row at the top,
            // so the last entry enumerated ends up first.
            foreach (var e in mMgr.Activity) AddLog(e.Item1, e.Item2, e.Item3);
        }

        /// <summary>
        /// Static, so it is shared by every MainForm in the process, not reset per window.
        /// </summary>
        private static bool sToldStillRunning;
        /// <summary>
        /// A single tooltip provider for the whole window. Tips stay up for 32 seconds and appear
        /// even when the form is not the active window.
        /// </summary>
        private readonly ToolTip mTips = new ToolTip { AutoPopDelay = 32000, InitialDelay = 400, ReshowDelay = 100, ShowAlways = true };

        /// <summary>Shows the beginner's guide tab.</summary>
        public void ShowWelcome() { mTabs.SelectedIndex = TabStart; }

        /// <summary>Selects a grid in the list and opens its settings tab.</summary>
        public void SelectGrid(GridWindow f)
        {
            // Rows are matched by reference on Tag. ShowGrid is then called directly, so the page
            // is filled even when no row matches f.
            foreach (ListViewItem li in mGridList.Items) li.Selected = li.Tag == f;
            // Switching tabs raises SelectedIndexChanged, which runs RefitAll.
            mTabs.SelectedIndex = TabGrid;
            // ShowGrid sets mSel, which the ribbon's Find on screen button and the settings
            // handlers act on.
            ShowGrid(f);
        }

        // --------------------------------------------------------------- UI construction

        private void BuildUi()
        {
            // The ribbon is built before the pages because the pages' handlers refer to
            // ribbon-backed state only when they run. Only the ribbon's Z order matters, and it is
            // set below.
            BuildRibbon();

            // Left column: the list of grids and what DeskGrid has on screen right now.
            FlowLayoutPanel left = new FlowLayoutPanel { Dock = DockStyle.Left, Width = S(300), Padding = new Padding(S(10), S(10), S(4), S(10)), FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Theme.Window };
            // Inner width is the column width minus the left and right padding (10 + 4 at design
            // size), so the cards fit without a horizontal scroll bar.
            int leftInner = S(300) - S(14);

            // Fixed-height card. The list card below takes whatever height is left.
            Card count = new Card("Grids on your desktop", mScale) { Width = leftInner, Height = S(118), Margin = new Padding(0, 0, 0, S(10)) };
            {
                VStack s = new VStack { Dock = DockStyle.Fill };
                // mCounter shows the total number of windows in mMgr.Grids, with grids and portals
                // counted together.
                mCounter = s.Add(new Label { Text = "0", Font = Theme.CounterFont, ForeColor = Theme.Accent, AutoSize = false }, 0);
                // mCounterNote is filled by OnChanged with the item count, the portal count and a
                // hidden marker.
                mCounterNote = s.Add(new Label { Text = "", ForeColor = Theme.TextMuted, AutoSize = false }, 0);
                count.Controls.Add(s);
            }
            mTips.SetToolTip(mCounter, "How many grids and Folder Portals are on your desktop right now.");
            left.Controls.Add(count);

            Card listCard = new Card("Your grids  ·  click one to change it", mScale) { Width = leftInner, Margin = new Padding(0) };
            // A single selection with HideSelection off, so the chosen grid stays highlighted
            // while the user works on a tab.
            mGridList = new BufferedListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false, BorderStyle = BorderStyle.None, HeaderStyle = ColumnHeaderStyle.Nonclickable };
            mGridList.Columns.Add("Name", S(170));
            mGridList.Columns.Add("Items", S(60), HorizontalAlignment.Right);
            // Image size follows the DPI. OnChanged draws swatches of exactly this size.
            mGridList.SmallImageList = new ImageList { ImageSize = new Size(S(16), S(16)), ColorDepth = ColorDepth.Depth32Bit };
            // Selection change also fires when rows are deselected or cleared, for example during
            // OnChanged's rebuild. The count check ignores those events.
            mGridList.SelectedIndexChanged += delegate { if (mGridList.SelectedItems.Count > 0) ShowGrid((GridWindow)mGridList.SelectedItems[0].Tag); };
            // A double-click only switches to the settings tab when a grid is already selected.
            mGridList.DoubleClick += delegate { if (mSel != null) mTabs.SelectedIndex = TabGrid; };
            mTips.SetToolTip(mGridList, "YOUR GRIDS\r\nEvery grid and Folder Portal on the desktop, with how many items each holds.\r\nClick one to see and change its settings on the Grid settings tab. Right-click a grid on the desktop for the same options.");
            listCard.Controls.Add(mGridList);
            left.Controls.Add(listCard);

            // The list card fills the rest of the column but is never shorter than 120 design
            // pixels. For example, a column 700 high with a 118 counter card gives 700 - 118 - 30
            // = 552. The 30 covers the counter card's bottom margin and the column's padding.
            left.Resize += delegate { listCard.Height = Math.Max(S(120), left.ClientSize.Height - count.Height - S(30)); };

            // Tabs
            mTabs = new FlatTabs(mScale) { Dock = DockStyle.Fill };
            // Page order here defines the TabStart to TabActivity constants.
            mTabs.AddPage("Start here", BuildStartPage(), "A short guide for beginners: what grids are and how to use them.");
            mTabs.AddPage("Grid settings", BuildGridPage(), "Everything about the grid you picked on the left: name, color, see-through, icons, roll-up, lock.");
            mTabs.AddPage("Rules", BuildRulesPage(), "Rules send new desktop files into the right grid by themselves (screenshots, downloads, documents...).");
            mTabs.AddPage("Options", BuildOptionsPage(), "Settings for DeskGrid as a whole: quick-hide, the Peek hot key, snapping, starting with Windows.");
            mTabs.AddPage("Activity", BuildActivityPage(), "A time-stamped list of what DeskGrid has done: files sorted, grids created, problems.");

            // The right side pads its left edge less because the left column already adds 4 on its
            // right.
            Panel right = new Panel { Dock = DockStyle.Fill, Padding = new Padding(S(6), S(10), S(10), S(10)), BackColor = Theme.Window };
            Card tabCard = new Card("", mScale) { Dock = DockStyle.Fill, Padding = new Padding(1) };
            tabCard.Controls.Add(mTabs);
            right.Controls.Add(tabCard);

            // The status bar uses the same ModernColors renderer as the File menu.
            StatusStrip status = new StatusStrip { SizingGrip = true, BackColor = Theme.Window, Font = Theme.UiFont, Renderer = new ToolStripProfessionalRenderer(new ModernColors()), Padding = new Padding(S(8), 0, S(4), 0) };
            // Spring lets this label take up all spare width, so longer status text pushes the
            // version label to the right edge.
            mSbStatus = new ToolStripStatusLabel("Right-click any grid on the desktop for its options.") { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
            // Hidden until OnChanged finds a pending update.
            mSbUpdate = new ToolStripStatusLabel("") { IsLink = true, LinkColor = Theme.Success, ActiveLinkColor = Theme.Success, Visible = false, Font = Theme.UiFontBold, Image = FluentIcons.Get("refresh", S(16)) };
            // An async handler, so the window stays responsive while CheckForUpdates runs.
            mSbUpdate.Click += async delegate { await mMgr.CheckForUpdates(true); };
            ToolStripStatusLabel ver = new ToolStripStatusLabel("DeskGrid " + AppInfo.Version) { ForeColor = Theme.TextMuted };
            status.Items.AddRange(new ToolStripItem[] { mSbStatus, mSbUpdate, ver });

            // Z order: dock fills are added in reverse visual priority.
            Controls.Add(right);      // fill - added first so it is docked last
            // WinForms docks controls in reverse order of addition. The status bar and ribbon are
            // added last, so they claim the bottom and top edges first; the left column then takes
            // its strip, and the right panel fills what remains.
            Controls.Add(left);
            Controls.Add(mRibbon);    // must be added after the fills so the ribbon is reserved first
            Controls.Add(status);

            // Re-lay out once the window is on screen (form height is not final in the constructor, so the
            // layout gives controls their final size here).
            mTabs.SelectedIndexChanged += delegate { RefitAll(); };
            // Both Load and Shown trigger a refit, because the final client size is known only
            // once the form is about to appear.
            Shown += delegate { RefitAll(); };
            Load += delegate { RefitAll(); };
        }

        private void BuildRibbon()
        {
            // The ribbon gets the same scale factor, so its buttons match the rest of the window.
            mRibbon = new Ribbon(mScale);
            // Builds a new File menu for each click and shows it at the point the ribbon passes,
            // relative to the ribbon.
            mRibbon.FileMenuClick += delegate(Point p) { mFileMenu?.Dispose(); mFileMenu = FileMenu(); mFileMenu.Show(mRibbon, p); };
            mRibbon.VersionText = "Version " + AppInfo.Version;
            // The version text and the About button both open ShowAbout.
            mRibbon.VersionClick += ShowAbout;
            mRibbon.TutorialClick += delegate { mTabs.SelectedIndex = TabStart; };

            // Home
            RibbonTab home = new RibbonTab("Home");
            RibbonGroup create = home.Group("Create");
            // NewGrid's result goes straight to SelectGrid, so the new grid opens on the settings
            // tab.
            create.Large("New\ngrid", "add", delegate { SelectGrid(mMgr.NewGrid(null, null, null)); },
                "NEW GRID\nPuts a new, empty grid on the desktop (top right, wherever there is room).\nDrag files, folders or shortcuts from the desktop into it. Give it a name and color on the Grid settings tab.\nTip: you can also right-click any grid and choose New grid.");
            // NewPortal can return null, and then nothing is selected.
            create.Large("Folder\nportal", "open", delegate { GridWindow f = mMgr.NewPortal(null, null); if (f != null) SelectGrid(f); },
                "NEW FOLDER PORTAL\nShows any folder - Documents, Downloads, a shared folder on the server - in a box on the desktop.\nNothing is moved: it is a live window onto that folder. Double-click a folder inside it to browse in; the arrow in its title goes back.");
            // The form is passed as owner, so the manager's plan dialog can be modal to this
            // window.
            create.Large("Organize\nmy desktop", "clear", delegate { mMgr.OrganizeDesktop(this); },
                "ORGANIZE MY DESKTOP\nThe one-click tidy-up. DeskGrid looks at everything on your desktop, makes a grid for each kind of thing\n(Programs, Folders, Documents, Pictures, Videos...), moves the items in, and adds rules so new files of each kind\ngo into the right grid by themselves. It shows you the plan and asks before doing anything. Nothing is deleted.");

            RibbonGroup disp = home.Group("Show");
            // Passes the manager's toggle directly. The trailing lambda reads AllHidden, the state
            // that TickState asks the ribbon to refresh from.
            disp.Large("Hide\nall", "dismiss", mMgr.ToggleQuickHide,
                "HIDE ALL GRIDS (QUICK-HIDE)\nHides every grid (and the desktop icons, if that option is on) for a clean desktop. Click again to bring them back.\nShortcut: double-click any empty spot on the desktop.",
                null, () => mMgr.AllHidden);
            // Peek follows the same pattern, with Peeking as its state.
            disp.Large("Peek", "preview", mMgr.TogglePeek,
                "PEEK\nLifts every grid above your open windows and dims everything else, so you can reach your desktop without minimizing anything.\nPress the Peek hot key again, press Esc, or click the dark area to go back. Hot key: set on the Options tab.",
                null, () => mMgr.Peeking);
            // SetAllRolled only toggles grids whose state differs, so grids already rolled are
            // left alone.
            disp.Small("Roll up all", "arrowUp", delegate { SetAllRolled(true); }, "Rolls every grid up to just its title bar. Point at a title to peek inside.");
            disp.Small("Unroll all", "arrowDown", delegate { SetAllRolled(false); }, "Opens every rolled-up grid again.");
            // Does nothing while no grid is selected.
            disp.Small("Find on screen", "location", delegate { if (mSel != null) Flash(mSel); }, "Makes the selected grid blink a few times, so you can see where it is.", () => mSel != null);

            RibbonGroup sort = home.Group("Sort");
            // SortDesktopNow returns how many items were moved, and that count is shown in the
            // status bar.
            sort.Large("Sort desktop\nnow", "rules", delegate { int n = mMgr.SortDesktopNow(); SetStatus(n + " item(s) moved into grids by your rules."); },
                "SORT THE DESKTOP NOW\nApplies your rules to everything that is on the desktop right now.\n(New files are sorted automatically a few seconds after they arrive, if Automatic sorting is on.)");
            sort.Small("Add rule...", "add", AddRule, "Make a new rule: \"files like this go into that grid\".");
            // Flips the manager's AutoSort flag. The Rules and Options checkboxes reflect it the
            // next time OnChanged runs.
            sort.Small("Automatic sorting", "play", delegate { mMgr.AutoSort = !mMgr.AutoSort; },
                "AUTOMATIC SORTING\nOn (highlighted): new files that land on the desktop - downloads, screenshots, saved attachments - are moved\ninto the right grid by your rules, about 3 seconds after they arrive. Off: rules only run when you click Sort desktop now.",
                null, () => mMgr.AutoSort);

            RibbonGroup snaps = home.Group("Snapshots");
            // TakeSnapshot asks for a name before saving anything.
            snaps.Large("Take\nsnapshot", "save", TakeSnapshot,
                "TAKE A SNAPSHOT\nSaves where every grid is, how big it is and how it looks, plus your rules, under a name you choose.\nIf the layout ever gets messed up (a game changes the resolution, someone rearranges things), restore the snapshot.");
            // The menu is filled by FillRestoreMenu, which receives the strip to populate.
            snaps.LargeMenu("Restore\nsnapshot", "restore", FillRestoreMenu,
                "RESTORE A SNAPSHOT\nPuts your grids back exactly as a snapshot recorded them. Pick one from the list.\nFiles stay where they are; only positions, sizes, looks and rules go back.");

            // Help
            RibbonTab help = new RibbonTab("Help");
            RibbonGroup guide = help.Group("Help");
            // The Help tab's Start here and the ribbon's tutorial button both select the same tab.
            guide.Large("Start\nhere", "tutorial", delegate { mTabs.SelectedIndex = TabStart; },
                "START HERE\nA short beginner's guide to grids, portals, roll-up, quick-hide, peek and rules.");
            // FileOps.Open is given a web address here, so it opens in the browser.
            guide.Large("Watch the\nvideo", "play", delegate { FileOps.Open(AppInfo.Video); },
                "WATCH THE VIDEO\nA 2-minute narrated tour of DeskGrid: organizing the desktop, dragging files, customizing grids,\nroll-up, quick-hide, Peek, Folder Portals, rules, settings and automatic updates. Opens in your web browser.");
            guide.Large("User\nmanual", "help", delegate { FileOps.Open(AppInfo.Manual); },
                "USER MANUAL\nOpens the full DeskGrid manual, with pictures, in your web browser:\n" + AppInfo.Manual);
            // ShowText shows the release notes with a button that opens the notes address.
            guide.Large("What's\nnew", "history", delegate {
                ShowText("What's new in DeskGrid", AppInfo.ReleaseNotes, AppInfo.NotesUrl);
            }, "WHAT'S NEW\nShows what changed in each version of DeskGrid.");
            // The same update check as the status bar link and the File menu item.
            guide.Large("Check for\nupdates", "refresh", async delegate { await mMgr.CheckForUpdates(true); },
                "CHECK FOR UPDATES\nAsks Belvelor's download server whether a newer DeskGrid exists. If so, it shows what's new and asks before installing.\nDeskGrid also checks by itself when it starts and every 6 hours, and installs updates automatically (Options tab).");
            // The share dialog is modal to this window and disposed when it closes.
            guide.Large("Share\nDeskGrid", "share", delegate { using (ShareDialog d = new ShareDialog()) d.ShowDialog(this); },
                "SHARE DESKGRID\nTell a friend or co-worker about DeskGrid by e-mail, Gmail, Outlook, Messenger, WhatsApp, text message, Teams, Facebook or LinkedIn.\nYou can edit the message first; nothing is sent until you press Send.");
            guide.Large("About", "about", ShowAbout, "ABOUT\nVersion number, copyright and credits.");

            // Home comes first and is selected initially.
            mRibbon.Tabs.AddRange(new RibbonTab[] { home, help });
            mRibbon.SelectedIndex = 0;
        }

        private ContextMenuStrip FileMenu()
        {
            // The renderer and font match the status bar. ShowItemToolTips is needed for the
            // items' ToolTipText to appear.
            return new ContextMenuStrip
            {
                Renderer = new ToolStripProfessionalRenderer(new ModernColors()), ShowItemToolTips = true, Font = Theme.UiFont,
                Items =
                {
                    I("New grid", "add", delegate { SelectGrid(mMgr.NewGrid(null, null, null)); }, "Puts a new empty grid on the desktop."),
                    I("New Folder Portal...", "open", delegate { GridWindow f = mMgr.NewPortal(null, null); if (f != null) SelectGrid(f); }, "Shows any folder in a box on the desktop."),
                    I("Organize my desktop...", "clear", delegate { mMgr.OrganizeDesktop(this); }, "Makes grids for everything on the desktop and moves it in (asks first)."),
                    new ToolStripSeparator(),
                    I("Take a snapshot...", "save", TakeSnapshot, "Saves the whole layout under a name."),
                    I("Open the grids folder", "open", delegate { FileOps.Open(Store.GridRoot); }, "Opens Desktop\\DeskGrid in Explorer: one folder per grid, holding that grid's files."),
                    I("Put everything back on the desktop...", "restore", mMgr.PutEverythingBack, "Moves every file out of every grid back onto the plain desktop. Use this before you stop using DeskGrid. Nothing is deleted."),
                    new ToolStripSeparator(),
                    I("Check for updates", "refresh", async delegate { await mMgr.CheckForUpdates(true); }, "Looks for a newer DeskGrid."),
                    I("Share DeskGrid...", "share", delegate { using (ShareDialog d = new ShareDialog()) d.ShowDialog(this); }, "Tell someone about DeskGrid."),
                    new ToolStripSeparator(),
                    I("Close this window", "dismiss", Close, "Closes this window. DeskGrid keeps running in the notification area, so your grids stay on the desktop."),
                    I("Exit DeskGrid", "exit", delegate { mMgr.ExitApp(); }, "Closes DeskGrid completely. Grids disappear until it starts again (it starts with Windows if that option is on). Your files are safe in the hidden Desktop\\DeskGrid folder.")
                }
            };

            // Wraps an Action as a menu click and attaches an icon from FluentIcons at the scaled
            // size.
            ToolStripMenuItem I(string t, string icon, Action a, string tip)
            {
                ToolStripMenuItem m = new ToolStripMenuItem(t, FluentIcons.Get(icon, S(16))) { ToolTipText = tip };
                // The click handler ignores its sender and arguments and just runs the action.
                m.Click += delegate { a(); };
                return m;
            }
        }

        // -------------------------------------------------------------------- pages

        private Control BuildStartPage()
        {
            // A scrolling page. The VStack inside is resized by Fit to the full page width.
            Panel p = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface, Padding = new Padding(S(18), S(14), S(18), S(14)), AutoScroll = true };
            VStack v = new VStack { Dock = DockStyle.Top };
            // The heading is a fixed 15-point font, not taken from Theme.
            v.Add(new Label { Text = "Welcome to DeskGrid", Font = new Font("Segoe UI Semibold", 15), AutoSize = false }, S(4));
            v.Add(new Label { Text = "DeskGrid tidies your desktop into shaded boxes called grids. Each grid holds the icons you put in it, has a name, and can be colored, made more or less see-through, rolled up out of the way, or hidden with a double-click.", AutoSize = false, ForeColor = Theme.Text }, S(12));

            HRow row = new HRow { Gap = S(10) };
            // The main call to action is a flat button in the accent color with no border.
            Button org = new Button { Text = "Organize my desktop for me", AutoSize = true, Padding = new Padding(S(8), S(4), S(8), S(4)), BackColor = Theme.Accent, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            org.FlatAppearance.BorderSize = 0;
            org.Click += delegate { mMgr.OrganizeDesktop(this); };
            mTips.SetToolTip(org, "The quickest start: DeskGrid makes a grid for each kind of thing on your desktop (Programs, Documents, Pictures...)\r\nand moves everything in. It shows you the plan first and asks before moving anything.");
            Button newGrid = new Button { Text = "Make one empty grid", AutoSize = true, Padding = new Padding(S(8), S(4), S(8), S(4)) };
            newGrid.Click += delegate { SelectGrid(mMgr.NewGrid(null, null, null)); };
            mTips.SetToolTip(newGrid, "Puts a single empty grid on the desktop. Drag icons into it yourself.");
            row.Add(org); row.Add(newGrid);
            // The button row sits between the introduction and the long guide text.
            v.Add(row, S(16));

            // StartText uses bullet characters and blank lines for its own structure.
            v.Add(new Label { Text = StartText, AutoSize = false, ForeColor = Theme.Text }, 0);
            p.Controls.Add(v);
            // Passing 0 means no maximum width, so the text wraps to the whole page.
            Fit(p, v, 0);
            return p;
        }

        /// <summary>
        /// A verbatim string: the doubled quotes become single quote marks, and the line breaks are
        /// kept as written.
        /// </summary>
        private const string StartText =
@"THE BASICS
•  Put things in a grid: drag icons from the desktop (or from any Explorer window) and drop them on a grid. Drag them out again the same way - onto the desktop, into another grid, or into a folder.
•  Move a grid: drag its title bar. Resize it: drag any edge or corner. Grids snap neatly to screen edges and to each other.
•  Roll up: double-click a grid's title. It shrinks to just the title bar; point at it to peek inside. Double-click again to unroll.
•  Everything else: right-click a grid's title (or an empty spot inside it) for rename, color, see-through, icon size, sort, icon look, lock and remove. Right-click an icon for open, rename, delete, cut/copy, move to another grid and properties.

HANDY EXTRAS
•  Quick-hide: double-click any empty spot on the desktop to hide all grids (and the desktop icons). Double-click again to bring them back.
•  Peek: press Ctrl+Alt+Space to bring every grid in front of your open windows. Press it again (or Esc) to go back.
•  Folder Portals: a grid that shows a folder that already exists (Documents, Downloads, a network share). Nothing is moved.
•  Rules: ""files like this go into that grid"". New screenshots, downloads and documents then sort themselves.
•  Snapshots: save the whole layout and get it back with one click. Positions are also remembered for each monitor setup.

WHERE ARE MY FILES?
A grid keeps its files in a folder of its own: Desktop\DeskGrid\<grid name>. That folder is hidden so it doesn't clutter the desktop, but it is an ordinary folder inside your Desktop, so OneDrive and backups still include it. DeskGrid never deletes anything: removing a grid puts its files back on the desktop, and File > Put everything back on the desktop empties every grid at once.

DeskGrid lives in the notification area next to the clock. Closing this window keeps it running; File > Exit DeskGrid closes it.";

        /// <summary>
        /// Builds the settings page for the selected grid. Every handler writes to mSel.Data and
        /// reapplies only when mLoading is false and a grid is selected.
        /// </summary>
        private Control BuildGridPage()
        {
            // The page is kept in mGridPage so ShowGrid can find the stack through its Tag.
            mGridPage = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface, Padding = new Padding(S(18), S(14), S(18), S(14)), AutoScroll = true };
            // Placeholder shown while mSel is null.
            mNoGrid = new Label { Text = "Pick a grid in the list on the left to change it here.\r\n\r\nNo grids yet? Click New grid or Organize my desktop on the ribbon.", Dock = DockStyle.Fill, ForeColor = Theme.TextMuted, TextAlign = ContentAlignment.MiddleCenter };

            VStack v = new VStack { Dock = DockStyle.Top };
            // lKind shows "Grid" or "Folder Portal", set by ShowGrid.
            lKind = v.Add(new Label { Text = "", Font = Theme.HeaderFont, AutoSize = false }, S(10));
            tTitle = new TextBox();
            // The title updates live as the user types, but only for text that is not empty after
            // trimming. An empty box leaves the previous title in Data. While ShowGrid loads the
            // box, mLoading stops this handler.
            tTitle.TextChanged += delegate { if (!mLoading && mSel != null && tTitle.Text.Trim().Length > 0) { mSel.Data.Title = tTitle.Text.Trim(); mSel.ApplySettings(); mMgr.SettingsChanged(mSel); } };
            // When focus leaves the box, a normal grid (not a portal) is renamed through the
            // manager using the title already stored. This handler does not check mLoading.
            tTitle.Leave += delegate { if (mSel != null && mSel.Data.Kind == GridKind.Grid) mMgr.RenameGrid(mSel, mSel.Data.Title); };
            v.Add(Row("Name", tTitle, "NAME\r\nShown in the grid's title bar. Changes on the desktop as you type.\r\nFor a normal grid, its storage folder is renamed to match when you click elsewhere."), S(8));

            // The items are the palette names followed by "Custom color..." at index
            // Palette.Length.
            cColor = Combo(GridManager.Palette.Select(p => p.Item1).Concat(new[] { "Custom color..." }).ToArray());
            cColor.DrawMode = DrawMode.OwnerDrawFixed;
            // The list is owner-drawn so each row shows a color square in front of its name.
            cColor.DrawItem += delegate(object sender, DrawItemEventArgs e)
            {
                if (e.Index < 0) return;
                e.DrawBackground();
                // Palette rows use their own color. The custom row shows the selected grid's
                // current color, or gray when nothing is selected.
                Color c = e.Index < GridManager.Palette.Length ? GridManager.Palette[e.Index].Item2 : (mSel != null ? mSel.Data.Color : Color.Gray);
                using (SolidBrush b = new SolidBrush(c))
                    e.Graphics.FillRectangle(b, e.Bounds.Left + 3, e.Bounds.Top + 3, e.Bounds.Height - 6, e.Bounds.Height - 6);
                TextRenderer.DrawText(e.Graphics, cColor.Items[e.Index].ToString(), e.Font, new Point(e.Bounds.Left + e.Bounds.Height + 2, e.Bounds.Top + 1), (e.State & DrawItemState.Selected) != 0 ? SystemColors.HighlightText : SystemColors.ControlText);
            };
            // SelectionChangeCommitted fires only on a user choice, not when ShowGrid sets
            // SelectedIndex, so no mLoading check is needed here.
            cColor.SelectionChangeCommitted += delegate
            {
                if (mSel == null) return;
                // For a palette row the color is copied directly. The custom row opens a
                // ColorDialog, and cancelling it leaves the color unchanged.
                if (cColor.SelectedIndex < GridManager.Palette.Length) mSel.Data.Color = GridManager.Palette[cColor.SelectedIndex].Item2;
                else using (ColorDialog cd = new ColorDialog { Color = mSel.Data.Color, FullOpen = true })
                        if (cd.ShowDialog(this) == DialogResult.OK) mSel.Data.Color = cd.Color;
                // Apply runs either way. Invalidate redraws the custom row's square in the new
                // color.
                Apply(); cColor.Invalidate();
            };
            v.Add(Row("Color", cColor, "COLOR\r\nThe color of the grid's background and title strip. Pick one of the ready-made colors, or Custom color... for any color."), S(8));

            // Eight steps. Their order must match the percentage tables here and in ShowGrid.
            cOpacity = Combo(new[] { "Invisible (icons only)", "15 % shaded", "30 % shaded", "45 % shaded", "60 % shaded", "75 % shaded", "90 % shaded", "Solid" });
            // The index maps to a percentage. For example, index 2, "30 % shaded", stores 30, and
            // "Solid" stores 100.
            cOpacity.SelectedIndexChanged += delegate { if (!mLoading && mSel != null) { mSel.Data.Opacity = new[] { 0, 15, 30, 45, 60, 75, 90, 100 }[cOpacity.SelectedIndex]; Apply(); } };
            v.Add(Row("Background", cOpacity, "BACKGROUND (SEE-THROUGH)\r\nHow much the grid's background covers your wallpaper. \"Invisible\" shows only the icons and title;\r\n\"Solid\" hides the wallpaper behind the grid completely. Icons and names always stay sharp and solid."), S(8));

            cIcon = Combo(new[] { "Small (32)", "Medium (48)", "Large (64)", "Extra large (96)" });
            // The index maps to a pixel size. For example, "Large (64)" at index 2 stores 64.
            cIcon.SelectedIndexChanged += delegate { if (!mLoading && mSel != null) { mSel.Data.IconSize = new[] { 32, 48, 64, 96 }[cIcon.SelectedIndex]; Apply(); } };
            v.Add(Row("Icon size", cIcon, "ICON SIZE\r\nHow big the icons in this grid are. Medium matches normal desktop icons."), S(8));

            cView = Combo(new[] { "Large icons", "List (one per line)" });
            // Stored as the string "list" or "icons".
            cView.SelectedIndexChanged += delegate { if (!mLoading && mSel != null) { mSel.Data.View = cView.SelectedIndex == 1 ? "list" : "icons"; Apply(); } };
            v.Add(Row("Layout", cView, "LAYOUT\r\nLarge icons: like the desktop, names underneath.\r\nList: one item per line with a small icon - fits many more items in a small grid."), S(8));

            cSort = Combo(new[] { "Name", "Type (file ending)", "Date changed", "Size" });
            // The index maps to one of "name", "type", "date" and "size". ShowGrid reads them back
            // with the same array.
            cSort.SelectedIndexChanged += delegate { if (!mLoading && mSel != null) { mSel.Data.Sort = new[] { "name", "type", "date", "size" }[cSort.SelectedIndex]; Apply(); } };
            kDesc = new CheckBox { Text = "Reverse order", AutoSize = true };
            // The reverse-order flag is stored separately from the sort key.
            kDesc.CheckedChanged += delegate { if (!mLoading && mSel != null) { mSel.Data.SortDescending = kDesc.Checked; Apply(); } };
            HRow sortRow = Row("Sort by", cSort, "SORT BY\r\nThe order of the items in the grid. Folders always come first, like in Explorer.");
            sortRow.Add(kDesc);
            mTips.SetToolTip(kDesc, "REVERSE ORDER\r\nZ to A, newest first, or biggest first.");
            v.Add(sortRow, S(8));

            cLook = Combo(new[] { "Normal", "Faded until I point at it", "Grayscale", "Tinted with the grid color" });
            // Stored keys in item order: "normal", "fade", "grey", "tint".
            cLook.SelectedIndexChanged += delegate { if (!mLoading && mSel != null) { mSel.Data.Look = new[] { "normal", "fade", "grey", "tint" }[cLook.SelectedIndex]; Apply(); } };
            v.Add(Row("Icon look", cLook, "ICON LOOK\r\nNormal: icons in their own colors.\r\nFaded: the whole grid melts into the wallpaper until the mouse is over it.\r\nGrayscale: icons in shades of gray. Tinted: icons take on the grid's color. Both calm a busy desktop down."), S(8));

            cAlign = Combo(new[] { "Centered", "On the left" });
            // Stored as "left" or "center".
            cAlign.SelectedIndexChanged += delegate { if (!mLoading && mSel != null) { mSel.Data.TitleAlign = cAlign.SelectedIndex == 1 ? "left" : "center"; Apply(); } };
            v.Add(Row("Title", cAlign, "TITLE POSITION\r\nWhere the name sits in the title bar."), S(10));

            kThumbs = new CheckBox { Text = "Show photo and video thumbnails", AutoSize = false };
            // Clears the ShellIcons cache before reapplying, so icons are fetched again with the
            // new thumbnail setting.
            kThumbs.CheckedChanged += delegate { if (!mLoading && mSel != null) { mSel.Data.Thumbnails = kThumbs.Checked; ShellIcons.Clear(); Apply(); } };
            mTips.SetToolTip(kThumbs, "THUMBNAILS\r\nOn: pictures and videos show a little preview of themselves, like in Explorer.\r\nOff: they show the plain icon of the program that opens them.");
            v.Add(kThumbs, S(2));

            kRolled = new CheckBox { Text = "Rolled up (only the title bar shows)", AutoSize = false };
            // ToggleRoll flips the state, so it is called only when the box and the data disagree.
            // This avoids flipping twice when the data already matches.
            kRolled.CheckedChanged += delegate { if (!mLoading && mSel != null && kRolled.Checked != mSel.Data.Rolled) mSel.ToggleRoll(); };
            mTips.SetToolTip(kRolled, "ROLLED UP\r\nThe grid shrinks to its title bar to keep the desktop clear. Point at the title to peek inside.\r\nShortcut: double-click the grid's title on the desktop.");
            v.Add(kRolled, S(2));
            kLocked = new CheckBox { Text = "Lock position and size", AutoSize = false };
            kLocked.CheckedChanged += delegate { if (!mLoading && mSel != null) { mSel.Data.Locked = kLocked.Checked; Apply(); } };
            mTips.SetToolTip(kLocked, "LOCK\r\nStops the grid being moved or resized by accident. A small padlock shows in its title bar.\r\nYou can still open, add and remove items.");
            v.Add(kLocked, S(12));

            // Filled by ShowGrid with the folder behind the grid.
            lFolder = v.Add(new Label { Text = "", AutoSize = false, ForeColor = Theme.TextMuted }, S(6));
            HRow buttonRow = new HRow { Gap = S(8) };
            bOpenFolder = buttonRow.Add(new Button { Text = "Open folder", AutoSize = true });
            // Opens the grid's current folder, which for a portal can be a subfolder it has
            // browsed into.
            bOpenFolder.Click += delegate { if (mSel != null) FileOps.Open(mSel.CurrentFolder); };
            mTips.SetToolTip(bOpenFolder, "Opens the folder behind this grid in File Explorer.");
            bFolder = buttonRow.Add(new Button { Text = "Change folder...", AutoSize = true });
            bFolder.Click += delegate
            {
                if (mSel == null) return;
                // The dialog starts at the portal's stored folder. On OK, the folder is stored and
                // shown, the settings are applied, and ShowGrid runs again to refresh the folder
                // label.
                using (FolderBrowserDialog d = new FolderBrowserDialog { Description = "Choose the folder this portal shows", SelectedPath = mSel.Data.Folder })
                    if (d.ShowDialog(this) == DialogResult.OK) { mSel.Data.Folder = d.SelectedPath; mSel.ShowFolder(d.SelectedPath, false); Apply(); ShowGrid(mSel); }
            };
            // Visible only for portals; ShowGrid hides it for normal grids.
            mTips.SetToolTip(bFolder, "Portals only: choose a different folder for this portal to show.");
            bFind = buttonRow.Add(new Button { Text = "Find on screen", AutoSize = true });
            bFind.Click += delegate { if (mSel != null) Flash(mSel); };
            mTips.SetToolTip(bFind, "Makes this grid blink a few times so you can spot it.");
            bRemove = buttonRow.Add(new Button { Text = "Remove...", AutoSize = true, ForeColor = Theme.Danger });
            // The manager does the removal. The list reflects it once the manager reports a
            // change.
            bRemove.Click += delegate { if (mSel != null) mMgr.RemoveGrid(mSel, true); };
            mTips.SetToolTip(bRemove, "REMOVE\r\nTakes this grid off the desktop. A normal grid's files are put back on the desktop first; a portal's folder is not touched.\r\nNothing is ever deleted.");
            // The buttons flow in one row below the folder label.
            v.Add(buttonRow, S(4));
            v.Add(Note("Tip: everything here is also on the grid's right-click menu on the desktop."), 0);

            mGridPage.Controls.Add(v);
            // Both the stack and the placeholder live on the page. ShowGrid makes exactly one of
            // them visible.
            mGridPage.Controls.Add(mNoGrid);
            // The column is capped at 620 design pixels so rows don't stretch across wide windows.
            Fit(mGridPage, v, 620);
            // While the stack is hidden, its Fit action returns early.
            v.Visible = false;                       // shown by ShowGrid once something is selected
            // ShowGrid reads the stack back from Tag.
            mGridPage.Tag = v;
            return mGridPage;
        }

        /// <summary>Keep a column of controls laid out at the right width when its host is resized.</summary>
        private void Fit(Panel host, VStack v, int maxW)
        {
            // The column width is the host's client width minus its padding, capped at S(maxW)
            // when maxW > 0. For example, maxW 620 at scale 1.5 gives 930; with a host 1000 wide
            // and padding 54, the space is 946, so the width is 930.
            Action a = delegate
            {
                if (!v.Visible) return;
                FitStack(v, maxW > 0 ? Math.Min(S(maxW), host.ClientSize.Width - host.Padding.Horizontal)
                                     : host.ClientSize.Width - host.Padding.Horizontal);
            };
            // Stored so that RefitAll can run every registered layout at once.
            mRefits.Add(a);
            // Runs on the host's resize and whenever its visibility changes, for example when its
            // tab is selected.
            host.Resize += delegate { a(); };
            host.VisibleChanged += delegate { a(); };
        }

        private readonly List<Action> mRefits = new List<Action>();
        private void RefitAll() { foreach (Action a in mRefits) a(); }

        private static void FitStack(VStack v, int width)
        {
            // Undocking lets the explicit location and size below take effect.
            v.Dock = DockStyle.None;
            // Stay inside a scrolled panel: if the parent scrolled, the stack must move with it.
            v.Location = new Point(v.Parent.Padding.Left, v.Parent.Padding.Top +
                (v.Parent is ScrollableControl sc ? sc.AutoScrollPosition.Y : 0));
            // Never narrower than 100 pixels, even in a very narrow host.
            v.Width = Math.Max(100, width);
            // The height is the stack's preferred height at that width, so wrapped labels get room
            // and the panel's scroll range matches the content.
            v.Height = v.GetPreferredSize(new Size(v.Width, 0)).Height;
        }

        /// <summary>
        /// Redraws the selected grid and tells the manager its settings changed.
        /// </summary>
        private void Apply() { if (mSel == null) return; mSel.ApplySettings(); mMgr.SettingsChanged(mSel); }

        private void ShowGrid(GridWindow f)
        {
            // Sets the selection even when it is null, so later handlers see no grid.
            mSel = f;
            Control sv = (Control)mGridPage.Tag;
            sv.Visible = f != null;
            mNoGrid.Visible = f == null;
            // The stack was just made visible, so it needs laying out now.
            if (f != null) RefitAll();
            if (f == null) return;
            // Set before loading the controls, so none of their handlers write back. Every path
            // after this point clears it at the end.
            mLoading = true;
            GridData d = f.Data;
            lKind.Text = d.Kind == GridKind.Portal ? "Folder Portal" : "Grid";
            // The title is not overwritten while the user is typing in it.
            if (!tTitle.Focused) tTitle.Text = d.Title;
            // Colors are compared by ARGB value. When the color matches no palette entry, the
            // custom item at index Palette.Length is selected.
            int ci = Array.FindIndex(GridManager.Palette, p => p.Item2.ToArgb() == d.Color.ToArgb());
            cColor.SelectedIndex = ci >= 0 ? ci : GridManager.Palette.Length;
            int[] ops = { 0, 15, 30, 45, 60, 75, 90, 100 };
            // Picks the nearest of the eight steps. For example, 40 is 5 away from 45 and 10 away
            // from 30, so "45 % shaded" is chosen. OrderBy keeps the original order on ties, so 95
            // shows as 90.
            cOpacity.SelectedIndex = Array.IndexOf(ops, ops.OrderBy(o => Math.Abs(o - d.Opacity)).First());
            // Any size is placed in a band. For example, 40 shows as Medium and 100 as Extra
            // large.
            cIcon.SelectedIndex = d.IconSize <= 32 ? 0 : d.IconSize <= 48 ? 1 : d.IconSize <= 64 ? 2 : 3;
            cView.SelectedIndex = d.View == "list" ? 1 : 0;
            // An unknown sort key gives -1 from IndexOf, which Math.Max turns into 0 (Name).
            cSort.SelectedIndex = Math.Max(0, Array.IndexOf(new[] { "name", "type", "date", "size" }, d.Sort));
            kDesc.Checked = d.SortDescending;
            // An unknown look falls back to Normal the same way.
            cLook.SelectedIndex = Math.Max(0, Array.IndexOf(new[] { "normal", "fade", "grey", "tint" }, d.Look));
            cAlign.SelectedIndex = d.TitleAlign == "left" ? 1 : 0;
            kThumbs.Checked = d.Thumbnails;
            kRolled.Checked = d.Rolled;
            kLocked.Checked = d.Locked;
            // The label reads differently for portals and normal grids, followed by the grid's
            // current folder.
            lFolder.Text = (d.Kind == GridKind.Portal ? "Shows the folder: " : "Its files are kept in: ") + f.CurrentFolder;
            bFolder.Visible = d.Kind == GridKind.Portal;
            // The button text differs between portals and normal grids.
            bRemove.Text = d.Kind == GridKind.Portal ? "Remove portal" : "Remove grid...";
            mLoading = false;
        }

        /// <summary>
        /// Builds the Rules tab: a header with the auto-sort switch and buttons above a list of
        /// rules in checking order.
        /// </summary>
        private Control BuildRulesPage()
        {
            Panel p = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface, Padding = new Padding(S(12)) };
            VStack top = new VStack { Dock = DockStyle.Top };
            // The header text states the first-match-wins order that MoveRule changes.
            top.Add(new Label { Text = "Rules send new desktop files into a grid by themselves. They are checked from the top down; the first rule that matches wins.", AutoSize = false }, S(6));
            rAuto = top.Add(new CheckBox { Text = "Sort new desktop files automatically (about 3 seconds after they arrive)", AutoSize = false }, S(6));
            // Writes straight to the manager. mLoading ignores the assignment made in OnChanged.
            rAuto.CheckedChanged += delegate { if (!mLoading) mMgr.AutoSort = rAuto.Checked; };
            mTips.SetToolTip(rAuto, "AUTOMATIC SORTING\r\nOn: anything new on the desktop (a download, a screenshot, a saved attachment) is moved into the grid of the first matching rule.\r\nDeskGrid waits until the file has finished arriving. Off: rules only run when you click Sort desktop now.");
            HRow btns = new HRow { Gap = S(6) };
            // A local helper that adds a button to the row, wires its action and sets its tooltip.
            Button Btn(string t, Action a, string tip) { Button b = btns.Add(new Button { Text = t, AutoSize = true }); b.Click += delegate { a(); }; mTips.SetToolTip(b, tip); return b; }
            Btn("Add rule...", AddRule, "Make a new rule: choose which files, and which grid they go into.");
            Btn("Change...", EditRule, "Change the selected rule. (Or double-click it.)");
            Btn("Remove", RemoveRule, "Delete the selected rule. Files already sorted stay where they are.");
            Btn("Move up", delegate { MoveRule(-1); }, "Rules are checked from the top; move this one up so it is checked earlier.");
            Btn("Move down", delegate { MoveRule(1); }, "Move this rule down so it is checked later.");
            // Same action as the ribbon's Sort desktop now button.
            Btn("Sort desktop now", delegate { int n = mMgr.SortDesktopNow(); SetStatus(n + " item(s) moved into grids by your rules."); }, "Apply all rules to everything on the desktop right now.");
            top.Add(btns, S(8));

            // Checkboxes on each row show and change whether that rule is enabled.
            mRuleList = new BufferedListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false, CheckBoxes = true, BorderStyle = BorderStyle.FixedSingle };
            mRuleList.Columns.Add("Files that...", S(330));
            mRuleList.Columns.Add("go into grid", S(200));
            mRuleList.Columns.Add("Examples", S(300));
            // Checking a row enables its rule and schedules a save. The handler skips rows being
            // filled by OnChanged, because those set Checked from data.
            mRuleList.ItemChecked += delegate(object sender, ItemCheckedEventArgs e) { if (!mLoading) { SortRule r = e.Item.Tag as SortRule; if (r != null) { r.Enabled = e.Item.Checked; mMgr.SaveSoon(); } } };
            mRuleList.DoubleClick += delegate { EditRule(); };
            mTips.SetToolTip(mRuleList, "YOUR RULES\r\nCheck a rule to turn it on, uncheck it to pause it. Double-click to change it. The first matching rule wins.");

            // The list is added before the header so the header docks at the top first and the
            // list fills the rest.
            p.Controls.Add(mRuleList);
            p.Controls.Add(top);
            // The header's height is recomputed from its preferred size at the new width, so
            // wrapped text never overlaps the list.
            p.Resize += delegate { top.Height = top.GetPreferredSize(new Size(p.ClientSize.Width - p.Padding.Horizontal, 0)).Height; };
            return p;
        }

        /// <summary>
        /// The rule behind the first selected row, or null when none is selected.
        /// </summary>
        private SortRule SelectedRule { get { return mRuleList.SelectedItems.Count > 0 ? mRuleList.SelectedItems[0].Tag as SortRule : null; } }

        private void AddRule()
        {
            // Rules need a normal grid (not a portal) to send files into.
            if (!mMgr.Grids.Any(f => f.Data.Kind == GridKind.Grid)) { MessageBox.Show(this, "Make a grid first - rules need a grid to send files into.", "Add rule"); return; }
            // The new rule targets the selected grid when it is a normal grid, and otherwise the
            // first normal grid.
            SortRule r = new SortRule { GridId = (mSel != null && mSel.Data.Kind == GridKind.Grid ? mSel : mMgr.Grids.First(f => f.Data.Kind == GridKind.Grid)).Data.Id };
            using (RuleDialog dlg = new RuleDialog(mMgr, r))
            {
                // The rule is added to the list only when the dialog is confirmed. Cancelling
                // discards it.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                mMgr.Rules.Add(r);
                // Logging at level 1 shows the entry in the success color.
                mMgr.Log("Added rule: " + r.Describe(), 1);
                mMgr.SaveSoon();
                OnChanged();
                mTabs.SelectedIndex = TabRules;
            }
        }

        private void EditRule()
        {
            // The dialog edits the selected rule in place. Nothing is saved unless it returns OK.
            SortRule r = SelectedRule; if (r == null) return;
            using (RuleDialog dlg = new RuleDialog(mMgr, r))
                if (dlg.ShowDialog(this) == DialogResult.OK) { mMgr.SaveSoon(); OnChanged(); }
        }

        private void RemoveRule()
        {
            SortRule r = SelectedRule; if (r == null) return;
            // Removes the rule, then saves and refreshes the list.
            mMgr.Rules.Remove(r);
            mMgr.SaveSoon(); OnChanged();
        }

        private void MoveRule(int dir)
        {
            SortRule r = SelectedRule; if (r == null) return;
            // j is the target position. For example, with i = 0 and dir -1, j is -1 and the move
            // is ignored.
            int i = mMgr.Rules.IndexOf(r), j = i + dir;
            if (j < 0 || j >= mMgr.Rules.Count) return;
            // Removing then inserting at j moves the rule one step while keeping the others in
            // order.
            mMgr.Rules.RemoveAt(i); mMgr.Rules.Insert(j, r);
            mMgr.SaveSoon(); OnChanged();
            // After the rebuild, the moved rule is selected again so repeated clicks keep moving
            // the same rule.
            foreach (ListViewItem li in mRuleList.Items) li.Selected = li.Tag == r;
        }

        /// <summary>
        /// Builds the Options tab. Each option is a checkbox with a muted note below it, made by
        /// the local function Check.
        /// </summary>
        private Control BuildOptionsPage()
        {
            Panel p = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface, Padding = new Padding(S(18), S(14), S(18), S(14)), AutoScroll = true };
            VStack v = new VStack { Dock = DockStyle.Top };
            v.Add(new Label { Text = "Desktop", Font = Theme.HeaderFont, AutoSize = false }, S(6));
            // Each Check call adds its checkbox and note to v and writes the new value through its
            // setter.
            oQuick = Check("Double-click an empty spot on the desktop to hide or show all grids", "Quick-hide. Double-clicking an icon still opens it as usual.", "QUICK-HIDE\r\nDouble-click any bare spot on the desktop and every grid disappears; double-click again and they come back.\r\nHandy for a clean screen during a presentation or screen share.", b => mMgr.QuickHideOn = b);
            oQuickIcons = Check("Quick-hide also hides the desktop icons", "Like right-click desktop > View > Show desktop icons. They come back when the grids do.", "HIDE DESKTOP ICONS TOO\r\nOn: quick-hide also hides the ordinary desktop icons outside grids, for a completely clean desktop.\r\nThey always come back when you show the grids again or exit DeskGrid.", b => mMgr.QuickHideIcons = b);
            oHoverRoll = Check("Point at a rolled-up grid to peek inside", "It opens while the mouse is over it and rolls back up when you move away.", "PEEK INSIDE ROLLED-UP GRIDS\r\nOn: rest the mouse on a rolled-up grid's title and it opens; move away and it rolls back up.\r\nOff: rolled-up grids stay closed until you double-click their title.", b => mMgr.RollOnHover = b);
            oSnap = Check("Snap grids to screen edges and to each other", "While moving or resizing, edges within a few pixels jump into line.", "SNAPPING\r\nMakes it easy to line grids up neatly. Turn it off to place grids pixel by pixel.", b => mMgr.SnapToEdges = b);
            oBrowse = Check("Open folders inside Folder Portals", "Double-clicking a folder in a portal browses into it; the arrow in the title goes back.", "BROWSE IN PORTALS\r\nOn: double-click a folder inside a portal to see its contents right there.\r\nOff: folders open in a normal File Explorer window instead.", b => mMgr.BrowseInPortals = b);
            oAuto = Check("Sort new desktop files into grids by my rules", "See the Rules tab.", "AUTOMATIC SORTING\r\nThe same switch as on the Rules tab.", b => mMgr.AutoSort = b);

            v.Add(new Label { Text = "Peek", Font = Theme.HeaderFont, AutoSize = false }, S(6));
            oPeek = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.UiFont, Width = S(220) };
            // This order must match the combo's items and the copy of the same array in OnChanged.
            string[] keys = { "CtrlAltSpace", "CtrlShiftSpace", "WinSpace", "CtrlAltD", "WinShiftD", "Off" };
            // Display names come from GridManager.PeekKeyName.
            oPeek.Items.AddRange(keys.Select(GridManager.PeekKeyName).ToArray());
            // Stores the key, then runs OnChanged so oPeekErr shows any PeekKeyError from the
            // manager.
            oPeek.SelectedIndexChanged += delegate { if (!mLoading) { mMgr.PeekKey = keys[oPeek.SelectedIndex]; OnChanged(); } };
            HRow peekRow = new HRow { Gap = S(8) };
            Label pl = peekRow.Add(new Label { Text = "Peek hot key", AutoSize = true });
            peekRow.Add(oPeek);
            string tipP = "PEEK HOT KEY\r\nThe key combination that lifts every grid above your open windows (and back).\r\nWin+Space is also used by Windows to switch keyboard language, so it may not be available on every PC.";
            mTips.SetToolTip(oPeek, tipP); mTips.SetToolTip(pl, tipP);
            v.Add(peekRow, S(2));
            // Red text shown under the hot key when the manager reports a problem with it.
            oPeekErr = v.Add(new Label { Text = "", ForeColor = Theme.Danger, Font = Theme.SmallFont, AutoSize = false }, S(12));

            v.Add(new Label { Text = "Windows", Font = Theme.HeaderFont, AutoSize = false }, S(6));
            oStart = Check("Start DeskGrid when I sign in to Windows", "Recommended: your grids are only on the desktop while DeskGrid is running.", "START WITH WINDOWS\r\nOn: DeskGrid starts quietly in the notification area when you sign in, so your grids are always there.\r\nOff: start it yourself; until then, the files in your grids are only visible in Desktop\\DeskGrid.", b => mMgr.StartWithWindows = b);
            oUpdate = Check("Install updates automatically", "DeskGrid checks when it starts and every 6 hours, installs new versions by itself and restarts in a few seconds.", "AUTOMATIC UPDATES\r\nOn (recommended): when Belvelor publishes a new version, DeskGrid downloads it, checks its fingerprint (SHA-256) so a damaged\r\nor tampered download is never installed, swaps it in and restarts. Your grids and files are not touched. A notice by the clock tells you it happened.\r\nOff: you only get a notice and a green link in the status bar; nothing installs until you click Check for updates.", b => mMgr.AutoUpdate = b);

            // A muted note with no control of its own.
            v.Add(new Label { Text = "File name endings (.docx, .pdf) are shown or hidden to match File Explorer's View > File name extensions setting.", ForeColor = Theme.TextMuted, Font = Theme.SmallFont, AutoSize = false }, 0);

            p.Controls.Add(v);
            // The column is capped at 680 design pixels.
            Fit(p, v, 680);
            return p;

            // A local function that appends to the captured stack v. It is declared after the
            // return but is callable throughout the method.
            CheckBox Check(string text, string note, string tip, Action<bool> set)
            {
                CheckBox c = new CheckBox { Text = text, AutoSize = false };
                mTips.SetToolTip(c, tip);
                Label l = new Label { Text = note, ForeColor = Theme.TextMuted, Font = Theme.SmallFont, AutoSize = false, Padding = new Padding(S(18), 0, 0, 0) };
                mTips.SetToolTip(l, tip);
                // Writes only on user changes, because OnChanged sets Checked while mLoading is
                // true.
                c.CheckedChanged += delegate { if (!mLoading) set(c.Checked); };
                v.Add(c, 0); v.Add(l, S(10));
                return c;
            }
        }

        private Control BuildActivityPage()
        {
            // A plain list with no selection behavior. AddLog fills it and caps it.
            mLogList = new BufferedListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, BorderStyle = BorderStyle.None, HeaderStyle = ColumnHeaderStyle.Nonclickable };
            mLogList.Columns.Add("Time", S(80));
            mLogList.Columns.Add("What happened", S(700));
            mTips.SetToolTip(mLogList, "ACTIVITY\r\nEverything DeskGrid has done since it started: grids created, files sorted by rules, problems.\r\nGreen = done, orange = warning, red = problem.");
            return mLogList;
        }

        /// <summary>
        /// Stamps the entry with the current local time and ignores it once the form is disposed.
        /// </summary>
        private void OnLogged(string text, int level) { if (!IsDisposed) AddLog(DateTime.Now, text, level); }

        private void AddLog(DateTime when, string text, int level)
        {
            // The time is shown in 24-hour form, for example 14:05:09.
            ListViewItem li = new ListViewItem(new[] { when.ToString("HH:mm:ss"), text })
            {
                // Levels 3, 2 and 1 map to the danger, warning and success colors. Any other level
                // uses the normal text color.
                ForeColor = level == 3 ? Theme.Danger : level == 2 ? Theme.Warning : level == 1 ? Theme.Success : Theme.Text
            };
            // The newest entry goes on top. The loop below drops rows from the bottom so at most
            // 500 remain.
            mLogList.Items.Insert(0, li);
            while (mLogList.Items.Count > 500) mLogList.Items.RemoveAt(mLogList.Items.Count - 1);
            // The latest log message is also shown in the status bar.
            SetStatus(text);
        }

        /// <summary>
        /// mSbStatus is created after the tab pages in BuildUi, so it can still be null when this
        /// is called earlier.
        /// </summary>
        private void SetStatus(string s) { if (mSbStatus != null) mSbStatus.Text = s; }

        // ----------------------------------------------------------------- refresh

        private void OnChanged()
        {
            // Manager events can arrive after the window has closed.
            if (IsDisposed) return;
            // When called from another thread, the call is queued onto the UI thread and this call
            // returns.
            if (InvokeRequired) { BeginInvoke(new Action(OnChanged)); return; }
            // Every control below is set from data, so change handlers must stay inactive.
            mLoading = true;
            List<GridWindow> list = mMgr.Grids;
            mCounter.Text = list.Count.ToString();
            // The item total counts only normal grids; portal contents are left out.
            int items = list.Where(f => f.Data.Kind == GridKind.Grid).Sum(f => f.ItemCount);
            int portals = list.Count(f => f.Data.Kind == GridKind.Portal);
            // For example, "12 item(s) inside  ·  2 portal(s)  ·  hidden". The portal and hidden
            // parts appear only when they apply.
            mCounterNote.Text = items + " item(s) inside" + (portals > 0 ? "  ·  " + portals + " portal(s)" : "") + (mMgr.AllHidden ? "  ·  hidden" : "");

            // BeginUpdate stops the list repainting after every cleared or added row.
            mGridList.BeginUpdate();
            ImageList il = mGridList.SmallImageList;
            il.Images.Clear();
            // Old swatch bitmaps are disposed after the image list lets go of them.
            mSwatches.ForEach(b => b.Dispose());
            mSwatches.Clear();
            mGridList.Items.Clear();
            foreach (GridWindow f in list)
            {
                // Each swatch is drawn at the image list's size so it needs no scaling.
                Bitmap sw = new Bitmap(il.ImageSize.Width, il.ImageSize.Height);
                using (Graphics gg = Graphics.FromImage(sw))
                {
                    gg.SmoothingMode = SmoothingMode.AntiAlias;
                    // A rounded square in the grid's color, with a 1-pixel margin.
                    Theme.FillRound(gg, f.Data.Color, new RectangleF(1, 1, sw.Width - 2, sw.Height - 2), S(3));
                    // Portals get a white outline inside the swatch to tell them apart from normal
                    // grids.
                    if (f.Data.Kind == GridKind.Portal)
                        using (Pen p = new Pen(Color.White, Math.Max(1, S(1.5f)))) gg.DrawRectangle(p, S(4), S(5), sw.Width - S(9), sw.Height - S(10));
                }
                il.Images.Add(sw);
                mSwatches.Add(sw);
                // A portal suffix and a rolled-up marker are added to the name. The image index is
                // the swatch just added.
                ListViewItem li = new ListViewItem(new[] { f.Data.Title + (f.Data.Kind == GridKind.Portal ? "  (portal)" : "") + (f.Data.Rolled ? "  ▴" : ""), f.ItemCount.ToString() }, il.Images.Count - 1) { Tag = f };
                // Restores the selection by reference. mSel may be cleared just below if the grid
                // is gone.
                li.Selected = f == mSel;
                mGridList.Items.Add(li);
            }
            // The grid list repaints once, after all rows are added.
            mGridList.EndUpdate();

            // Keep the selection object valid (it may have been removed)
            if (mSel != null && !list.Contains(mSel)) mSel = null;
            // Refills or hides the settings page. ShowGrid clears mLoading when a grid is shown.
            ShowGrid(mSel);

            // Set again because ShowGrid may have cleared it, and the rule list and options below
            // still need protecting.
            mLoading = true;
            mRuleList.BeginUpdate();
            // The selected rule is remembered before the rows are cleared, so it can be
            // reselected.
            SortRule keep = SelectedRule;
            mRuleList.Items.Clear();
            foreach (SortRule r in mMgr.Rules)
            {
                // The target grid is found by Id and can be missing if that grid was removed.
                GridWindow fo = list.FirstOrDefault(x => x.Data.Id == r.GridId);
                // Columns are the rule's description, the target grid's title or "(grid removed)",
                // and examples that only "type" rules get.
                ListViewItem li = new ListViewItem(new[] { r.Describe(), (fo != null ? fo.Data.Title : null) ?? "(grid removed)", r.Match == "type" ? Categories.Examples(r.Value) : "" }) { Tag = r, Checked = r.Enabled };
                // Rules whose grid is gone are greyed out.
                if (fo == null) li.ForeColor = Theme.TextMuted;
                li.Selected = r == keep;
                mRuleList.Items.Add(li);
            }
            mRuleList.EndUpdate();

            // The Rules and Options tabs both show AutoSort.
            rAuto.Checked = mMgr.AutoSort;
            oQuick.Checked = mMgr.QuickHideOn;
            oQuickIcons.Checked = mMgr.QuickHideIcons;
            oSnap.Checked = mMgr.SnapToEdges;
            oBrowse.Checked = mMgr.BrowseInPortals;
            oAuto.Checked = mMgr.AutoSort;
            oStart.Checked = mMgr.StartWithWindows;
            oUpdate.Checked = mMgr.AutoUpdate;
            oHoverRoll.Checked = mMgr.RollOnHover;
            string[] keys = { "CtrlAltSpace", "CtrlShiftSpace", "WinSpace", "CtrlAltD", "WinShiftD", "Off" };
            // A key not in the list shows as the first entry. mLoading keeps that from being
            // written back.
            oPeek.SelectedIndex = Math.Max(0, Array.IndexOf(keys, mMgr.PeekKey));
            // An empty string clears the error label when there is no error.
            oPeekErr.Text = mMgr.PeekKeyError ?? "";
            // Nothing in this method hides the link once it is shown. The version has three parts,
            // for example 2.4.1.
            if (mMgr.PendingUpdate != null)
            {
                mSbUpdate.Text = "Update available: " + mMgr.PendingUpdate.Version.ToString(3) + " - click to install";
                mSbUpdate.Visible = true;
            }
            // Cleared only after every control has been set.
            mLoading = false;
            // Repaints the ribbon so its toggle buttons match the state just loaded.
            mRibbon.Invalidate();
        }

        /// <summary>Called regularly by the tray icon so the ribbon's toggle buttons stay correct.</summary>
        public void TickState() { if (!IsDisposed && Visible) mRibbon?.RefreshState(); }

        /// <summary>
        /// Toggles only the grids whose rolled state differs from the target.
        /// </summary>
        private void SetAllRolled(bool rolled) { foreach (GridWindow f in mMgr.Grids) if (f.Data.Rolled != rolled) f.ToggleRoll(); }

        /// <summary>
        /// Blinks the grid by hiding it on even steps and showing it on odd ones, six steps of 220
        /// ms, about 1.3 seconds. Quick-hide is turned off first so the grid can be seen. A final
        /// Show leaves it visible, and the loop stops if the grid is disposed.
        /// </summary>
        private async void Flash(GridWindow f)
        {
            if (mMgr.AllHidden) mMgr.ToggleQuickHide();
            for (int i = 0; i < 6; i++)
            {
                if (f.IsDisposed) return;
                if (i % 2 == 0) f.Hide(); else { f.Show(); f.Render(); }
                await Task.Delay(220);
            }
            if (!f.IsDisposed) { f.Show(); f.Render(); }
        }

        // ------------------------------------------------------------- snapshots

        private void TakeSnapshot()
        {
            // The default name is the current time in yyyy-MM-dd HH.mm form.
            using (TextPrompt p = new TextPrompt("Take a snapshot", "Name for this snapshot:", DateTime.Now.ToString("yyyy-MM-dd HH.mm"), "Something you'll recognize later, like \"Work layout\" or \"Before the new monitor\"."))
            {
                // Nothing is saved if the prompt is cancelled or the name is empty.
                if (p.ShowDialog(this) != DialogResult.OK || p.Value.Length == 0) return;
                mMgr.TakeSnapshot(p.Value);
                SetStatus("Snapshot \"" + p.Value + "\" saved.");
            }
        }

        private void FillRestoreMenu(ContextMenuStrip m)
        {
            // Each snapshot file becomes one menu entry. With no files, a single disabled hint is
            // added instead.
            List<string> files = mMgr.SnapshotFiles().ToList();
            if (files.Count == 0) { m.Items.Add(new ToolStripMenuItem("No snapshots yet - click Take snapshot first") { Enabled = false }); return; }
            foreach (string f in files)
            {
                // Labels show the file name without its extension, followed by its last write time
                // in short general format.
                ToolStripMenuItem i = new ToolStripMenuItem(Path.GetFileNameWithoutExtension(f) + "    (" + File.GetLastWriteTime(f).ToString("g") + ")")
                { ToolTipText = "Puts every grid back exactly as it was in this snapshot." };
                // The file path is captured per item, so each entry restores its own snapshot.
                i.Click += delegate { mMgr.RestoreSnapshot(f); };
                m.Items.Add(i);
            }
            m.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem open = new ToolStripMenuItem("Open the snapshots folder") { ToolTipText = "Shows the snapshot files in Explorer, so you can rename or delete them." };
            // The folder is created first so Explorer can open it even before any snapshot exists.
            open.Click += delegate { Directory.CreateDirectory(Store.SnapshotDir); FileOps.Open(Store.SnapshotDir); };
            m.Items.Add(open);
        }

        // ------------------------------------------------------------- dialogs

        private void ShowText(string title, string text, string link)
        {
            // A modal, resizable text viewer using this form's font.
            using (Form d = new Form { Text = title, Width = S(780), Height = S(540), StartPosition = FormStartPosition.CenterParent, Font = Font, MinimizeBox = false, ShowIcon = false })
            {
                TextBox tb = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Text = text, Font = new Font("Segoe UI", 10), BackColor = Color.White };
                // The flow runs right to left, so Close, added first, sits at the right and the
                // optional web button to its left.
                FlowLayoutPanel bb = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = S(40), FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(S(6)) };
                Button ok = new Button { Text = "Close", Width = S(90), DialogResult = DialogResult.OK };
                bb.Controls.Add(ok);
                // The web button is added only when a link is given.
                if (link != null) { Button open = new Button { Text = "Open on the web", Width = S(130) }; open.Click += delegate { FileOps.Open(link); }; mTips.SetToolTip(open, "Opens this information in your web browser:\r\n" + link); bb.Controls.Add(open); }
                d.Controls.Add(tb); d.Controls.Add(bb);
                // Enter closes the viewer, and the caret starts at the top of the text.
                d.AcceptButton = ok; tb.SelectionStart = 0;
                d.ShowDialog(this);
            }
        }

        private void ShowAbout()
        {
            // The About dialog places its controls at fixed pixel positions that are not passed
            // through S.
            using (DialogBase d = new DialogBase("About DeskGrid", 460, 280, false, "Close"))
            {
                d.Controls.Add(new PictureBox { Image = Program.AppIcon.ToBitmap(), Location = new Point(16, 16), Size = new Size(48, 48), SizeMode = PictureBoxSizeMode.Zoom });
                d.Controls.Add(new Label { Text = "DeskGrid", Font = new Font("Segoe UI Semibold", 15), Location = new Point(78, 12), AutoSize = true });
                // A local helper that adds a label at x 80 and y + 3, with an optional semibold
                // font. It hides the class's own L method.
                Label L(string t, int y, bool bold) { Label l = new Label { Text = t, Location = new Point(80, y + 3), AutoSize = true }; if (bold) l.Font = new Font("Segoe UI Semibold", 9.5f); d.Controls.Add(l); return l; }
                // Version and framework line, in bold.
                L("Version " + AppInfo.Version + "  ·  requires .NET Framework 4.8", 46, true);
                L("Created by Jordan Sample, Belvelor LLC", 72, true);
                LinkLabel creds = new LinkLabel { Text = "Built with Claude by Anthropic (claude.ai)", Location = new Point(80, 94), AutoSize = true, LinkBehavior = LinkBehavior.HoverUnderline };
                creds.LinkClicked += delegate { FileOps.Open("https://claude.ai"); };
                d.Controls.Add(creds);
                L("Tidies your desktop into labeled, shaded grids you can", 124, false);
                L("roll up, hide with a double-click and sort automatically.", 142, false);
                L("Icons: Microsoft Fluent UI System Icons (MIT).", 170, false).ForeColor = SystemColors.GrayText;
                LinkLabel web = new LinkLabel { Text = "Website, video and manual", Location = new Point(80, 198), AutoSize = true, LinkBehavior = LinkBehavior.HoverUnderline };
                web.LinkClicked += delegate { FileOps.Open(AppInfo.Site); };
                d.Controls.Add(web);
                LinkLabel shareLink = new LinkLabel { Text = "Share DeskGrid...", Location = new Point(260, 198), AutoSize = true, LinkBehavior = LinkBehavior.HoverUnderline };
                shareLink.LinkClicked += delegate { using (ShareDialog sd = new ShareDialog()) sd.ShowDialog(d); };
                d.Controls.Add(shareLink);
                d.ShowDialog(this);
            }
        }

        // --------------------------------------------------- small construction helpers

        private Label L(string t) { return new Label { Text = t, AutoSize = false, Width = S(130), ForeColor = Theme.Text }; }
        /// <summary>
        /// Muted small text used for hints under controls.
        /// </summary>
        private Label Note(string t) { return new Label { Text = t, ForeColor = Theme.TextMuted, Font = Theme.SmallFont, AutoSize = false }; }
        /// <summary>
        /// Builds a row of a fixed-width caption and a control, with the same tooltip on both.
        /// </summary>
        private HRow Row(string caption, Control c, string tip)
        {
            // The caption column is S(130) wide, so controls in different rows line up.
            HRow r = new HRow { Gap = S(8) };
            Label l = r.Add(L(caption));
            r.Add(c, true);
            mTips.SetToolTip(c, tip);
            mTips.SetToolTip(l, tip);
            return r;
        }
        /// <summary>
        /// DropDownList stops typing, so SelectedIndex always refers to one of the given items.
        /// </summary>
        private ComboBox Combo(string[] items)
        {
            ComboBox c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.UiFont };
            c.Items.AddRange(items);
            return c;
        }
    }
}
