/*
 * Keeps small string settings as key=value lines in settings.txt under Store.AppDataDir. Get reads
 * the whole file on every call, and Set reads it, replaces one key and writes every line back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DeskGrid {
  /// <summary>Small settings, one "key=value" a line in settings.txt beside grids.txt.</summary>
  internal static class Prefs {
    private static string FilePath => Path.Combine(Store.AppDataDir, "settings.txt");

    private static Dictionary<string, string> Read(bool orNull = false) {
      var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      try {
        if (File.Exists(FilePath))
          foreach (var line in File.ReadAllLines(FilePath)) {
            int eq = line.IndexOf('=');
            // Splits at the first '=', so a value may itself hold '='. Lines with no key are
            // skipped, keys match case-insensitively, and a later duplicate wins.
            if (eq > 0) values[line.Substring(0, eq)] = line.Substring(eq + 1);
          }
      } catch { if (orNull) return null; }
      return values;
    }

    public static string Get(string key, string def) => Read().TryGetValue(key, out var v) ? v : def;

    public static void Set(string key, string value) {
      var values = Read(true);
      if (values == null) return;   // unreadable just now: rather keep the file than write this key alone
      // Line breaks are removed so each value stays on one line.
      values[key] = (value ?? "").Replace("\r", "").Replace("\n", " ");
      try {
        Directory.CreateDirectory(Store.AppDataDir);
        File.WriteAllLines(FilePath, values.Select(kv => kv.Key + "=" + kv.Value));
      } catch { }
    }
  }
}
