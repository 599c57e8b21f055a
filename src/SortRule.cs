/*
 * Holds one user rule and tests paths against it. Matches picks its test by Match: "type" uses
 * Categories, "ext" compares the file's ending with a list, and any other Match value is treated
 * as a wildcard name pattern. Describe gives the text shown for the rule.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace DeskGrid {
  /// <summary>Files go where their rules say. A rule matches either a kind of file (using Categories: ready-made groups of file types), named file ending(s), or a name pattern.</summary>
  internal class SortRule {
    public string Id      = Guid.NewGuid().ToString("N").Substring(0, 10);
    public bool Enabled   = true;
    public string GridId  = "";
    public string Match   = "type";      // "type", "ext" or "name"
    public string Value   = "Pictures";

    public string Describe() {
      switch (Match) {
        case "type": return "Type is " + Value;
        case "ext":  return "File ends in " + Value.Replace(";", ", ");
        default:     return "Name looks like \"" + Value + "\"";
      }
    }

    public bool Matches(string path) {
      if (!Enabled) return false;
      var name = Path.GetFileName(path);
      // Asks the file system on every call. A folder counts as "Folders" for type rules and never
      // matches an ending rule.
      bool isDir = Directory.Exists(path);
      switch (Match) {
        case "type":
          return Categories.Of(path, isDir) == Value;
        case "ext":
          if (isDir) return false;
          var e = Path.GetExtension(name).ToLowerInvariant();
          // The list may be split by semicolons, commas or spaces, the dot is optional, and case
          // is ignored. Example: ".STL, gcode" matches "part.gcode".
          return Value.Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Any(x => (x.StartsWith(".") ? x : "." + x).ToLowerInvariant() == e);
        default:
          return Wildcard(name, Value);
      }
    }

    public static bool Wildcard(string text, string pattern) {
      if (string.IsNullOrWhiteSpace(pattern)) return false;
      var rx = "^" + Regex.Escape(pattern.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$";
      // Without * or ?, the escaped pattern is not anchored, so it matches anywhere in the name:
      // "backup" matches "old backup.zip". With wildcards it must match the whole name:
      // "Invoice*.pdf".
      if (!pattern.Contains("*") && !pattern.Contains("?")) rx = Regex.Escape(pattern.Trim());
      return Regex.IsMatch(text, rx, RegexOptions.IgnoreCase);
    }
  }
}
