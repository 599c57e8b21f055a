using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DeskGrid.Tests
{
    /// <summary>Grid windows on the desktop: their items, menus, portals, roll-up, and the file actions behind them.</summary>
    public class WindowTests
    {
        static List<string> Shown(GridWindow g)
        {
            var items = (List<GridItem>)typeof(GridWindow).GetField("mItems", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(g);
            return items.Select(i => i.Name).ToList();
        }

        static void Choose(ToolStripItemCollection items, params string[] path)
        {
            ToolStripMenuItem mi = items.OfType<ToolStripMenuItem>().First(i => i.Text == path[0]);
            if (path.Length == 1) mi.PerformClick();
            else Choose(mi.DropDownItems, path.Skip(1).ToArray());
        }

        [Fact]
        public void AGridListsFoldersFirstInTheOrderItsMenuSets()
        {
            GridManager m = Desk.Start();
            GridWindow g = m.NewGrid(null, null, null);
            File.WriteAllText(Path.Combine(g.Data.Folder, "b.txt"), "12345");
            File.WriteAllText(Path.Combine(g.Data.Folder, "a.zip"), "1");
            Directory.CreateDirectory(Path.Combine(g.Data.Folder, "z folder"));
            File.SetLastWriteTime(Path.Combine(g.Data.Folder, "a.zip"), DateTime.Now.AddDays(-1));
            g.Reload();
            Assert.True(Desk.Until(() => g.ItemCount == 3));
            Assert.Equal(new[] { "z folder", "a.zip", "b.txt" }, Shown(g));

            Choose(g.GridMenu().Items, "Sort by", "Type (file ending)");
            Assert.Equal(new[] { "z folder", "b.txt", "a.zip" }, Shown(g));
            Choose(g.GridMenu().Items, "Sort by", "Size");
            Assert.Equal(new[] { "z folder", "a.zip", "b.txt" }, Shown(g));
            Choose(g.GridMenu().Items, "Sort by", "Reverse order");
            Assert.Equal(new[] { "z folder", "b.txt", "a.zip" }, Shown(g));
            Choose(g.GridMenu().Items, "Sort by", "Date changed");
            Assert.Equal(new[] { "z folder", "b.txt", "a.zip" }, Shown(g));
            Desk.Stop(m);
        }

        [Fact]
        public void TheGridMenuChangesTheGridAndIsSaved()
        {
            GridManager m = Desk.Start();
            GridWindow g = m.NewGrid(null, null, null);
            Choose(g.GridMenu().Items, "Color", "Teal");
            Choose(g.GridMenu().Items, "See-through", "Solid");
            Choose(g.GridMenu().Items, "Icon size", "Large");
            Choose(g.GridMenu().Items, "Icon size", "List");
            Choose(g.GridMenu().Items, "Icon look", "Grayscale");
            Choose(g.GridMenu().Items, "Lock position and size");
            Desk.Until(() => File.Exists(Store.FilePath) && File.ReadAllText(Store.FilePath).Contains("locked=1"));
            string saved = File.ReadAllText(Store.FilePath);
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
            Assert.Equal(Path.GetFileName(dir), p.Data.Title);
            Assert.True(Desk.Until(() => p.ItemCount == 1));
            p.ShowFolder(sub, true);
            Assert.True(Desk.Until(() => Shown(p).SequenceEqual(new[] { "deep.txt" })));
            Choose(p.GridMenu().Items, "Go up one folder");
            Assert.Equal(dir, p.CurrentFolder);
            m.RemoveGrid(p, false);
            Assert.True(File.Exists(Path.Combine(sub, "deep.txt")));
            Directory.Delete(dir, true);
            Desk.Stop(m);
        }

        [Fact]
        public void ItemActionsRenameDeleteAndMoveFilesForReal()
        {
            Desk.Stop(Desk.Start());
            string dir = Directory.CreateDirectory(Path.Combine(Store.Desktop, "work")).FullName;
            string file = Path.Combine(dir, "a.txt");
            File.WriteAllText(file, "a");
            Assert.Contains("can't contain", FileOps.Rename(file, "a/b.txt"));
            Assert.Null(FileOps.Rename(file, "b.txt"));
            Assert.Equal(1, FileOps.MoveOrCopy(new[] { Path.Combine(dir, "b.txt") }, Store.Desktop, false));
            Assert.True(File.Exists(Path.Combine(Store.Desktop, "b.txt")));

            FileOps.Recycle(Path.Combine(Store.Desktop, "b.txt"));
            string trash = Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".local", "share", "Trash");
            Assert.False(File.Exists(Path.Combine(Store.Desktop, "b.txt")));
            Assert.True(File.Exists(Path.Combine(trash, "files", "b.txt")));
            Assert.Contains("Path=" + Path.Combine(Store.Desktop, "b.txt"), File.ReadAllText(Path.Combine(trash, "info", "b.txt.trashinfo")));
            File.Delete(Path.Combine(trash, "files", "b.txt"));
            File.Delete(Path.Combine(trash, "info", "b.txt.trashinfo"));
        }
    }
}
