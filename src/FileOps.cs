using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.VisualBasic.FileIO;

namespace DeskGrid
{
    internal static class FileOps
    {
        /// <summary>Open / run the item, like double-clicking it in Explorer.</summary>
        public static void Open(string path)
        {
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(path) ?? "" }); }
            catch (Exception ex) { MessageBox.Show("Couldn't open " + Path.GetFileName(path) + ":\r\n" + ex.Message, "DeskGrid", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>The classic “Open with…” picker.</summary>
        public static void OpenWith(string path)
        {
            try { Process.Start("rundll32.exe", "shell32.dll,OpenAs_RunDLL " + path); } catch { }
        }

        /// <summary>Reveal in Explorer with the item pre-selected.</summary>
        public static void ShowInExplorer(string path)
        {
            try { Process.Start("explorer.exe", "/select,\"" + path + "\""); } catch { }
        }

        /// <summary>Move (or copy) items into <paramref name="folder"/>; returns how many actually moved.</summary>
        public static int MoveOrCopy(IEnumerable<string> items, string folder, bool copy)
        {
            int done = 0;
            foreach (string it in items)
            {
                try
                {
                    string dest = Path.Combine(folder, Path.GetFileName(it.TrimEnd('\\')));
                    if (string.Equals(it.TrimEnd('\\'), dest, StringComparison.OrdinalIgnoreCase)) continue;
                    if (Directory.Exists(it) && (folder.TrimEnd('\\') + "\\").StartsWith(it.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) continue; // moving a folder into itself
                    if (Directory.Exists(it))
                    {
                        if (copy) FileSystem.CopyDirectory(it, dest, UIOption.AllDialogs, UICancelOption.ThrowException);
                        else FileSystem.MoveDirectory(it, dest, UIOption.AllDialogs, UICancelOption.ThrowException);
                    }
                    else if (File.Exists(it))
                    {
                        if (copy) FileSystem.CopyFile(it, dest, UIOption.AllDialogs, UICancelOption.ThrowException);
                        else FileSystem.MoveFile(it, dest, UIOption.AllDialogs, UICancelOption.ThrowException);
                    }
                    else continue;
                    done++;
                }
                catch (OperationCanceledException) { }   // the user cancelled: not moved, nothing to say
                catch (Exception ex) { MessageBox.Show("Couldn't " + (copy ? "copy " : "move ") + Path.GetFileName(it) + ":\r\n" + ex.Message, "DeskGrid", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }
            return done;
        }

        /// <summary>
        /// Move an item into a folder WITHOUT any dialog or message box, under a free name there.
        /// Returns where it ended up, or null if it couldn't.
        /// </summary>
        public static string QuietMove(string src, string folder)
        {
            try
            {
                string dest = Store.FreePath(folder, Path.GetFileName(src));
                if (Directory.Exists(src)) Directory.Move(src, dest);
                else File.Move(src, dest);
                return dest;
            }
            catch { return null; }
        }

        /// <summary>Send to the Recycle Bin (with Explorer's own progress / confirm).</summary>
        public static void Recycle(string path)
        {
            try
            {
                if (Directory.Exists(path)) FileSystem.DeleteDirectory(path, UIOption.AllDialogs, RecycleOption.SendToRecycleBin, UICancelOption.DoNothing);
                else if (File.Exists(path)) FileSystem.DeleteFile(path, UIOption.AllDialogs, RecycleOption.SendToRecycleBin, UICancelOption.DoNothing);
            }
            catch (Exception ex) { MessageBox.Show("Couldn't delete " + Path.GetFileName(path) + ":\r\n" + ex.Message, "DeskGrid", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>Rename in place; returns null on success, or an error message.</summary>
        public static string Rename(string path, string newName)
        {
            try
            {
                if (newName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return "A name can't contain any of these: \\ / : * ? \" < > |";
                string dest = Path.Combine(Path.GetDirectoryName(path.TrimEnd('\\')), newName);
                if (!string.Equals(dest, path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) && (File.Exists(dest) || Directory.Exists(dest))) return "Something called \"" + newName + "\" is already there.";
                if (Directory.Exists(path)) Directory.Move(path, dest); else File.Move(path, dest);
                return null;
            }
            catch (Exception ex) { return "Couldn't rename it: " + ex.Message; }
        }
    }
}
