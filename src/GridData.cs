using System;
using System.Collections.Generic;
using System.Drawing;

namespace DeskGrid {
  /// <summary>One grid. A grid is backed by a real folder on the desktop, so every file it holds is also a normal file you can open from File Explorer.</summary>
  internal class GridData {
    /// <summary>
    /// The first 10 hex characters of a new GUID. Rules point at a grid through this value.
    /// </summary>
    public string Id      = Guid.NewGuid().ToString("N").Substring(0, 10);
    public string Title   = "New grid";
    public string Folder  = "";          // the DeskGrid folder it is backed by (may be empty before the first save)
    public GridKind Kind      = GridKind.Grid;
    public Color Color    = Color.FromArgb(32, 32, 40);
    /// <summary>
    /// Store clamps this to 0..100 when reading the saved file.
    /// </summary>
    public int Opacity    = 45;          // % - how present the grid is
    public int IconSize   = 48;
    public string View    = "icons";     // "icons" or "list"
    public string Sort    = "name";      // "name", "type", "size", "modified"
    public bool SortDescending = false;
    public bool Rolled    = false;       // true = rolled up to just the title bar
    public bool Locked    = false;
    public string Look    = "normal";
    public string TitleAlign = "center";
    public bool Thumbnails   = true;     // show pictures and a preview of documents as their own icon
    public Dictionary<string, Rectangle> Bounds = new Dictionary<string, Rectangle>();   // saved size and position, per monitor

    /// <summary>
    /// MemberwiseClone would share one Bounds dictionary between the copy and the original. Copying
    /// it keeps position edits on a clone from moving the original. Rectangle is a struct, so the
    /// entries are copied by value.
    /// </summary>
    public GridData Clone() {
      var d = (GridData)MemberwiseClone();
      d.Bounds = new Dictionary<string, Rectangle>(Bounds);
      return d;
    }
  }
}
