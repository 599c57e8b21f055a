/*
 * Drives the main window as a user would, through its ribbon buttons, tabs and dialogs. Open asks
 * the manager to show the window and returns the one MainForm that results, and Press finds a
 * ribbon item by its text and clicks it. Every dialog is answered by a handler registered with
 * Desk.When or Desk.Answer before the press that opens it, so the handler is ready when the dialog
 * appears. Each test starts its own manager and ends by stopping it, either directly or through
 * Close, which also checks that the window went with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DeskGrid.UI;
using Xunit;

namespace DeskGrid.Tests
{
    /// <summary>The main window: its ribbon, tabs and dialogs, driven as a person would through the ribbon's buttons.</summary>
    public class MainWindowTests
    {
        /// <summary>
        /// Pumps messages for 300 ms after ShowMain so the form exists before the lookup. Single
        /// fails when no MainForm is open, and also when more than one is open.
        /// </summary>
        internal static MainForm Open(GridManager m)
        {
            m.ShowMain(null, true);
            Desk.Pump(300);
            return Application.OpenForms.OfType<MainForm>().Single();
        }

        static void Press(MainForm main, string button)
        {
            Ribbon r = Desk.All(main).OfType<Ribbon>().Single();
            // Ribbon captions may break over two lines, so each "\n" is compared as a space. This
            // lets callers pass "Add rule..." or "Find on screen" as one line. The search covers
            // every tab and group, and First throws when no caption matches.
            r.Tabs.SelectMany(t => t.Groups).SelectMany(g => g.Items).First(i => i.Text.Replace("\n", " ") == button).Click();
        }

        /// <summary>File > Exit closes the window along with DeskGrid.</summary>
        static void Close(GridManager m, MainForm main)
        {
            // Stopping the manager must dispose the main window too, and the assert checks that.
            Desk.Stop(m);
            Assert.True(main.IsDisposed);
        }

        [Fact]
        public void TheWindowOpensAtStartHereWithItsRibbonAndTabs()
        {
            GridManager m = Desk.Start();
            MainForm main = Open(m);
            Ribbon r = Desk.All(main).OfType<Ribbon>().Single();
            // Both lists are compared in order, so reordering a tab or a group of the first tab
            // fails the test.
            Assert.Equal(new[] { "Home", "Help" }, r.Tabs.Select(t => t.Text));
            Assert.Equal(new[] { "Create", "Show", "Sort", "Snapshots" }, r.Tabs[0].Groups.Select(g => g.Text));
            // Opening must land on the first tab, at index 0.
            Assert.Equal(0, Desk.All(main).OfType<FlatTabs>().Single().SelectedIndex);

            // closing the window leaves DeskGrid running, and says so
            var said = Desk.Answer("OK");
            // Answer "OK" clicks the message box that closing raises and records its text in said.
            // Single then checks that exactly one message was shown.
            main.Close();
            Assert.Contains("keeps running", said.Single());
            // A working NewGrid after the window is gone shows the manager is still alive.
            Assert.NotNull(m.NewGrid(null, null, null));
            Desk.Stop(m);
        }

        [Fact]
        public void TheActivityTabListsWhatDeskGridDidNewestFirst()
        {
            GridManager m = Desk.Start();
            // One grid is created before the window opens and one after, so the log must contain
            // both earlier activity and entries added while it is open.
            m.NewGrid(null, "Before", null);
            MainForm main = Open(m);
            m.NewGrid(null, "After", null);
            // The log is recognised only by having two columns with the second headed "What
            // happened". Only its first two rows are compared, so older entries below them do not
            // matter.
            ListView log = Desk.All(main).OfType<ListView>().Single(l => l.Columns.Count == 2 && l.Columns[1].Text == "What happened");
            // "After" comes before "Before", which is what newest first means here.
            Assert.Equal(new[] { "Created the grid \"After\"", "Created the grid \"Before\"" }, log.Items.Cast<ListViewItem>().Take(2).Select(i => i.SubItems[1].Text));
            Close(m, main);
        }

        [Fact]
        public void FindOnScreenBlinksTheSelectedGridAndLeavesItShownEvenWhenAllWereHidden()
        {
            GridManager m = Desk.Start();
            GridWindow g = m.NewGrid(null, null, null);
            MainForm main = Open(m);
            // The grid is selected while visible, and quick-hide then hides it, so the button has
            // to work on a grid that starts hidden.
            main.SelectGrid(g);
            m.ToggleQuickHide();
            int changes = 0;
            // Counts every change of Visible. At least seven changes means the grid blinked
            // several times rather than simply being shown once.
            g.VisibleChanged += delegate { changes++; };
            Press(main, "Find on screen");
            Assert.True(Desk.Until(() => changes >= 7));
            // Waits for the blinking to finish, then requires the grid to stay shown and the
            // manager to have left the all-hidden state.
            Desk.Pump(500);
            Assert.True(g.Visible && !m.AllHidden);
            Close(m, main);
        }

        [Fact]
        public void TakeSnapshotAsksANameAndAnEmptyOneSavesNothing()
        {
            GridManager m = Desk.Start();
            MainForm main = Open(m);
            // The first prompt is confirmed with an empty name, and no snapshot file may appear.
            Desk.When(f => f is TextPrompt, f => { ((TextPrompt)f).Box.Text = ""; Desk.Click(f, "OK"); });
            Press(main, "Take snapshot");
            Assert.Empty(m.SnapshotFiles());
            Desk.When(f => f is TextPrompt, f => { ((TextPrompt)f).Box.Text = "Work"; Desk.Click(f, "OK"); });
            Press(main, "Take snapshot");
            // After a second prompt with "Work", there must be exactly one snapshot file, ending
            // in "Work.txt".
            Assert.EndsWith("Work.txt", m.SnapshotFiles().Single());
            Close(m, main);
        }

        [Fact]
        public void AddRuleRefusesAnEmptyEndingAndAddsAGoodRule()
        {
            GridManager m = Desk.Start();
            m.NewGrid(null, "Pictures", null);
            MainForm main = Open(m);
            var errors = new List<string>();
            // Nested handlers walk through the dialog twice. The first OK is pressed with "end
            // in:" chosen and no endings typed, and the resulting message box is recorded. That
            // handler then arms one for the rule dialog, fired once no message box is open any
            // more, which types the endings and presses OK again.
            Desk.When(f => f is RuleDialog, dlg =>
            {
                Desk.All(dlg).OfType<RadioButton>().First(b => b.Text == "end in:").Checked = true;
                Desk.When(Desk.IsMessageBox, box =>
                {
                    errors.Add(Desk.Text(box));
                    Desk.When(f => f == dlg && !Application.OpenForms.Cast<Form>().Any(Desk.IsMessageBox), again =>
                    {
                        // The endings box is told apart from the dialog's other text boxes only by
                        // its vertical position of 67. A layout change breaks this lookup.
                        Desk.All(again).OfType<TextBox>().First(t => t.Location.Y == 67).Text = ".png; .jpg";
                        Desk.Click(again, "OK");
                    });
                    Desk.Click(box, "OK");
                });
                Desk.Click(dlg, "OK");
            });
            Press(main, "Add rule...");
            Assert.Contains("Type at least one file ending", errors.Single());
            // Exactly one rule must exist after the refused first attempt. Its match kind is
            // "ext", and the value is stored exactly as typed, separators included.
            SortRule r = Assert.Single(m.Rules);
            Assert.Equal("ext", r.Match);
            Assert.Equal(".png; .jpg", r.Value);

            // a rule whose grid was removed opens with no grid picked, and asks for one
            m.RemoveGrid(m.Grids.Single(), false);
            // Selects the first row of the rules list (whose first column is headed "Files
            // that...") so that "Change..." edits that rule.
            Desk.All(main).OfType<ListView>().Single(l => l.Columns[0].Text == "Files that...").Items[0].Selected = true;
            Desk.When(f => f is RuleDialog, dlg =>
            {
                Desk.When(Desk.IsMessageBox, box =>
                {
                    errors.Add(Desk.Text(box));
                    // This time the reopened dialog is cancelled once the error has been seen, so
                    // the walk ends.
                    Desk.When(f => f == dlg && !Application.OpenForms.Cast<Form>().Any(Desk.IsMessageBox), again => Desk.Click(again, "Cancel"));
                    Desk.Click(box, "OK");
                });
                Desk.Click(dlg, "OK");
            });
            Desk.Click(main, "Change...");
            // Last is used because errors already holds the message about the missing file ending.
            Assert.Equal("Pick the grid the files should go into.", errors.Last());
            Close(m, main);
        }

        [Fact]
        public void ShareRewritesTheMessageAndCopiesTheLink()
        {
            GridManager m = Desk.Start();
            MainForm main = Open(m);
            string message = null, copied = null;
            Desk.When(f => f is ShareDialog, d =>
            {
                TextBox[] boxes = Desk.All(d).OfType<TextBox>().ToArray();
                // The recipient-name box is the one at position (14, 110). Typing a name must
                // rewrite the multiline message so it starts with a greeting that uses it.
                boxes.First(t => t.Location.X == 14 && t.Location.Y == 110).Text = "Dave";
                message = boxes.First(t => t.Multiline).Text;
                Desk.Click(d, "Copy link");
                // The clipboard is read straight after "Copy link", while the dialog is still
                // open.
                copied = Clipboard.GetText();
                Desk.Click(d, "Close");
            });
            Press(main, "Share DeskGrid");
            Assert.StartsWith("Hi Dave,", message);
            Assert.Equal(Share.Link, copied);
            Close(m, main);
        }

        [Fact]
        public void HelpShowsTheReleaseNotesAndAboutTheVersion()
        {
            GridManager m = Desk.Start();
            MainForm main = Open(m);
            string notes = null, about = null;
            // Both Help dialogs are recognised by their titles. Their text is captured before
            // Close is clicked, while the controls still exist.
            Desk.When(f => f.Text == "What's new in DeskGrid", f => { notes = Desk.All(f).OfType<TextBox>().Single().Text; Desk.Click(f, "Close"); });
            Press(main, "What's new");
            Assert.Equal(AppInfo.ReleaseNotes, notes);
            // The release notes must mention the per-user data folder under %AppData%.
            Assert.Contains(@"%AppData%\Belvelor\DeskGrid", notes);
            // Joins the text of every control with "|", so one Contains can search every label in
            // the About box.
            Desk.When(f => f.Text == "About DeskGrid", f => { about = string.Join("|", Desk.All(f).Select(c => c.Text)); Desk.Click(f, "Close"); });
            Press(main, "About");
            Assert.Contains("Version " + AppInfo.Version, about);
            Close(m, main);
        }
    }
}
