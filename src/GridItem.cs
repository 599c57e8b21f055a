using System;

namespace DeskGrid {
  /// <summary>A grid keeps its own files in a DeskGrid folder; a portal shows a folder that already exists and moves nothing.</summary>
  internal enum GridKind { Grid, Portal }

  /// <summary>One file or folder shown in a grid.</summary>
  internal class GridItem {
    public string Path, Name, Display, Ext;
    public bool IsDir;
    public DateTime Modified;
    public long Size;
  }
}
