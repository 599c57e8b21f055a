/*
 * Exercises GridManager end to end through the Desk helpers, asserting on grid folders under
 * Store.GridRoot, on window bounds and on the text of Store.FilePath. Most tests begin with
 * Desk.Start(), which wipes Store.Desktop and Store.AppDataDir and starts a manager without its
 * window. Restart checks call Desk.Stop, then Desk.Start(false), which keeps those folders, so the
 * second manager must rebuild its grids, rules and options from disk. Results that depend on the
 * message loop, such as visibility and item counts, are polled with Desk.Until for up to ten
 * seconds. Every test ends with Desk.Stop; when a test fails before that, the next Desk.Start
 * stops the leftover manager.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace DeskGrid.Tests
{
    /// <summary>Grids, saving and snapshots.</summary>
    public class GridTests
    {
        [Fact]
        public void NewGridGetsItsFolderShowsAndComesBackAfterARestart()
        {
            GridManager m = Desk.Start();
            // Both grids come from null arguments; the second becomes "New grid (2)" because "New
            // grid" is taken, and its bounds must not overlap the first grid's full bounds.
            GridWindow a = m.NewGrid(null, null, null), b = m.NewGrid(null, null, null);
            Assert.True(Directory.Exists(Path.Combine(Store.GridRoot, "New grid")));
            Assert.Equal("New grid (2)", b.Data.Title);
            Assert.True(Desk.Until(() => a.ProbeVisible() == true));
            Assert.False(b.Bounds.IntersectsWith(a.FullBounds));
            Desk.Stop(m);
            Assert.Contains("title=New grid (2)", File.ReadAllText(Store.FilePath));

            // The reloaded grids must keep their order, and the first one's Bounds must equal the
            // FullBounds the original window had.
            GridManager again = Desk.Start(false);
            Assert.Equal(new[] { "New grid", "New grid (2)" }, again.Grids.Select(g => g.Data.Title));
            Assert.Equal(a.FullBounds, again.Grids[0].Bounds);
            Desk.Stop(again);
        }

        [Fact]
        public void AGridFolderWithoutSettingsIsRebuiltAtStart()
        {
            // Starting and stopping once only gives an empty install; "Lost" is then made under
            // GridRoot with no entry in the settings, and the restarted manager must adopt it as a
            // grid named after its folder.
            Desk.Stop(Desk.Start());
            Directory.CreateDirectory(Path.Combine(Store.GridRoot, "Lost"));
            File.WriteAllText(Path.Combine(Store.GridRoot, "Lost", "kept.txt"), "k");
            GridManager m = Desk.Start(false);
            GridWindow lost = Assert.Single(m.Grids);
            Assert.Equal("Lost", lost.Data.Title);
            Assert.True(Desk.Until(() => lost.ItemCount == 1));
            Desk.Stop(m);
        }

        [Fact]
        public void RenamingAGridRenamesItsFolderWithItsFiles()
        {
            GridManager m = Desk.Start();
            GridWindow g = m.NewGrid(null, null, null);
            File.WriteAllText(Path.Combine(g.Data.Folder, "a.txt"), "a");
            // Renaming moves the folder together with its contents, so the old "New grid" folder
            // must be gone afterwards.
            m.RenameGrid(g, "Work");
            Assert.Equal(Path.Combine(Store.GridRoot, "Work"), g.Data.Folder);
            Assert.True(File.Exists(Path.Combine(Store.GridRoot, "Work", "a.txt")));
            Assert.False(Directory.Exists(Path.Combine(Store.GridRoot, "New grid")));

            // a second "Work" gets the next free folder, and keeps it when named "Work" again (as leaving the Name box does)
            GridWindow h = m.NewGrid(null, null, null);
            m.RenameGrid(h, "Work");
            Assert.Equal(Path.Combine(Store.GridRoot, "Work (2)"), h.Data.Folder);
            m.RenameGrid(h, "Work");
            Assert.Equal(Path.Combine(Store.GridRoot, "Work (2)"), h.Data.Folder);
            Desk.Stop(m);
        }

        [Fact]
        public void AnInstallMadeAsDeskScoutMovesOverWithItsGridsAtStart()
        {
            Desk.Stop(Desk.Start());
            // Deleting the new settings and the desktop's DeskGrid folder leaves only the old
            // layout built below: a "Desk Scout Fences" folder on the desktop and a "Desk Scout"
            // settings folder beside AppDataDir, holding one [fence] entry.
            Directory.Delete(Store.AppDataDir, true);
            Directory.Delete(Path.Combine(Store.Desktop, "DeskGrid"), true);
            string oldRoot = Path.Combine(Store.Desktop, "Desk Scout Fences"), oldData = Path.Combine(Path.GetDirectoryName(Store.AppDataDir), "Desk Scout");
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(oldRoot, "Work")).FullName, "plan.txt"), "p");
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(oldData).FullName, "fences.txt"), "[fence]\nid=w1\ntitle=Work\nfolder=" + Path.Combine(oldRoot, "Work") + "\n");

            Store.MigrateFromDeskScout();     // as the program does at its start, before the grids
            GridManager m = Desk.Start(false);
            GridWindow g = Assert.Single(m.Grids);
            Assert.Equal(Path.Combine(Store.GridRoot, "Work"), g.Data.Folder);
            Assert.True(g.Visible && Desk.Until(() => g.ItemCount == 1));
            // After migration both old locations must be gone, and the saved settings must point
            // folder= at the new path under GridRoot.
            Assert.False(Directory.Exists(oldRoot) || Directory.Exists(oldData));
            Assert.Contains("folder=" + Path.Combine(Store.GridRoot, "Work"), File.ReadAllText(Store.FilePath));
            Desk.Stop(m);
        }

        [Fact]
        public void RemovingAGridPutsItsFilesBackAndKeepsItWhileOneCannotMove()
        {
            // a folder on another drive can't simply be moved onto the desktop: its grid must stay
            string stuck = Directory.CreateDirectory("/dev/shm/deskgrid-busy/stuck").Parent.FullName;
            Desk.Stop(Desk.Start());
            // Settings are written straight through Store.Save, so the next start loads "Busy" as
            // its only grid, over a folder that holds a subfolder.
            Store.Save(new[] { new GridData { Title = "Busy", Folder = stuck } }, new SortRule[0]);
            GridManager m = Desk.Start(false);
            GridWindow busy = m.Grids.Single(), g = m.NewGrid(null, null, null);
            File.WriteAllText(Path.Combine(g.Data.Folder, "one.txt"), "1");
            File.WriteAllText(Path.Combine(g.Data.Folder, "two.txt"), "2");
            // a shortcut that came from another desktop (the Public Desktop on Windows) goes back there
            string publicDesktop = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "public-desktop")).FullName;
            File.WriteAllText(Path.Combine(g.Data.Folder, "App.lnk"), "l");
            Store.SetOrigin(Path.Combine(g.Data.Folder, "App.lnk"), Path.Combine(publicDesktop, "App.lnk"));

            m.RemoveGrid(busy, false);
            Assert.Contains(busy, m.Grids);
            Assert.True(Directory.Exists(Path.Combine(stuck, "stuck")));

            m.RemoveGrid(g, false);
            Assert.DoesNotContain(g, m.Grids);
            Assert.True(File.Exists(Path.Combine(Store.Desktop, "one.txt")) && File.Exists(Path.Combine(Store.Desktop, "two.txt")));
            Assert.True(File.Exists(Path.Combine(publicDesktop, "App.lnk")));
            Assert.False(Directory.Exists(g.Data.Folder));
            // These temporary folders lie outside Store.Desktop and AppDataDir, so Desk.Start's
            // wipe would not remove them.
            Directory.Delete(publicDesktop, true);
            Directory.Delete(stuck, true);
            Desk.Stop(m);
        }

        [Fact]
        public void RestoringASnapshotBringsBackPlaceLookAndRules()
        {
            GridManager m = Desk.Start();
            GridWindow g = m.NewGrid(null, null, null);
            File.WriteAllText(Path.Combine(g.Data.Folder, "stays.txt"), "s");
            m.Rules.Add(new SortRule { GridId = g.Data.Id, Value = "Pictures" });
            Rectangle place = g.FullBounds;
            Color color = g.Data.Color;
            // The snapshot records the grid's place, its color and the one rule; all three are
            // then changed before the restore.
            m.TakeSnapshot("Before");

            g.PlaceAt(new Rectangle(40, 600, 200, 150));
            m.BoundsChanged(g);
            g.Data.Color = Color.Red;
            m.Rules.Clear();
            // Assert.Single also checks that the wiped start left no snapshot except this one.
            m.RestoreSnapshot(Assert.Single(m.SnapshotFiles()));

            Assert.Equal(place, g.FullBounds);
            // Colors are compared through ToArgb because Color equality also compares names, so
            // Color.Red differs from an unnamed color with the same ARGB value.
            Assert.Equal(color.ToArgb(), g.Data.Color.ToArgb());
            Assert.Single(m.Rules);
            // stays.txt was written before the snapshot, so this checks that restoring leaves the
            // grid folder's files in place.
            Assert.True(File.Exists(Path.Combine(g.Data.Folder, "stays.txt")));
            Desk.Stop(m);
        }

        [Fact]
        public void RulesAndOptionsComeBackAfterARestart()
        {
            GridManager m = Desk.Start();
            GridWindow g = m.NewGrid(null, null, null);
            m.Rules.Add(new SortRule { GridId = g.Data.Id, Match = "name", Value = "Screenshot*" });
            // The rule goes into the list directly, and SaveSoon is called after it; the options
            // set next must also reach disk by the time Desk.Stop has run.
            m.SaveSoon();
            // The chained assignment turns all seven options off, so the single check after the
            // restart fails if any one of them comes back true.
            m.AutoSort = m.QuickHideOn = m.QuickHideIcons = m.RollOnHover = m.SnapToEdges = m.BrowseInPortals = m.AutoUpdate = false;
            m.PeekKey = "CtrlShiftSpace";
            Desk.Stop(m);

            GridManager again = Desk.Start(false);
            SortRule r = Assert.Single(again.Rules);
            Assert.Equal("Screenshot*", r.Value);
            // The rule's GridId must equal the reloaded grid's Id, so grid ids survive the
            // restart.
            Assert.Equal(again.Grids[0].Data.Id, r.GridId);
            Assert.False(again.AutoSort || again.QuickHideOn || again.QuickHideIcons || again.RollOnHover || again.SnapToEdges || again.BrowseInPortals || again.AutoUpdate);
            Assert.Equal("CtrlShiftSpace", again.PeekKey);
            Desk.Stop(again);
        }
    }
}
