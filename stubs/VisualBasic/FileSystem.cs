// Stand-in for Microsoft.VisualBasic.FileIO.FileSystem, which Debian's Mono lacks.
// Used only when DeskGrid runs on Mono; on Windows the real Microsoft.VisualBasic assembly is used.
// It holds just what src/FileOps.cs calls. There are no dialogs here: the UI options are
// ignored, a file whose destination already exists throws IOException, and "recycling" moves the
// item into the freedesktop Trash ($XDG_DATA_HOME/Trash, default ~/.local/share/Trash).
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Microsoft.VisualBasic.FileIO
{
    public enum UIOption { OnlyErrorDialogs = 2, AllDialogs = 3 }

    public enum UICancelOption { DoNothing = 2, ThrowException = 3 }

    public enum RecycleOption { DeletePermanently = 2, SendToRecycleBin = 3 }

    public static class FileSystem
    {
        /// <summary>
        /// The ui and cancel arguments change nothing here, so no progress dialog appears and
        /// nothing can be cancelled. Given AllDialogs, the real method shows a progress dialog that
        /// can be cancelled, and ThrowException turns that cancel into an
        /// OperationCanceledException.
        /// </summary>
        public static void CopyDirectory(string source, string dest, UIOption ui, UICancelOption cancel)
        {
            CopyTree(Path.GetFullPath(source), Path.GetFullPath(dest), false);
        }

        public static void MoveDirectory(string source, string dest, UIOption ui, UICancelOption cancel)
        {
            CopyTree(Path.GetFullPath(source), Path.GetFullPath(dest), true);
        }

        public static void CopyFile(string source, string dest, UIOption ui, UICancelOption cancel)
        {
            CheckFree(dest);
            File.Copy(source, dest, false);
        }

        public static void MoveFile(string source, string dest, UIOption ui, UICancelOption cancel)
        {
            CheckFree(dest);
            if (!File.Exists(source)) throw new FileNotFoundException("Could not find file '" + source + "'.", source);
            try { File.Move(source, dest); }
            catch (IOException)
            {
                // e.g. another file system: copy, then delete the original
                if (File.Exists(dest)) throw;
                File.Copy(source, dest, false);
                File.Delete(source);
            }
        }

        public static void DeleteDirectory(string path, UIOption ui, RecycleOption recycle, UICancelOption cancel)
        {
            if (!Directory.Exists(path)) throw new DirectoryNotFoundException("Could not find a part of the path '" + path + "'.");
            if (recycle == RecycleOption.SendToRecycleBin) Trash(path, true);
            else Directory.Delete(path, true);
        }

        public static void DeleteFile(string path, UIOption ui, RecycleOption recycle, UICancelOption cancel)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("Could not find file '" + path + "'.", path);
            if (recycle == RecycleOption.SendToRecycleBin) Trash(path, false);
            else File.Delete(path);
        }

        /// <summary>Copy (or move) a folder tree into dest, merging with whatever is already there.</summary>
        private static void CopyTree(string source, string dest, bool move)
        {
            if (!Directory.Exists(source)) throw new DirectoryNotFoundException("Could not find a part of the path '" + source + "'.");
            string s = source.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if ((dest.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar).StartsWith(s, StringComparison.Ordinal))
                throw new InvalidOperationException("The destination folder is inside the source folder.");
            if (File.Exists(dest)) throw new IOException("A file called '" + dest + "' is already there.");
            if (move && !Directory.Exists(dest))
            {
                try { Directory.Move(source, dest); return; }
                catch (IOException) { if (Directory.Exists(dest)) throw; } // e.g. another file system: copy, then delete below
            }
            Directory.CreateDirectory(dest);
            foreach (string f in Directory.GetFiles(source))
            {
                string d = Path.Combine(dest, Path.GetFileName(f));
                if (move) MoveFile(f, d, UIOption.OnlyErrorDialogs, UICancelOption.ThrowException);
                else CopyFile(f, d, UIOption.OnlyErrorDialogs, UICancelOption.ThrowException);
            }
            foreach (string sub in Directory.GetDirectories(source))
                CopyTree(sub, Path.Combine(dest, Path.GetFileName(sub)), move);
            if (move) Directory.Delete(source, false);
        }

        private static void CheckFree(string dest)
        {
            if (File.Exists(dest) || Directory.Exists(dest)) throw new IOException("The file '" + dest + "' already exists.");
        }

        /// <summary>Move an item into the freedesktop Trash, with its .trashinfo next door.</summary>
        private static void Trash(string path, bool isDir)
        {
            string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
            string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            if (string.IsNullOrEmpty(data)) data = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "", ".local", "share");
            string files = Path.Combine(data, "Trash", "files"), info = Path.Combine(data, "Trash", "info");
            Directory.CreateDirectory(files);
            Directory.CreateDirectory(info);

            // Reserve a unique name by creating its .trashinfo first (CreateNew fails if it's taken).
            string name = Path.GetFileName(full), infoFile = null;
            for (int n = 1; infoFile == null; n++)
            {
                string candidate = n == 1 ? name : Path.GetFileNameWithoutExtension(name) + "." + n + Path.GetExtension(name);
                string p = Path.Combine(info, candidate + ".trashinfo");
                if (File.Exists(Path.Combine(files, candidate)) || Directory.Exists(Path.Combine(files, candidate)) || File.Exists(p)) continue;
                try
                {
                    using (var w = new StreamWriter(new FileStream(p, FileMode.CreateNew), new UTF8Encoding(false)))
                    {
                        w.Write("[Trash Info]\nPath=" + string.Join("/", Array.ConvertAll(full.Split('/'), Uri.EscapeDataString))
                            + "\nDeletionDate=" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + "\n");
                    }
                    infoFile = p;
                    name = candidate;
                }
                catch (IOException) { if (!File.Exists(p)) throw; }
            }

            try
            {
                string dest = Path.Combine(files, name);
                if (isDir) CopyTree(full, dest, true);
                else MoveFile(full, dest, UIOption.OnlyErrorDialogs, UICancelOption.ThrowException);
            }
            catch
            {
                File.Delete(infoFile);
                throw;
            }
        }
    }
}
