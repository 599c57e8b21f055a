/*
 * Tests the ways files leave the desktop for grids and come back: organizing by kind, rule-based
 * sorting started by hand or automatically, and putting everything back. Files are created on the
 * desktop with Desk.Put, and results are checked in each grid's folder and in the manager's
 * activity entries. Rules are kept in order in m.Rules. The first rule whose match fits a file
 * decides where it goes. A grid that is hidden, a portal, or missing blocks the move instead of
 * letting a later rule take the file.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace DeskGrid.Tests
{
    /// <summary>Organize my desktop, rules, automatic sorting, putting back, and the safety check.</summary>
    public class SortingTests
    {
        [Fact]
        public void OrganizeMyDesktopPutsEachKindIntoItsGridWithARule()
        {
            GridManager m = Desk.Start();
            // Eight of these files go into grids, and ".hidden" must stay on the desktop. With the
            // Projects folder that makes nine moved items.
            foreach (string f in new[] { "photo.png", "report.pdf", "App.lnk", "data.xyz", ".hidden", "clip.mp4", "song.mp3", "old.zip", "setup.msi" })
                Desk.Put(f);
            Directory.CreateDirectory(Path.Combine(Store.Desktop, "Projects"));
            // started from the main window, where it opens: the new grids keep clear of it
            MainForm main = MainWindowTests.Open(m);

            // a grid that can't be seen stops the plan, and the summary does not call that success
            GridWindow pictures = m.NewGrid(null, "Pictures", null);
            // With the Pictures grid hidden, the plan is confirmed with "Yes" but must stop.
            // photo.png stays, and no "Organized" entry is logged.
            pictures.Hide();
            Desk.Answer("Yes");
            m.OrganizeDesktop(main);
            Assert.True(File.Exists(Path.Combine(Store.Desktop, "photo.png")));
            Assert.DoesNotContain(m.Activity, e => e.Item2.StartsWith("Organized"));
            pictures.Show();

            // The confirmation text lists one item for Pictures, and the log entry with Item3 of 1
            // reports 9 items moved into 9 grids, one item per kind.
            var asked = Desk.Answer("Yes");
            m.OrganizeDesktop(main);
            Assert.Contains("Pictures:  1 item(s)", asked.Single());
            Assert.Contains(m.Activity, e => e.Item3 == 1 && e.Item2 == "Organized the desktop: 9 item(s) moved into 9 grid(s)");
            foreach (var want in new[] { new[] { "Pictures", "photo.png" }, new[] { "Documents", "report.pdf" }, new[] { "Programs & shortcuts", "App.lnk" }, new[] { "Folders", "Projects" }, new[] { "Other", "data.xyz" },
                                         new[] { "Videos", "clip.mp4" }, new[] { "Music", "song.mp3" }, new[] { "Archives", "old.zip" }, new[] { "Installers", "setup.msi" } })
            {
                // For each kind, the item must sit in its grid's folder. Its recorded origin must
                // be its desktop path, and an enabled "type" rule must exist whose value equals
                // the grid title.
                GridWindow g = m.Grids.Single(x => x.Data.Title == want[0]);
                string p = Path.Combine(g.Data.Folder, want[1]);
                Assert.True(File.Exists(p) || Directory.Exists(p), want[1] + " is not in " + want[0]);
                Assert.Equal(Path.Combine(Store.Desktop, want[1]), Store.OriginOf(p));
                Assert.Contains(m.Rules, r => r.GridId == g.Data.Id && r.Match == "type" && r.Value == want[0] && r.Enabled);
            }
            Assert.True(File.Exists(Path.Combine(Store.Desktop, ".hidden")));
            Desk.Stop(m);
        }

        [Fact]
        public void SortDesktopNowFollowsTheFirstMatchingRule()
        {
            GridManager m = Desk.Start();
            GridWindow shots = m.NewGrid(null, "Shots", null), pictures = m.NewGrid(null, "Pictures", null);
            // "Screenshot 1.png" fits both rules, and the name rule goes to Shots because it comes
            // first. cat.png goes to Pictures and notes.txt fits neither, so two items move.
            m.Rules.Add(new SortRule { GridId = shots.Data.Id, Match = "name", Value = "Screenshot*" });
            m.Rules.Add(new SortRule { GridId = pictures.Data.Id, Match = "type", Value = "Pictures" });
            Desk.Put("Screenshot 1.png");
            Desk.Put("cat.png");
            Desk.Put("notes.txt");
            Assert.Equal(2, m.SortDesktopNow());
            Assert.True(File.Exists(Path.Combine(shots.Data.Folder, "Screenshot 1.png")));
            Assert.True(File.Exists(Path.Combine(pictures.Data.Folder, "cat.png")));

            // the first rule that matches decides, even when its grid is a portal or gone: nothing moves
            GridWindow portal = m.NewPortal(null, Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "portal-target")).FullName);
            // After both inserts, the rule for the "gone" grid comes first and the portal rule
            // second. notes.txt fits the first rule, whose grid does not exist, so it stays and
            // the count is 0.
            m.Rules.Insert(0, new SortRule { GridId = portal.Data.Id, Match = "ext", Value = ".txt" });
            m.Rules.Insert(0, new SortRule { GridId = "gone", Match = "name", Value = "notes" });
            Assert.Equal(0, m.SortDesktopNow());
            Assert.True(File.Exists(Path.Combine(Store.Desktop, "notes.txt")));
            Desk.Stop(m);
        }

        [Fact]
        public void AutomaticSortingWaitsForNewFilesAndLeavesItemsMovedBackAlone()
        {
            GridManager m = Desk.Start();
            GridWindow shots = m.NewGrid(null, "Shots", null);
            m.Rules.Add(new SortRule { GridId = shots.Data.Id, Match = "name", Value = "Screenshot*" });
            m.AutoSort = true;
            // Registers the path of a file inside Shots before a file of that name is put on the
            // desktop. That file must still be on the desktop at the end.
            m.ExpectOnDesktop(new[] { Path.Combine(shots.Data.Folder, "Screenshot back.png") }, 60);
            Desk.Put("Screenshot back.png");
            string writing = Path.Combine(Store.Desktop, "Screenshot 3.png");
            // Holding Screenshot 3 open with FileShare.None keeps it busy. Screenshot 2, created
            // meanwhile, must be moved within 15 s. The busy file must still be on the desktop 4.5
            // s after a write, and must move once the stream is closed.
            using (FileStream fs = new FileStream(writing, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                Desk.Put("Screenshot 2.png");
                Assert.True(Desk.Until(() => File.Exists(Path.Combine(shots.Data.Folder, "Screenshot 2.png")), 15000));
                fs.WriteByte(1);
                Desk.Pump(4500);
                Assert.True(File.Exists(writing));
            }
            Assert.True(Desk.Until(() => File.Exists(Path.Combine(shots.Data.Folder, "Screenshot 3.png")), 15000));
            Assert.True(File.Exists(Path.Combine(Store.Desktop, "Screenshot back.png")));
            Desk.Stop(m);
        }

        [Fact]
        public void NothingMovesIntoAGridThatCannotBeSeen()
        {
            GridManager m = Desk.Start();
            GridWindow g = m.NewGrid(null, "Pictures", null);
            m.Rules.Add(new SortRule { GridId = g.Data.Id, Match = "type", Value = "Pictures" });
            Desk.Put("a.png");
            g.Hide();
            // Sorting into a hidden grid moves nothing and logs an entry with Item3 of 3 naming
            // the grid in quotes. Once the grid is shown again, the same file moves.
            Assert.Equal(0, m.SortDesktopNow());
            Assert.True(File.Exists(Path.Combine(Store.Desktop, "a.png")));
            Assert.Contains(m.Activity, e => e.Item3 == 3 && e.Item2.Contains("\"Pictures\""));
            g.Show();
            Assert.Equal(1, m.SortDesktopNow());
            Desk.Stop(m);
        }

        [Fact]
        public void PutEverythingBackEmptiesEveryGrid()
        {
            GridManager m = Desk.Start();
            GridWindow a = m.NewGrid(null, "A", null), b = m.NewGrid(null, "B", null);
            // Both grids hold "same.txt". Putting them back leaves one as "same.txt" and renames
            // the other to "same (2).txt". The contents are sorted before comparing, so the test
            // does not depend on which grid goes first.
            File.WriteAllText(Path.Combine(a.Data.Folder, "same.txt"), "a");
            File.WriteAllText(Path.Combine(b.Data.Folder, "same.txt"), "b");
            Desk.Answer("Yes");
            m.PutEverythingBack();
            Assert.Empty(Directory.GetFileSystemEntries(a.Data.Folder));
            Assert.Empty(Directory.GetFileSystemEntries(b.Data.Folder));
            Assert.Equal(new[] { "a", "b" }, new[] { "same.txt", "same (2).txt" }.Select(n => File.ReadAllText(Path.Combine(Store.Desktop, n))).OrderBy(t => t));
            Desk.Stop(m);
        }
    }
}
