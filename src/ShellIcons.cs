/*
 * Supplies square pictures for files and folders: a scaled thumbnail of a picture file when
 * thumbnails are on, or else the shell's large icon. Get answers from a keyed cache; on a miss it
 * starts one background load per key and returns null. That load stores its result under the lock
 * and then calls ready, which should ask again. Clear bumps a generation counter so that loads
 * begun before it drop their results.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace DeskGrid
{
    /// <summary>
    /// The pictures shown for files and folders: the shell's icon, or a thumbnail of a
    /// picture file. Get is a cache lookup; a miss is loaded on a worker thread.
    /// </summary>
    static class ShellIcons
    {
        private static readonly object sLock = new object();
        private static readonly Dictionary<string, Bitmap> sCache = new Dictionary<string, Bitmap>();
        private static readonly HashSet<string> sLoading = new HashSet<string>();
        private static int sGeneration;

        private static readonly HashSet<string> sPictures = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { ".png", ".jpg", ".jpeg", ".jpe", ".jfif", ".gif", ".bmp", ".dib", ".tif", ".tiff", ".ico", ".webp", ".heic" };

        /// <summary>
        /// The picture for a file or folder at size x size, or null while it loads;
        /// <paramref name="ready"/> is called once it is in the cache.
        /// </summary>
        public static Bitmap Get(string path, int size, bool thumbnails, long stamp, Action ready)
        {
            // Size, thumbnail mode and stamp are all part of the key. A changed stamp therefore
            // misses the cache and loads afresh, while entries under the old stamp stay until the
            // cap below empties the cache.
            string key = path + "|" + size + "|" + thumbnails + "|" + stamp;
            int generation;
            lock (sLock)
            {
                Bitmap found;
                if (sCache.TryGetValue(key, out found)) return found;
                // A load for this key is already under way. This caller's ready is not kept, so it
                // gets the picture only on a later Get.
                if (!sLoading.Add(key)) return null;
                generation = sGeneration;
            }
            Task.Run(() =>
            {
                Bitmap pic = null;
                try { pic = Load(path, Math.Max(1, size), thumbnails); }
                catch { }
                lock (sLock)
                {
                    // Clear ran meanwhile and already emptied sLoading, so the result is dropped
                    // and ready is not called.
                    if (generation != sGeneration) return;
                    sLoading.Remove(key);
                    // A crude cap: past 4000 entries the whole cache is emptied, rather than
                    // single entries being evicted.
                    if (sCache.Count > 4000) sCache.Clear();
                    // A failed load caches a blank transparent square, so the file is not retried
                    // on every paint.
                    sCache[key] = pic ?? new Bitmap(Math.Max(1, size), Math.Max(1, size), PixelFormat.Format32bppArgb);
                }
                // Runs on the worker thread outside the lock, so a caller that touches UI has to
                // marshal it.
                try { if (ready != null) ready(); }
                catch { }
            });
            return null;
        }

        /// <summary>Forgets every picture (they are loaded again when next asked for).</summary>
        public static void Clear()
        {
            lock (sLock)
            {
                sGeneration++;
                sCache.Clear();     // not disposed: a paint may still hold one
                sLoading.Clear();
            }
        }

        private static Bitmap Load(string path, int size, bool thumbnails)
        {
            if (thumbnails && sPictures.Contains(Path.GetExtension(path)) && File.Exists(path))
            {
                try
                {
                    // The stream stays open until Fit has drawn, as an Image read from a stream
                    // needs its stream.
                    using (FileStream fs = File.OpenRead(path))
                    using (Image img = Image.FromStream(fs, false, false))
                        return Fit(img, size);
                }
                catch { }   // not a picture GDI+ can read: its icon instead
            }

            SHFILEINFO info = new SHFILEINFO();
            // Asks for the large icon (SHGFI_LARGEICON is zero). The handle is owned here and
            // freed in finally once ToBitmap has copied it.
            if (SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf(info), SHGFI_ICON | SHGFI_LARGEICON) != IntPtr.Zero
                && info.hIcon != IntPtr.Zero)
            {
                try
                {
                    using (Icon icon = Icon.FromHandle(info.hIcon))
                    using (Bitmap b = icon.ToBitmap())
                        return Fit(b, size);
                }
                finally { DestroyIcon(info.hIcon); }
            }
            // Falls back to the associated icon, for files only, when the shell gave none.
            if (File.Exists(path))
                using (Icon icon = Icon.ExtractAssociatedIcon(path))
                    if (icon != null)
                        using (Bitmap b = icon.ToBitmap())
                            return Fit(b, size);
            return null;
        }

        /// <summary>The image scaled to fit size x size, centred, transparent around.</summary>
        private static Bitmap Fit(Image img, int size)
        {
            // Worked example: a 200x100 image at size 48 gives k = 0.24, so it is drawn 48x24 at
            // (0,12).
            float k = Math.Min((float)size / img.Width, (float)size / img.Height);
            int w = Math.Max(1, (int)Math.Round(img.Width * k)), h = Math.Max(1, (int)Math.Round(img.Height * k));
            Bitmap bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.DrawImage(img, new Rectangle((size - w) / 2, (size - h) / 2, w, h));
            }
            return bmp;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
        }
        private const uint SHGFI_ICON = 0x100, SHGFI_LARGEICON = 0x0;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, EntryPoint = "SHGetFileInfoW")]
        private static extern IntPtr SHGetFileInfo(string path, uint attributes, ref SHFILEINFO info, uint size, uint flags);
        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr icon);
    }
}
