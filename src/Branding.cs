using System;
using System.Reflection;
using System.Net;
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace DeskGrid
{
    /// <summary>
    /// Names used in the program, and the shared web addresses.
    /// </summary>
    static class AppInfo
    {
        public const string Name = "DeskGrid";

        // Web pages.
        public const string Site     = "https://belvelor.com/deskgrid/";
        public const string Manual   = "https://belvelor.com/deskgrid/manual/";
        /// <summary>
        /// This is the default address for the update check. An "UpdateAddress" preference replaces
        /// it when one is set.
        /// </summary>
        public const string LatestJson = "https://raw.githubusercontent.com/Belvelor/deskgrid-releases/main/latest.json";
        public const string Video    = "https://belvelor.com/deskgrid/#video";
        public const string NotesUrl = "https://github.com/Belvelor/deskgrid-releases/blob/main/RELEASE_NOTES.md";

        /// <summary>
        /// ToString(3) keeps only major.minor.build, so this reads like "1.3.1". It also appears in
        /// the User-Agent sent with every update request.
        /// </summary>
        public static readonly string Version =
            Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

        public const string ReleaseNotes =
"DeskGrid 1.3.1  (November 2026)\r\n" +
"  * Fixed: right-clicking the DeskGrid icon by the clock did nothing (the menu closed the instant it opened).\r\n" +
"\r\n" +
"DeskGrid 1.3.0  (November 2026)  -  important fix, please update\r\n" +
"  * Fixed: on Windows 11 24H2 and newer, grids could be invisible, so files moved into them by Organize my desktop\r\n" +
"    or by rules seemed to disappear (they were safe in the hidden DeskGrid folder). Grids now show on these versions,\r\n" +
"    stay put when you press Windows key + D, and still sit behind the windows you're working in.\r\n" +
"  * New safety check: before DeskGrid moves ANY file into a grid (Organize my desktop, rules, Sort desktop now) it proves\r\n" +
"    the grid is really showing on screen. If it can't, it moves nothing and tells you why.\r\n" +
"  * Security software friendly: quick-hide no longer uses a system-wide mouse hook or reads Explorer's memory\r\n" +
"    (tools such as SentinelOne and Huntress treat those as suspicious). It now uses standard Windows input.\r\n" +
"\r\n" +
"DeskGrid 1.2.1  (November 2026)\r\n" +
"  * DeskGrid now has its own page on belvelor.com/deskgrid, with the download, video, release notes and manual.\r\n" +
"    Help > User manual, Watch the video, About and the installer's Finish page now open it.\r\n" +
"\r\n" +
"DeskGrid 1.2.0  (November 2026)\r\n" +
"  * New: an installer (DeskGrid-Setup.exe). It needs no administrator password, adds DeskGrid to the Start menu,\r\n" +
"    starts it with Windows, and adds an uninstaller under Settings > Apps. The single-file DeskGrid.exe still works too.\r\n" +
"  * Uninstalling never deletes your files: the folder holding your grids' files is made visible on the desktop.\r\n" +
"  * Installing over a running copy closes it cleanly first, then starts the new one. Your grids are kept.\r\n" +
"  * Help > User manual and the About links now open the DeskGrid page on GitHub.\r\n" +
"\r\n" +
"DeskGrid 1.1.0  (November 2026)\r\n" +
"  * New name: DeskGrid. The boxes on your desktop are now called grids.\r\n" +
"  * If you used the earlier version, everything carries over by itself the first time 1.1.0 starts:\r\n" +
"    your grids, their files, rules, snapshots and settings.\r\n" +
"  * The \"Icons in a grid\" layout is now called \"Large icons\", so it isn't confused with grids.\r\n" +
"\r\n" +
"DeskGrid 1.0.2  (November 2026)\r\n" +
"  * American spelling throughout (color, organize, gray, centered...), in the program, manual and video.\r\n" +
"\r\n" +
"DeskGrid 1.0.1  (November 2026)\r\n" +
"  * New: Help > Watch the video - a 2-minute narrated tour of DeskGrid.\r\n" +
"  * New: Options > Install updates automatically (on by default). Updates are checked against their published\r\n" +
"    SHA-256 fingerprint before installing, and a notice by the clock tells you when it happened.\r\n" +
"  * Safer saving of your grids (no moment without a settings file; falls back to the backup copy if needed).\r\n" +
"  * Grids whose folders exist but whose settings were lost are rebuilt automatically, so files are never stranded.\r\n" +
"  * Removing a grid keeps it if any file couldn't be put back (for example, one that is open in a program).\r\n" +
"  * Items you drag or move back onto the desktop are no longer pulled straight back into a grid by a rule.\r\n" +
"  * Folders being copied onto the desktop are never moved while the copy is still running.\r\n" +
"  * Shortcuts that belong to all users go back to the Public Desktop when you remove their grid.\r\n" +
"  * Grids show correctly when a wallpaper slideshow or wallpaper app is running.\r\n" +
"  * Every part of the source code is now commented.\r\n" +
"\r\n" +
"DeskGrid 1.0.0  (November 2026)\r\n" +
"First release.\r\n" +
"  * Grids: shaded, see-through boxes for your desktop icons. Name them, color them, set how see-through\r\n" +
"    they are, pick the icon size, large-icon or list view and sort order.\r\n" +
"  * Drag files from the desktop, Explorer or another grid into a grid; drag them back out the same way.\r\n" +
"    Right-click an icon to open, rename, delete (Recycle Bin), cut/copy/paste, move to another grid, or see Properties.\r\n" +
"  * Roll-up: double-click a grid's title to shrink it to its title bar; point at it to peek inside.\r\n" +
"  * Lock a grid's position and size. Grids snap neatly to screen edges and to each other.\r\n" +
"  * Folder Portals: show any folder on the desktop and browse into its sub-folders.\r\n" +
"  * Rules sort new desktop files into grids automatically (by type, file ending or name pattern).\r\n" +
"    \"Organize my desktop\" builds grids and rules for everything on your desktop in one click.\r\n" +
"  * Quick-hide: double-click empty desktop to hide all grids and desktop icons, again to bring them back.\r\n" +
"  * Peek (Ctrl+Alt+Space): lifts every grid above your open windows.\r\n" +
"  * Icon looks: faded until you point at it, grayscale, or tinted with the grid color. Photo and video thumbnails.\r\n" +
"  * Snapshots of the whole layout; positions remembered separately for each monitor arrangement.\r\n" +
"  * Starts with Windows, lives in the notification area, and updates itself automatically (can be turned off in Options).\r\n" +
"\r\n" +
"Technical notes\r\n" +
"  * A normal grid keeps its files in Desktop\\DeskGrid\\<grid name> (a hidden folder inside your Desktop\r\n" +
"    folder, so OneDrive/File History still back it up). Portals move nothing.\r\n" +
"  * Settings: %AppData%\\Belvelor\\DeskGrid\\ (grids.txt, settings.txt, Snapshots).\r\n";
    }

    /// <summary>
    /// Checks for and installs new versions, from the releases page on GitHub.
    /// </summary>
    static class Updater
    {
        /// <summary>
        /// Check fills this from the update file. Exe, Sha256 and Notes start as "" rather than
        /// null, so a missing field reads as empty.
        /// </summary>
        public class Info
        {
            public Version Version;
            public string Exe = "", Sha256 = "", Notes = "";
        }

        /// <summary>Reads one field out of a small, hand-made JSON file.</summary>
        static string Field(string json, string name)
        {
            // captures either a quoted string (group 2) or a plain number (group 3)
            Match m = Regex.Match(json, "\"" + name + "\"\\s*:\\s*(\"((?:\\\\.|[^\"\\\\])*)\"|([0-9.]+))");
            // When the field is absent, the result is "". An empty "version" then makes Check
            // return null.
            if (!m.Success) return "";
            // A quoted value uses group 2 and a bare number uses group 3. For "" (empty quotes)
            // group 3 did not match, so its Value is "" as well. Unescape turns \" and \\ back
            // into plain characters.
            return Regex.Unescape(m.Groups[2].Success && m.Groups[2].Length > 0 ? m.Groups[2].Value : m.Groups[3].Value);
        }

        /// <summary>Returns null when there's no internet or no address to check.</summary>
        public static Info Check()
        {
            try
            {
                // The |= adds TLS 1.2 to whatever protocols are already allowed, so none are
                // switched off.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (WebClient wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.UserAgent] = "DeskGrid/" + AppInfo.Version;
                    wc.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                        // a unique address each time, so neither DeskGrid nor the web cache serves an old answer
                        string json = wc.DownloadString(Prefs.Get("UpdateAddress", AppInfo.LatestJson) + "?t=" + DateTime.UtcNow.Ticks);
                    // Only "version" is required. Exe and Sha256 may come back empty, and Install
                    // checks the fingerprint before it uses them.
                    Info i = new Info();
                    i.Exe = Field(json, "exe");
                    i.Sha256 = Field(json, "sha256");
                    i.Notes = Field(json, "notes");
                    Version v;
                    // The version is parsed, not compared as text, so "1.10.0" counts as newer
                    // than "1.9.0".
                    if (!Version.TryParse(Field(json, "version"), out v)) return null;
                    i.Version = v;
                    return i;
                }
            }
            catch { return null; } // offline, not found, or no address set
        }

        public static bool IsNewer(Info i)
        {
            // A null Info, meaning no answer, is never newer. Both sides are compared as Version,
            // component by component.
            return i != null && i.Version > Version.Parse(AppInfo.Version);
        }

        /// <summary>
        /// Downloads the new file, applies it, and restarts DeskGrid running it.
        /// Returns null on success, or an error message to show. When this returns
        /// non-null, DeskGrid carries on running exactly as before.
        /// </summary>
        public static string Install(Info i)
        {
            string exe = Store.ExePath;                 // the real app, or the setup program
            string dir = Path.GetDirectoryName(exe);
            string tmp = Path.Combine(dir, "DeskGrid.new");   // always the name the setup looks for
            string old = Path.Combine(dir, "DeskGrid.old");   // the previous copy, removed by CleanUp
            // The fingerprint is checked before the running exe is touched. Every failure up to
            // the first File.Move leaves the installed copy as it was.
            try
            {
                // without a published fingerprint there is nothing to check the download against
                if (i.Sha256 == null || i.Sha256.Length != 64)
                    return "The update has no published fingerprint, so it was not installed.";

                // a real address on GitHub, so allow the secure connection it uses
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (WebClient wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.UserAgent] = "DeskGrid/" + AppInfo.Version;
                    wc.DownloadFile(i.Exe, tmp);
                }

                // make sure the file is the one that was published, not a damaged one
                {
                    // BitConverter gives "AB-CD-..." in upper case. Removing the dashes leaves 64
                    // hex characters for the 32-byte hash. The case-insensitive compare also
                    // accepts a fingerprint published in lower case.
                    string hash;
                    using (SHA256 sha = SHA256.Create())
                    using (FileStream fs = File.OpenRead(tmp))
                        hash = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
                    if (!hash.Equals(i.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        // The rejected download is deleted, so a damaged file never sits under the
                        // name the setup looks for.
                        File.Delete(tmp);
                        return "The download didn't match its published fingerprint (it may be damaged), so it was not installed.";
                    }
                }

                // File.Move throws if the target already exists, so a leftover copy from an
                // earlier update has to go first.
                if (File.Exists(old)) File.Delete(old);
                File.Move(exe, old);              // the running copy is renamed; Windows keeps it running
                // If this second move fails, the exe name is empty. The catch blocks below then
                // move the old copy back.
                File.Move(tmp, exe);              // the new one takes its place

                // start the new copy, telling it that it was just updated
                Process.Start(exe, "--updated");
                // Success only means the new copy was started. Closing this one is left to the
                // caller.
                return null;
            }
            catch (System.UnauthorizedAccessException)
            {
                // the most common cause: the program is kept in a folder the computer won't change
                // (for example C:\Program Files). Put things back the way they were.
                try { if (!File.Exists(exe) && File.Exists(old)) File.Move(old, exe); }
                catch { }
                // The message names the folder so the user can see where the permission was
                // refused.
                return "Windows didn't allow DeskGrid to replace itself in this folder (" + dir + ").\r\n" +
                       "Move DeskGrid.exe to your Documents folder and try again, or download the new version from the website.";
            }
            catch (Exception ex)
            {
                // The old copy is moved back only when the exe name is free, so a new copy that
                // already landed is never overwritten.
                try { if (!File.Exists(exe) && File.Exists(old)) File.Move(old, exe); }
                catch { }
                return "The update could not be installed: " + ex.Message;
            }
        }

        /// <summary>Removes the previous copy once this one is running again.</summary>
        public static void CleanUp()
        {
            try
            {
                // This runs in the new copy. Failures are ignored, and Install deletes any
                // leftover itself before the next update.
                string old = Path.Combine(Path.GetDirectoryName(Store.ExePath), "DeskGrid.old");
                if (File.Exists(old)) File.Delete(old);
            }
            catch { }
        }
    }
}
