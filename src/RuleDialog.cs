/*
 * Edits one SortRule in place. The constructor loads the rule's current match, value and grid into
 * three radio choices and two lists. Every control then refreshes a plain-language preview, and
 * ValidateAndApply writes the choice back only after its checks pass. Only grids of kind Grid are
 * offered. The position in that filtered list is what turns the chosen title back into a grid id.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DeskGrid.UI;

namespace DeskGrid {
  /// <summary>Lets the user type their own rule: which kind of file (or file ending, or name) goes into which grid.</summary>
  internal class RuleDialog : DialogBase {
    private readonly SortRule mRule;
    private readonly ComboBox cGrid, cCat;
    private readonly RadioButton rType, rExt, rName;
    private readonly TextBox tExt, tName;
    private readonly Label lExample;
    private readonly List<GridWindow> mGrids;

    public RuleDialog(GridManager mgr, SortRule rule)
      : base("Sorting rule", 480, 320, true, "OK") {
      mRule = rule;
      // cGrid's items are built from this list in the same order, so cGrid.SelectedIndex indexes
      // mGrids directly. The two must stay in step.
      mGrids = mgr.Grids.Where(f => f.Data.Kind == GridKind.Grid).ToList();
      var tips = new ToolTip { AutoPopDelay = 25000 };

      AddLabel("Send files that...", 12, 10, 0);
      rType = new RadioButton { Text = "are this kind:", Location = new Point(24, 36), Size = new Size(130, 22) };
      cCat = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(160, 35), Width = 300 };
      cCat.Items.AddRange(Categories.All);
      rExt = new RadioButton { Text = "end in:", Location = new Point(24, 68), Size = new Size(130, 22) };
      tExt = new TextBox { Location = new Point(160, 67), Width = 300 };
      rName = new RadioButton { Text = "have a name like:", Location = new Point(24, 100), Size = new Size(130, 22) };
      tName = new TextBox { Location = new Point(160, 99), Width = 300 };
      Controls.AddRange(new Control[] { rType, cCat, rExt, tExt, rName, tName });
      tips.SetToolTip(rType, "A ready-made group of file types, for example Pictures (.png, .jpg, .gif...) or Documents (.docx, .pdf, .xlsx...).");
      tips.SetToolTip(cCat, "Pick the kind of file. Hover over the list on the Rules tab to see which endings each kind includes.");
      tips.SetToolTip(rExt, "Your own list of file endings, separated by semicolons, for example:  .png; .jpg   or   .stl; .gcode");
      tips.SetToolTip(tExt, "File endings separated by ; (the dot is optional): .png; .jpg; pdf");
      tips.SetToolTip(rName, "A name pattern. * means \"anything\", ? means \"any one character\".\r\nExamples:  Screenshot*   Invoice*.pdf   *backup*\r\nWithout * or ?, any name CONTAINING the text matches.");
      tips.SetToolTip(tName, "For example  Screenshot*  catches every screenshot Windows saves to the desktop.");

      AddLabel("...into the grid:", 12, 140, 0);
      cGrid = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(160, 139), Width = 300 };
      cGrid.Items.AddRange(mGrids.Select(f => f.Data.Title).ToArray());
      Controls.Add(cGrid);
      tips.SetToolTip(cGrid, "Matching files are moved into this grid. Only normal grids can receive files (not Folder Portals).");

      lExample = new Label { Location = new Point(12, 180), Size = new Size(456, 70), ForeColor = SystemColors.GrayText };
      Controls.Add(lExample);

      // For a non-type rule this looks up "Pictures" (index 3). For a type rule whose value is not
      // in Categories.All, IndexOf gives -1, and Math.Max turns it into 0, the first category.
      cCat.SelectedIndex = Math.Max(0, Array.IndexOf(Categories.All, rule.Match == "type" ? rule.Value : "Pictures"));
      tExt.Text = rule.Match == "ext" ? rule.Value : "";
      tName.Text = rule.Match == "name" ? rule.Value : "";
      (rule.Match == "ext" ? rExt : rule.Match == "name" ? rName : rType).Checked = true;
      // A rule whose GridId matches no offered grid, such as a new rule with an empty id, falls
      // back to the first grid. With no grids the selection stays at -1, so ValidateAndApply
      // refuses to finish.
      cGrid.SelectedIndex = mGrids.Count == 0 ? -1 : Math.Max(0, mGrids.FindIndex(f => f.Data.Id == rule.GridId));

      // The handlers are attached only after the initial values are set, so loading the rule does
      // not fire them. The explicit UpdateExample call below draws the first preview instead.
      EventHandler go = (s, e) => UpdateExample();
      foreach (var c in new Control[] { rType, rExt, rName, cCat, tExt, tName, cGrid }) {
        c.TextChanged += go;
        if (c is RadioButton rb) rb.CheckedChanged += go;
        if (c is ComboBox cb) cb.SelectedIndexChanged += go;
      }
      // Clicking into a text box or opening the category list picks the matching radio button, so
      // the user never has to click it first.
      tExt.Enter += (s, e) => rExt.Checked = true;
      tName.Enter += (s, e) => rName.Checked = true;
      cCat.DropDown += (s, e) => rType.Checked = true;
      UpdateExample();
    }

    private void UpdateExample() {
      // When no grid is selected, the preview shows "?" in place of a grid name.
      var grid = cGrid.SelectedItem as string ?? "?";
      string m;
      // Type rules show the category's endings from Categories.Examples. The other two modes echo
      // the trimmed text, or "..." while the box is empty.
      if (rType.Checked) m = cCat.SelectedItem + " (" + Categories.Examples(cCat.SelectedItem as string ?? "") + ") will go into \"" + grid + "\".";
      else if (rExt.Checked) m = "Files ending in " + (tExt.Text.Trim().Length > 0 ? tExt.Text.Trim() : "...") + " will go into \"" + grid + "\".";
      else m = "Anything named like \"" + (tName.Text.Trim().Length > 0 ? tName.Text.Trim() : "...") + "\" will go into \"" + grid + "\".";
      lExample.Text = m;
    }

    /// <summary>
    /// The checks run in order and stop at the first failure. Only the text box of the checked mode
    /// is tested, so an empty name box does not block a type or ending rule.
    /// </summary>
    protected override bool ValidateAndApply() {
      if (cGrid.SelectedIndex < 0) { Error(this, "Pick the grid the files should go into."); return false; }
      if (rExt.Checked && tExt.Text.Trim().Length == 0) { Error(this, "Type at least one file ending, for example .png"); return false; }
      if (rName.Checked && tName.Text.Trim().Length == 0) { Error(this, "Type a name pattern, for example Screenshot*"); return false; }
      // These assignments change the SortRule object passed to the constructor, so the caller sees
      // the result without a return value.
      mRule.GridId = mGrids[cGrid.SelectedIndex].Data.Id;
      mRule.Match = rType.Checked ? "type" : rExt.Checked ? "ext" : "name";
      // Endings are stored exactly as typed after trimming. Splitting them on separators and
      // adding the dot happens later, in SortRule.Matches.
      mRule.Value = rType.Checked ? (string)cCat.SelectedItem : rExt.Checked ? tExt.Text.Trim() : tName.Text.Trim();
      return true;
    }
  }
}
