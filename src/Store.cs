/*
 * Saves grids and rules as a line-based key=value text file in the roaming app-data folder. It
 * also manages the hidden desktop folder holding each grid's files, records where moved files came
 * from, and carries an older install's names and paths over. Save writes a .new file and swaps it
 * in with File.Replace, keeping a .bak. Load tries the main file, then .new, then .bak. LoadedOk
 * links the two: a failed read blocks every later save. Origins are read from disk on first use
 * and kept in a static dictionary.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace DeskGrid {
  /// <summary>Reads and writes grids.txt next to the app's settings, plus the actual grid folders under the user's Desktop/DeskGrid folder.</summary>
  internal static class Store {
    public static string AppDataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Belvelor", "DeskGrid");
    public static string FilePath => Path.Combine(AppDataDir, "grids.txt");
    public static string SnapshotDir => Path.Combine(AppDataDir, "Snapshots");
    public static string Desktop => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    /// <summary>
    /// Every read of this property checks the folder and may change it. Errors are swallowed and
    /// the path is returned anyway, so the folder may not exist when the caller uses it.
    /// </summary>
    public static string GridRoot {
      get {
        // Hidden + system + no visible README, so it stays out of the way of people's desktops.
        string root = Path.Combine(Desktop, "DeskGrid");
        try {
          if (Directory.Exists(root)) {
            var a = File.GetAttributes(root);
            // A folder that has become visible again is hidden again the next time this property
            // is read.
            if ((a & FileAttributes.Hidden) == 0) File.SetAttributes(root, a | FileAttributes.Hidden | FileAttributes.System);
          }
          if (!Directory.Exists(root)) {
            // The README is written only when the folder is first created. Both the folder and the
            // note are marked hidden.
            Directory.CreateDirectory(root).Attributes |= FileAttributes.Hidden | FileAttributes.System;
            File.WriteAllText(Path.Combine(root, "READ ME.txt"),
              "This folder belongs to DeskGrid (Belvelor).\r\n\r\n" +
              "Each folder in here is one grid on your desktop, and holds the files you put in that grid.\r\n" +
              "It is hidden so it doesn't clutter the desktop, but it's an ordinary folder: nothing is locked or encrypted.\r\n" +
              "If you ever stop using DeskGrid, choose \"Put everything back on the desktop\" in its File menu,\r\n" +
              "or simply move these files back to the desktop yourself.\r\n");
            File.SetAttributes(Path.Combine(root, "READ ME.txt"), FileAttributes.Hidden);
          }
        } catch { }
        return root;
      }
    }

    /// <summary>
    /// Example: "A/B." becomes "A-B." and then "A-B" once the trailing dot is trimmed. A title that
    /// ends up empty becomes "Grid".
    /// </summary>
    public static string SafeName(string s) {
      foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '-');
      s = s.Trim().TrimEnd('.');
      return s.Length > 0 ? s : "Grid";
    }

    public static string NewGridFolder(string title) {
      var baseName = SafeName(title);
      var dir = Path.Combine(GridRoot, baseName);
      int n = 2;
      while (Directory.Exists(dir)) dir = Path.Combine(GridRoot, baseName + " (" + (n++) + ")");
      Directory.CreateDirectory(dir);
      return dir;
    }

    /// <summary>
    /// Example: if "a.txt" is taken, the result is "a (2).txt". When the clash is an existing
    /// folder, the number goes after the whole name, so folder "v1.2" becomes "v1.2 (2)", not "v1
    /// (2).2".
    /// </summary>
    public static string FreePath(string dir, string name) {
      var path = Path.Combine(dir, name);
      if (!File.Exists(path) && !Directory.Exists(path)) return path;
      var stem = Path.GetFileNameWithoutExtension(name);
      var ext = Path.GetExtension(name);
      if (Directory.Exists(path)) { stem = name; ext = ""; }
      int n = 2;
      while (true) {
        path = Path.Combine(dir, stem + " (" + (n++) + ")" + ext);
        if (!File.Exists(path) && !Directory.Exists(path)) return path;
      }
    }

    /// <summary>
    /// Backslashes are doubled, CR is dropped and LF becomes \n, so every value stays on one line.
    /// Null is written as empty.
    /// </summary>
    private static string Esc(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\r", "").Replace("\n", "\\n");
    private static string Unesc(string s) {
      var sb = new System.Text.StringBuilder(s.Length);
      for (int i = 0; i < s.Length; i++) {
        // Reverses Esc: "\n" becomes a newline, and any other escaped character is kept as is, so
        // "\\" becomes one backslash. A lone backslash at the end is kept.
        if (s[i] == '\\' && i + 1 < s.Length) { char c = s[++i]; sb.Append(c == 'n' ? '\n' : c); }
        else sb.Append(s[i]);
      }
      return sb.ToString();
    }
    /// <summary>
    /// Alpha is not written. ParseColor keeps the fallback whenever ColorTranslator throws.
    /// </summary>
    private static string Hex(Color c) => "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
    private static Color ParseColor(string s, Color fallback) { try { return ColorTranslator.FromHtml(s); } catch { return fallback; } }

    /// <summary>
    /// Writes a comment header, then one [grid] section per grid and one [rule] section per rule,
    /// each followed by a blank line. Only title, folder and rule value are escaped; the other
    /// fields are written raw. Each saved monitor position becomes "bounds.&lt;key&gt;=x,y,w,h".
    /// </summary>
    public static string Serialize(IEnumerable<GridData> grids, IEnumerable<SortRule> rules) {
      var sb = new System.Text.StringBuilder();
      sb.AppendLine("# DeskGrid grids and rules. Saved automatically; edit only while DeskGrid is closed.");
      foreach (var f in grids) {
        sb.AppendLine("[grid]");
        sb.AppendLine("id=" + f.Id);
        sb.AppendLine("title=" + Esc(f.Title));
        sb.AppendLine("kind=" + (f.Kind == GridKind.Portal ? "portal" : "grid"));
        sb.AppendLine("folder=" + Esc(f.Folder));
        sb.AppendLine("color=" + Hex(f.Color));
        sb.AppendLine("opacity=" + f.Opacity);
        sb.AppendLine("iconsize=" + f.IconSize);
        sb.AppendLine("view=" + f.View);
        sb.AppendLine("sort=" + f.Sort);
        sb.AppendLine("sortdesc=" + (f.SortDescending ? 1 : 0));
        sb.AppendLine("rolled=" + (f.Rolled ? 1 : 0));
        sb.AppendLine("locked=" + (f.Locked ? 1 : 0));
        sb.AppendLine("look=" + f.Look);
        sb.AppendLine("titlealign=" + f.TitleAlign);
        sb.AppendLine("thumbs=" + (f.Thumbnails ? 1 : 0));
        foreach (var b in f.Bounds) sb.AppendLine("bounds." + b.Key + "=" + b.Value.X + "," + b.Value.Y + "," + b.Value.Width + "," + b.Value.Height);
        sb.AppendLine();
      }
      foreach (var r in rules) {
        sb.AppendLine("[rule]");
        sb.AppendLine("id=" + r.Id);
        sb.AppendLine("enabled=" + (r.Enabled ? 1 : 0));
        sb.AppendLine("grid=" + r.GridId);
        sb.AppendLine("match=" + r.Match);
        sb.AppendLine("value=" + Esc(r.Value));
        sb.AppendLine();
      }
      return sb.ToString();
    }

    /// <summary>
    /// A section header starts a new object, and later key lines fill it. Lines before the first
    /// header are ignored, and so are unknown keys. "[fence]" and the "fence" key are read as their
    /// grid equivalents. The line is split at its first '='. Missing keys keep GridData's defaults,
    /// including a fresh random Id.
    /// </summary>
    public static void Deserialize(string text, List<GridData> grids, List<SortRule> rules) {
      GridData g = null; SortRule r = null;
      foreach (var raw in text.Split('\n')) {
        var line = raw.TrimEnd('\r');
        if (line.StartsWith("#") || line.Trim().Length == 0) continue;
        if (line == "[grid]" || line == "[fence]") { g = new GridData(); r = null; grids.Add(g); continue; }
        if (line == "[rule]") { r = new SortRule(); g = null; rules.Add(r); continue; }
        int eq = line.IndexOf('=');
        if (eq <= 0) continue;
        var key = line.Substring(0, eq);
        var val = line.Substring(eq + 1);
        // Parsed for every line whatever the key. A value that isn't a number leaves i at 0, so
        // "rolled=yes" reads as false.
        int i; int.TryParse(val, out i);
        if (g != null) {
          switch (key) {
            case "id": g.Id = val; break;
            case "title": g.Title = Unesc(val); break;
            case "kind": g.Kind = val == "portal" ? GridKind.Portal : GridKind.Grid; break;
            case "folder": g.Folder = Unesc(val); break;
            case "color": g.Color = ParseColor(val, g.Color); break;
            case "opacity": g.Opacity = Util.Clamp(i, 0, 100); break;
            // Sizes outside 16 to 256, including unparseable ones, fall back to 48.
            case "iconsize": g.IconSize = i >= 16 && i <= 256 ? i : 48; break;
            case "view": g.View = val; break;
            case "sort": g.Sort = val; break;
            case "sortdesc": g.SortDescending = i == 1; break;
            case "rolled": g.Rolled = i == 1; break;
            case "locked": g.Locked = i == 1; break;
            case "look": g.Look = val; break;
            case "titlealign": g.TitleAlign = val; break;
            case "thumbs": g.Thumbnails = i == 1; break;
            default:
              // Substring(7) strips "bounds." from the key. Values that are not exactly four
              // integers are skipped.
              if (key.StartsWith("bounds.")) {
                var p = val.Split(',');
                int x, y, w, h;
                if (p.Length == 4 && int.TryParse(p[0], out x) && int.TryParse(p[1], out y) && int.TryParse(p[2], out w) && int.TryParse(p[3], out h))
                  g.Bounds[key.Substring(7)] = new Rectangle(x, y, w, h);
              }
              break;
          }
        } else if (r != null) {
          switch (key) {
            case "id": r.Id = val; break;
            case "enabled": r.Enabled = i == 1; break;
            case "grid": case "fence": r.GridId = val; break;
            case "match": r.Match = val; break;
            case "value": r.Value = Unesc(val); break;
          }
        }
      }
    }

    /// <summary>
    /// Stays null until the first use of Origins.
    /// </summary>
    private static Dictionary<string, string> sOrigins = null;
    private static string OriginsPath => Path.Combine(AppDataDir, "origins.txt");
    private static Dictionary<string, string> Origins {
      get {
        if (sOrigins != null) return sOrigins;
        sOrigins = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try {
          if (File.Exists(OriginsPath))
            foreach (var line in File.ReadAllLines(OriginsPath)) {
              var p = line.Split('\t');
              // Lines without exactly one tab are skipped. A repeated path keeps the last line's
              // value.
              if (p.Length == 2) sOrigins[p[0]] = p[1];   // where it is now -> where it came from
            }
        } catch { }
        return sOrigins;
      }
    }
    /// <summary>
    /// Every change rewrites the whole origins file.
    /// </summary>
    public static void SetOrigin(string nowAt, string from) { Origins[nowAt] = from; SaveOrigins(); }
    public static string OriginOf(string nowAt) { return Origins.TryGetValue(nowAt, out var f) ? f : null; }
    /// <summary>Forget where a file came from.</summary>
    public static void ForgetOrigin(string nowAt) { if (Origins.Remove(nowAt)) SaveOrigins(); }
    private static void SaveOrigins() {
      try {
        Directory.CreateDirectory(AppDataDir);
        // Entries whose current path no longer exists as a file or folder are left out of the
        // file. They stay in memory until the dictionary is read again on a later run.
        File.WriteAllLines(OriginsPath, Origins.Where(kv => File.Exists(kv.Key) || Directory.Exists(kv.Key)).Select(kv => kv.Key + "\t" + kv.Value));
      } catch { }
    }

    private static string sExe = null;
    /// <summary>The running .exe. Checked once: when it still carries the old name DeskScout.exe,
    /// it is renamed to DeskGrid.exe (unless that file already exists).</summary>
    public static string ExePath {
      get {
        // Only the first read runs the rename check. If the rename fails, the original path is
        // kept and cached.
        if (sExe != null) return sExe;
        sExe = Application.ExecutablePath;
        try {
          if (Path.GetFileName(sExe).Equals("DeskScout.exe", StringComparison.OrdinalIgnoreCase)) {
            var up = Path.Combine(Path.GetDirectoryName(sExe), "DeskGrid.exe");
            if (!File.Exists(up)) { File.Move(sExe, up); sExe = up; }   // keeps running from the renamed copy
          }
        } catch { }
        return sExe;
      }
    }

    /// <summary>One-time move of an install made as Desk Scout over to DeskGrid. The settings folder and the grid folders are moved to their new names, the saved paths are rewritten to where the folders now are, and start with Windows is rewritten to the new name.</summary>
    public static void MigrateFromDeskScout() {
      // The steps run in order: the settings folder, the old settings file names, the grid root,
      // the saved paths that point into it, then the startup entry. Each step catches its own
      // errors, so one failure does not stop the rest.
      var roam = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
      var belvelor = Path.Combine(roam, "Belvelor");
      var oldData = Path.Combine(belvelor, "Desk Scout");
      var newData = AppDataDir;
      // Moves only when the new folder doesn't exist yet, so existing DeskGrid settings are never
      // overwritten.
      try { if (Directory.Exists(oldData) && !Directory.Exists(newData)) Directory.Move(oldData, newData); } catch { }
      // the settings file used to be called fences.txt
      try {
        // The main file, its .bak and its .new are each renamed on their own. This only happens
        // when the new name isn't already there.
        foreach (var ext in new[] { "", ".bak", ".new" }) {
          var old = Path.Combine(newData, "fences.txt" + ext);
          var cur = Path.Combine(newData, "grids.txt" + ext);
          if (File.Exists(old) && !File.Exists(cur)) File.Move(old, cur);
        }
      } catch { }
      var oldRoot = Path.Combine(Desktop, "Desk Scout Fences");
      var newRoot = Path.Combine(Desktop, "DeskGrid");
      bool movedRoot = false;
      try {
        if (Directory.Exists(oldRoot) && !Directory.Exists(newRoot)) {
          Directory.Move(oldRoot, newRoot);
          movedRoot = true;
          // its hiding-in-plain-sight note named the old app
          var readme = Path.Combine(newRoot, "READ ME.txt");
          // Normal clears attributes such as read-only that would make File.Delete fail.
          try { if (File.Exists(readme)) { File.SetAttributes(readme, FileAttributes.Normal); File.Delete(readme); } } catch { }
        }
      } catch { }
      // Runs whenever the DeskGrid folder exists, even if it wasn't moved now. A file with nothing
      // to replace is left unwritten.
      if (movedRoot || Directory.Exists(newRoot)) {
        // the grid map remembers the folders by path, so it, its backups and every grid's own memory of its folder must be rewritten
        var files = new List<string> { Path.Combine(newData, "grids.txt"), Path.Combine(newData, "grids.txt.bak"), Path.Combine(newData, "grids.txt.new"), Path.Combine(newData, "origins.txt") };
        try { var snaps = Path.Combine(newData, "Snapshots"); if (Directory.Exists(snaps)) files.AddRange(Directory.GetFiles(snaps, "*.txt")); } catch { }
        foreach (var f in files) try {
          if (!File.Exists(f)) continue;
          var t = File.ReadAllText(f);
          // The doubled-backslash form matches paths as Esc writes them in grids.txt. The plain
          // form matches origins.txt, which stores paths unescaped.
          var swapped = t.Replace(oldRoot.Replace("\\", "\\\\"), newRoot.Replace("\\", "\\\\")).Replace(oldRoot, newRoot);
          if (swapped != t) File.WriteAllText(f, swapped);
        } catch { }
      }
      // start with Windows now looks for DeskGrid, not Desk Scout, and points at the exe it launches
      try {
        // Acts only when the old "Desk Scout" value exists. The new value quotes the exe path and
        // adds --startup. Reading ExePath here may rename the running exe.
        using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
          if (key?.GetValue("Desk Scout") != null) {
            key.DeleteValue("Desk Scout", false);
            key.SetValue("DeskGrid", "\"" + ExePath + "\" --startup");
          }
      } catch { }
    }

    public static void Load(List<GridData> grids, List<SortRule> rules) {
      // Tries the files in order. A missing file is skipped. A file that throws sets LoadedOk
      // false and the next one is tried, and the first success sets it true and stops. Each file
      // is parsed into temporary lists first, so a failed read leaves the caller's lists
      // untouched.
      string[] paths = { FilePath, FilePath + ".new", FilePath + ".bak" };
      foreach (var path in paths) {
        try {
          if (!File.Exists(path)) continue;
          var g = new List<GridData>(); var r = new List<SortRule>();
          Deserialize(File.ReadAllText(path), g, r);
          grids.AddRange(g); rules.AddRange(r);
          LoadedOk = true;
        } catch { LoadedOk = false; continue; }
        break;
      }
    }
    /// <summary>
    /// Starts true, so a first run with no saved file can still save.
    /// </summary>
    public static bool LoadedOk = true;

    public static void Save(IEnumerable<GridData> grids, IEnumerable<SortRule> rules) {
      try {
        if (!LoadedOk) return;   // The map failed to read: never overwrite it, or every grid and rule is lost for good.
        Directory.CreateDirectory(AppDataDir);
        var tmp = FilePath + ".new";
        // Writing to .new first leaves grids.txt untouched if this write fails. File.Replace then
        // swaps the new file in and keeps the previous one as .bak. Passing true makes it ignore
        // errors while merging file metadata.
        File.WriteAllText(tmp, Serialize(grids, rules));
        if (File.Exists(FilePath)) File.Replace(tmp, FilePath, FilePath + ".bak", true);
        else File.Move(tmp, FilePath);
        // Saving the map also rewrites origins.txt.
        SaveOrigins();
      } catch { }
    }
  }
}
