/*
 * Sorts a file into one of a fixed set of category names by looking up its extension in a
 * case-insensitive table that the static constructor fills once. Folders always count as
 * "Folders", and any unknown extension counts as "Other".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DeskGrid {
  /// <summary>Ready-made groups of file types. A rule that says "Pictures" uses every file type that belongs to the Pictures category.</summary>
  internal static class Categories {
    public static readonly string[] All = { "Programs & shortcuts", "Folders", "Documents", "Pictures", "Videos", "Music", "Archives", "Installers", "Other" };

    private static readonly Dictionary<string, string> sByExt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each space-separated ending gets a leading dot so the keys match what Path.GetExtension
    /// returns. An ending added twice would keep only the category from the later call.
    /// </summary>
    private static void Add(string cat, string exts) { foreach (var e in exts.Split(' ')) sByExt["." + e] = cat; }
    static Categories() {
      Add("Programs & shortcuts", "lnk url exe appref-ms bat cmd pif website");
      Add("Documents", "doc docx docm pdf txt rtf odt xls xlsx xlsm csv ods ppt pptx odp md log xml json html htm one pub vsd vsdx wpd");
      Add("Pictures", "png jpg jpeg gif bmp webp heic heif tif tiff svg ico raw cr2 nef psd ai");
      Add("Videos", "mp4 mkv avi mov wmv webm m4v mpg mpeg flv 3gp mxg ts");
      Add("Music", "mp3 wav flac m4a aac ogg wma opus mid midi");
      Add("Archives", "zip rar 7z tar gz tgz bz2 xz iso cab");
      Add("Installers", "msi msix msixbundle appx appxbundle");
    }

    /// <summary>
    /// Example: "photo.JPG" gives ".JPG", which matches ".jpg" ignoring case, so the result is
    /// "Pictures". A file with no ending gives "", which is not a key, so the result is "Other".
    /// </summary>
    public static string Of(string path, bool isDir) => isDir ? "Folders" : (sByExt.TryGetValue(Path.GetExtension(path), out var c) ? c : "Other");

    public static string Examples(string cat) {
      if (cat == "Other") return "anything not in another category";
      if (cat == "Folders") return "any folder";
      // Lists at most twelve endings and adds " ..." when the category has more. Documents has 26
      // endings, so it gets the suffix. Music has 10, so it doesn't.
      return string.Join(", ", sByExt.Where(kv => kv.Value == cat).Select(kv => kv.Key).Take(12)) + (sByExt.Count(kv => kv.Value == cat) > 12 ? " ..." : "");
    }
  }
}
