/*
 * Tests grid windows on the desktop with real input and private state. xdotool moves the mouse and
 * clicks. Reflection reads the private fields mItems, mItemRects and mSelected, and invokes
 * WndProc directly with move and resize messages. MoveOrResize sends the same sequence Windows
 * does, an enter message, the move or resize itself, then an exit message, and applies the
 * rectangle the grid writes back. Renaming any of those private members breaks these helpers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace DeskGrid.Tests
{
    /// <summary>Grid windows on the desktop: their items, menus, portals, roll-up, and the file actions behind them.</summary>
    public class WindowTests
    {
        static List<string> Shown(GridWindow g)
        {
            // mItems is read in display order, so index 0 is the first item shown.
            var items = (List<GridItem>)typeof(GridWindow).GetField("mItems", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(g);
            return items.Select(i => i.Name).ToList();
        }

        static void Choose(ToolStripItemCollection items, params string[] path)
        {
            // Walks the menu one text per level, recursing into drop-downs until the last text is
            // clicked. First throws when a level has no item with that text.
            ToolStripMenuItem mi = items.OfType<ToolStripMenuItem>().First(i => i.Text == path[0]);
            if (path.Length == 1) mi.PerformClick();
            else Choose(mi.DropDownItems, path.Skip(1).ToArray());
        }

        static Point Center(Rectangle r) { return new Point(r.X + r.Width / 2, r.Y + r.Height / 2); }

        /// <summary>Where a grid shows its item <paramref name="index"/>, on the screen.</summary>
        static Point Cell(GridWindow g, int index)
        {
            // mItemRects is indexed like the shown items and holds client coordinates. The centre
            // is converted to screen coordinates for xdotool.
            return g.PointToScreen(Center(((List<Rectangle>)typeof(GridWindow).GetField("mItemRects", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(g))[index]));
        }

        /// <summary>Clicks an item with the real mouse, Shift held if asked; returns the names then selected.</summary>
        static List<string> ClickItem(GridWindow g, int index, bool shift)
        {
            Point p = Cell(g, index);
            // xdotool waits 0.6 s, focuses the grid, presses Shift if asked, moves to the cell and
            // left-clicks. keyup shift is sent either way. The names returned come from mSelected,
            // reduced to file names and sorted, so callers compare them regardless of order.
            Process x = Process.Start("xdotool", $"sleep 0.6 windowfocus --sync {g.Handle} {(shift ? "keydown shift " : "")}mousemove {p.X} {p.Y} click 1 keyup shift");
            Assert.True(Desk.Until(() => x.HasExited));
            Desk.Pump(200);
            return ((HashSet<string>)typeof(GridWindow).GetField("mSelected", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(g)).Select(Path.GetFileName).OrderBy(n => n).ToList();
        }

        /// <summary>Drags with the real mouse (xdotool) from one point on the screen to another.</summary>
        static void Drag(Point from, Point to)
        {
            // Presses at the start, steps 20 px diagonally, comes to 10 px left of the target and
            // then onto it, and releases there, with pauses between steps.
            Process p = Process.Start("xdotool", $"mousemove {from.X} {from.Y} sleep 0.3 mousedown 1 sleep 0.3 mousemove {from.X + 20} {from.Y + 20} sleep 0.5 mousemove {to.X - 10} {to.Y} sleep 0.5 mousemove {to.X} {to.Y} sleep 0.5 mouseup 1");
            Assert.True(Desk.Until(() => p.HasExited));
        }

        /// <summary>A move or resize message, as Windows sends it while a grid's title or edge is dragged; returns the place the grid asked for.</summary>
        static Rectangle Send(GridWindow g, int msg, int edge, Rectangle r)
        {
            // The rectangle goes in unmanaged memory, passed as lParam with the edge as wParam,
            // because the grid may rewrite it in place. It is read back after WndProc returns and
            // then freed.
            IntPtr rect = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Native.RECT)));
            Marshal.StructureToPtr(new Native.RECT { Left = r.Left, Top = r.Top, Right = r.Right, Bottom = r.Bottom }, rect, false);
            typeof(GridWindow).GetMethod("WndProc", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(g, new object[] { Message.Create(g.Handle, msg, (IntPtr)edge, rect) });
            Native.RECT o = Marshal.PtrToStructure<Native.RECT>(rect);
            Marshal.FreeHGlobal(rect);
            return Rectangle.FromLTRB(o.Left, o.Top, o.Right, o.Bottom);
        }

        /// <summary>One whole move or resize: Windows puts the grid where it asked to be.</summary>
        static Rectangle MoveOrResize(GridWindow g, int msg, int edge, Rectangle to)
        {
            Send(g, Native.WM_ENTERSIZEMOVE, 0, Rectangle.Empty);
            // Applies exactly the rectangle the grid wrote back.
            g.Bounds = Send(g, msg, edge, to);
            Send(g, Native.WM_EXITSIZEMOVE, 0, Rectangle.Empty);
            return g.Bounds;
        }

        [Fact]
        public void FilesDroppedOnAGridMoveIntoItsFolderAndCanBeDraggedOnToAnotherGrid()
        {
            GridManager m = Desk.Start();
            GridWindow a = m.NewGrid(null, "A", null), b = m.NewGrid(null, "B", null);
            string[] files = { Desk.Put("one.txt"), Desk.Put("two.txt") };
            // a file list dragged from another program (here a window of the test's own) and dropped on a grid
            using (Form source = new Form { StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(100, 700, 200, 150), ShowInTaskbar = false })
            {
                source.MouseDown += delegate { source.DoDragDrop(new DataObject(DataFormats.FileDrop, files), DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link); };
                source.Show();
                Desk.Pump(300);
                Drag(new Point(200, 775), Center(a.Bounds));
            }
            Assert.True(Desk.Until(() => a.ItemCount == 2));
            Assert.True(File.Exists(Path.Combine(a.Data.Folder, "one.txt")) && File.Exists(Path.Combine(a.Data.Folder, "two.txt")));
            Assert.False(File.Exists(files[0]) || File.Exists(files[1]));

            string first = Shown(a)[0];
            Drag(Cell(a, 0), Center(b.Bounds));
            Assert.True(Desk.Until(() => b.ItemCount == 1 && a.ItemCount == 1));
            Assert.Equal(new[] { first }, Shown(b));
            Desk.Stop(m);
        }

        [Fact]
        public void AMovedOrResizedGridSnapsToScreenEdgesAndGridsAndKeepsItsPlaceForThisScreen()
        {
            GridManager m = Desk.Start();
            GridWindow a = m.NewGrid(null, null, null), b = m.NewGrid(null, null, null);
            Rectangle wa = Screen.PrimaryScreen.WorkingArea, s = Screen.PrimaryScreen.Bounds;
            // Asking for x = wa.Left + 7 snaps the grid to x = wa.Left, with size and top
            // unchanged.
            Assert.Equal(new Rectangle(wa.Left, 400, b.Width, b.Height), MoveOrResize(b, Native.WM_MOVING, 0, new Rectangle(wa.Left + 7, 400, b.Width, b.Height)));
            // Sizing the bottom edge to 6 px above the working area's bottom snaps it down onto
            // that bottom.
            Assert.Equal(wa.Bottom, MoveOrResize(b, Native.WM_SIZING, Native.WMSZ_BOTTOM, Rectangle.FromLTRB(b.Left, b.Top, b.Right, wa.Bottom - 6)).Bottom);
            // near another grid, a grid lines up with it, a small gap apart
            Rectangle under = MoveOrResize(b, Native.WM_MOVING, 0, new Rectangle(a.Left + 5, a.Bottom + 13, 200, 200));
            // A request at (a.Left + 5, a.Bottom + 13) ends at (a.Left, a.Bottom + 8): left edges
            // aligned and an 8 px gap below grid a.
            Assert.Equal(new Rectangle(a.Left, a.Bottom + 8, 200, 200), under);
            Desk.Stop(m);
            // The saved key names the screen's size and position. For example, a 1920x1080 screen
            // at 0,0 gives "bounds.1920x1080+0+0=" followed by x,y,w,h.
            Assert.Contains("bounds." + s.Width + "x" + s.Height + "+" + s.X + "+" + s.Y + "=" + under.X + "," + under.Y + "," + under.Width + "," + under.Height, File.ReadAllText(Store.FilePath));

            // Start(false) starts again over the saved state. Grids[1] is b, and it must come back
            // with the saved bounds.
            GridManager again = Desk.Start(false);
            Assert.Equal(under, again.Grids[1].Bounds);
            Desk.Stop(again);
        }

        [Fact]
        public void AGridListsFoldersFirstInTheOrderItsMenuSets()
        {
            GridManager m = Desk.Start();
            GridWindow g = m.NewGrid(null, null, null);
            // A 5-byte b.txt, a 1-byte a.zip dated a day earlier, and a folder. Shown in this
            // order, the folder comes first and the files follow by name.
            File.WriteAllText(Path.Combine(g.Data.Folder, "b.txt"), "12345");
            File.WriteAllText(Path.Combine(g.Data.Folder, "a.zip"), "1");
            Directory.CreateDirectory(Path.Combine(g.Data.Folder, "z folder"));
            File.SetLastWriteTime(Path.Combine(g.Data.Folder, "a.zip"), DateTime.Now.AddDays(-1));
            g.Reload();
            Assert.True(Desk.Until(() => g.ItemCount == 3));
            Assert.Equal(new[] { "z folder", "a.zip", "b.txt" }, Shown(g));

            // A plain click on index 1 selects only a.zip and makes it the anchor for a later
            // Shift-click.
            Assert.Equal(new[] { "a.zip" }, ClickItem(g, 1, false));
            Choose(g.GridMenu().Items, "Sort by", "Type (file ending)");
            // By ending, .txt comes before .zip.
            Assert.Equal(new[] { "z folder", "b.txt", "a.zip" }, Shown(g));
            // Shift selects from the item clicked before, wherever the new order put it
            Assert.Equal(new[] { "a.zip", "b.txt", "z folder" }, ClickItem(g, 0, true));
            Choose(g.GridMenu().Items, "Sort by", "Size");
            // By size, a.zip (1 byte) comes before b.txt (5 bytes).
            Assert.Equal(new[] { "z folder", "a.zip", "b.txt" }, Shown(g));
            Choose(g.GridMenu().Items, "Sort by", "Reverse order");
            // Reversing swaps only the files, and the folder stays first.
            Assert.Equal(new[] { "z folder", "b.txt", "a.zip" }, Shown(g));
            Choose(g.GridMenu().Items, "Sort by", "Date changed");
            // With a.zip dated a day earlier, b.txt stays ahead of it.
            Assert.Equal(new[] { "z folder", "b.txt", "a.zip" }, Shown(g));
            Desk.Stop(m);
        }

        [Fact]
        public void TheGridMenuChangesTheGridAndIsSaved()
        {
            GridManager m = Desk.Start();
            GridWindow g = m.NewGrid(null, null, null);
            // Each menu choice changes one setting. "List" is chosen after "Large", and the saved
            // file must hold both iconsize=64 and view=list.
            Choose(g.GridMenu().Items, "Color", "Teal");
            Choose(g.GridMenu().Items, "See-through", "Solid");
            Choose(g.GridMenu().Items, "Icon size", "Large");
            Choose(g.GridMenu().Items, "Icon size", "List");
            Choose(g.GridMenu().Items, "Icon look", "Grayscale");
            Choose(g.GridMenu().Items, "Lock position and size");
            // The lock is the last choice, so seeing locked=1 in the file is used as the sign that
            // saving is done. The result of Until is not asserted.
            Desk.Until(() => File.Exists(Store.FilePath) && File.ReadAllText(Store.FilePath).Contains("locked=1"));
            string saved = File.ReadAllText(Store.FilePath);
            // Teal is saved as #146E6E and Solid as opacity=100.
            foreach (string line in new[] { "color=#146E6E", "opacity=100", "iconsize=64", "view=list", "look=grey", "locked=1" })
                Assert.Contains(line, saved);
            Desk.Stop(m);
        }

        [Fact]
        public void DoubleClickingTheTitleRollsTheGridUpAndBack()
        {
            GridManager m = Desk.Start();
            GridWindow g = m.NewGrid(null, null, null);
            int full = g.Height;
            g.ToggleRoll();
            // Rolled up, the grid must be under a third of its height, and rolling back must
            // restore the exact height.
            Assert.True(g.Height < full / 3);
            g.ToggleRoll();
            Assert.Equal(full, g.Height);
            Desk.Stop(m);
        }

        [Fact]
        public void APortalBrowsesIntoSubFoldersAndGoesUpAgain()
        {
            GridManager m = Desk.Start();
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "portal-" + Guid.NewGuid().ToString("N").Substring(0, 6))).FullName;
            string sub = Directory.CreateDirectory(Path.Combine(dir, "Inside")).FullName;
            File.WriteAllText(Path.Combine(sub, "deep.txt"), "d");
            GridWindow p = m.NewPortal(null, dir);
            // A portal takes its title from the target folder's name, and at first shows the
            // single Inside folder.
            Assert.Equal(Path.GetFileName(dir), p.Data.Title);
            Assert.True(Desk.Until(() => p.ItemCount == 1));
            // Opens the subfolder, where only deep.txt must be listed. "Go up one folder" then
            // returns to the portal's own folder.
            p.ShowFolder(sub, true);
            Assert.True(Desk.Until(() => Shown(p).SequenceEqual(new[] { "deep.txt" })));
            Choose(p.GridMenu().Items, "Go up one folder");
            Assert.Equal(dir, p.CurrentFolder);
            // Removing a portal must leave the files in its target folder in place.
            m.RemoveGrid(p, false);
            Assert.True(File.Exists(Path.Combine(sub, "deep.txt")));
            Directory.Delete(dir, true);
            Desk.Stop(m);
        }

        [Fact]
        public void ItemActionsRenameDeleteAndMoveFilesForReal()
        {
            // A manager is started and stopped once. The rest of the test calls FileOps directly,
            // with no manager running.
            Desk.Stop(Desk.Start());
            string dir = Directory.CreateDirectory(Path.Combine(Store.Desktop, "work")).FullName;
            string file = Path.Combine(dir, "a.txt");
            File.WriteAllText(file, "a");
            // Rename returns an error text for a name containing "/" and null when it succeeds.
            Assert.Contains("can't contain", FileOps.Rename(file, "a/b.txt"));
            Assert.Null(FileOps.Rename(file, "b.txt"));
            // Moving one file onto the desktop returns a count of 1.
            Assert.Equal(1, FileOps.MoveOrCopy(new[] { Path.Combine(dir, "b.txt") }, Store.Desktop, false));
            Assert.True(File.Exists(Path.Combine(Store.Desktop, "b.txt")));

            FileOps.Recycle(Path.Combine(Store.Desktop, "b.txt"));
            // The recycled file follows the freedesktop trash layout under ~/.local/share/Trash.
            // The file goes under files, and a .trashinfo under info records its original path in
            // a Path= line. Both are deleted afterwards.
            string trash = Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".local", "share", "Trash");
            Assert.False(File.Exists(Path.Combine(Store.Desktop, "b.txt")));
            Assert.True(File.Exists(Path.Combine(trash, "files", "b.txt")));
            Assert.Contains("Path=" + Path.Combine(Store.Desktop, "b.txt"), File.ReadAllText(Path.Combine(trash, "info", "b.txt.trashinfo")));
            File.Delete(Path.Combine(trash, "files", "b.txt"));
            File.Delete(Path.Combine(trash, "info", "b.txt.trashinfo"));
        }
    }
}
