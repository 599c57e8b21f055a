/*
 * Provides two UI helpers: a ListView comparer that sorts rows by the clicked column, and a cache
 * of icon images unpacked from one gzip-compressed embedded resource. ColumnSorter.Attach wires a
 * header-click handler that updates the sorter's shared column and direction, sorts, and redraws
 * the arrow marks. Compare then takes each row's cell text and hands it to CompareText, which
 * gives blanks, IPv4 addresses and embedded numbers special ordering. FluentIcons parses the
 * resource once, under a lock, on first use, then resizes and caches each requested name and size
 * pair.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DeskGrid.UI {
    // --- ListView column sorting and logical ordering ---
    public class ColumnSorter : IComparer {
        /// <summary>
        /// Index of the sorted column; it stays -1 only until the first header click, because
        /// Attach sets it before any sort runs.
        /// </summary>
        public int Column = -1;
        public bool Descending;

        // Sorts plain-text columns everywhere: click a header to sort, click again to reverse.
        // Numbers sort numerically, IPv4 addresses by value, everything else alphabetically.
        public static void Attach(ListView lv) {
            // There is one sorter per ListView, captured by the handler, so its column and
            // direction persist between clicks.
            var s = new ColumnSorter();
            lv.ColumnClick += delegate(object o, ColumnClickEventArgs e) {
                if (s.Column == e.Column) s.Descending = !s.Descending; else { s.Column = e.Column; s.Descending = false; }
                lv.ListViewItemSorter = s;
                lv.Sort();
                for (int i = 0; i < lv.Columns.Count; i++) {
                    // Strips any arrow this handler added earlier before marking again; a header
                    // whose own text ends in a space or one of these arrows is trimmed as well.
                    string bare = lv.Columns[i].Text.TrimEnd(' ', '▲', '▼');
                    lv.Columns[i].Text = i == s.Column ? bare + (s.Descending ? " ▼" : " ▲") : bare;
                }
            };
        }

        public int Compare(object x, object y) {
            // A row with no cell at this column compares as empty text, which CompareText places
            // with the blanks.
            var a = (ListViewItem)x; var b = (ListViewItem)y;
            string sa = Column < a.SubItems.Count ? a.SubItems[Column].Text : "";
            string sb = Column < b.SubItems.Count ? b.SubItems[Column].Text : "";
            int c = CompareText(sa, sb);
            // Descending negates the whole result, so the placement of blanks is reversed too.
            return Descending ? -c : c;
        }

        /// <summary>
        /// Empty or whitespace-only text ranks after any other text. Pairs that both parse as IPv4
        /// compare by byte, and everything else uses natural order.
        /// </summary>
        public static int CompareText(string a, string b) {
            bool ea = a.Trim().Length == 0, eb = b.Trim().Length == 0;
            if (ea || eb) return ea == eb ? 0 : (ea ? 1 : -1);   // blanks always sink to the bottom
            System.Net.IPAddress ia, ib;
            if (IsIp(a, out ia) && IsIp(b, out ib)) {
                var ba = ia.GetAddressBytes(); var bb = ib.GetAddressBytes();
                for (int i = 0; i < 4; i++) if (ba[i] != bb[i]) return ba[i].CompareTo(bb[i]);
                return 0;
            }
            // natural ordering: compare embedded numbers by value
            var pa = System.Text.RegularExpressions.Regex.Split(a.Replace(",", ""), @"(\d+(?:\.\d+)?)");
            // The capturing group keeps the numbers in the split result, so text and numbers
            // alternate and odd indexes hold numbers. Commas are dropped first, so "1,200" reads
            // as 1200. For example, "file10.txt" and "file9.txt" both split into three parts and
            // compare 10 with 9 at index 1, which puts file9 first.
            var pb = System.Text.RegularExpressions.Regex.Split(b.Replace(",", ""), @"(\d+(?:\.\d+)?)");
            for (int i = 0; i < Math.Min(pa.Length, pb.Length); i++) {
                double da, db; int c;
                // Numbers are parsed with the invariant culture, so "2.5" is a decimal in every
                // locale; a part that fails to parse falls back to case-insensitive text
                // comparison.
                if (i % 2 == 1 && double.TryParse(pa[i], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out da) && double.TryParse(pb[i],
                        System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out db))
                    c = da.CompareTo(db);
                else c = string.Compare(pa[i], pb[i], StringComparison.CurrentCultureIgnoreCase);
                if (c != 0) return c;
            }
            // Reached only when every shared part is equal; the list with fewer parts ranks first.
            return pa.Length.CompareTo(pb.Length);
        }

        static bool IsIp(string s, out System.Net.IPAddress ip) {
            // A text counts as IPv4 only with exactly three dots and a 4-byte address, so "1.5" or
            // an IPv6 address never takes the byte path.
            ip = null;
            return s.Count(c => c == '.') == 3 && System.Net.IPAddress.TryParse(s.Trim(), out ip)
                && ip.GetAddressBytes().Length == 4;
        }
    }

    // --- Fluent UI System icons, read from a gzip-packed PNG resource ---
    public static class FluentIcons {
        /// <summary>
        /// Raw PNG bytes per icon name, keyed by pixel size in ascending order so that Get can
        /// search upward.
        /// </summary>
        static readonly Dictionary<string, SortedDictionary<int, byte[]>> sPng = new Dictionary<string, SortedDictionary<int, byte[]>>();
        /// <summary>
        /// Finished images keyed "name@size"; every caller asking for the same pair gets the same
        /// Image instance.
        /// </summary>
        static readonly Dictionary<string, Image> sCache = new Dictionary<string, Image>();
        /// <summary>
        /// Guards both dictionaries and the loaded flag; Has and Get take this lock before calling
        /// Load.
        /// </summary>
        static readonly object sLock = new object();
        static bool sLoaded;

        static void Load() {
            if (sLoaded) return;
            // Set before reading, so a missing resource or a read failure is never retried and
            // leaves whatever records were already parsed.
            sLoaded = true;
            try {
                using (var ms = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("icons.pack")) {
                    if (ms == null) return;
                    using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Decompress))
                    using (var outMs = new System.IO.MemoryStream()) {
                        gz.CopyTo(outMs);
                        var data = outMs.ToArray(); int p = 0;
                        // Each record is a 2-byte name length, the UTF-8 name, a 2-byte pixel
                        // size, a 4-byte data length and then the PNG data, all read with
                        // BitConverter in machine byte order. A truncated record throws, and the
                        // catch below ends the load.
                        while (p + 2 <= data.Length) {
                            int nlen = BitConverter.ToUInt16(data, p); p += 2;
                            string name = System.Text.Encoding.UTF8.GetString(data, p, nlen); p += nlen;
                            int size = BitConverter.ToUInt16(data, p); p += 2;
                            int ilen = BitConverter.ToInt32(data, p); p += 4;
                            var bytes = new byte[ilen]; Buffer.BlockCopy(data, p, bytes, 0, ilen); p += ilen;
                            SortedDictionary<int, byte[]> sizes;
                            if (!sPng.TryGetValue(name, out sizes)) sPng[name] = sizes = new SortedDictionary<int, byte[]>();
                            // If a name and size pair repeats, the later record wins.
                            sizes[size] = bytes;
                        }
                    }
                }
            } catch { }
        }

        public static bool Has(string name) { lock (sLock) { Load(); return sPng.ContainsKey(name); } }

        public static Image Get(string name, int size) {
            lock (sLock) {
                Load();
                string key = name + "@" + size;
                Image got;
                if (sCache.TryGetValue(key, out got)) return got;
                Image result;
                SortedDictionary<int, byte[]> sizes;
                // Unknown names fall back to the "dev_unknown" entry, and the result is still
                // cached under the requested name.
                if (!sPng.TryGetValue(name, out sizes)) {
                    SortedDictionary<int, byte[]> u;
                    sizes = sPng.TryGetValue("dev_unknown", out u) ? u : null;
                }
                if (sizes == null) {
                    // With no icon data at all, the result is an empty transparent bitmap of the
                    // requested size.
                    result = new Bitmap(size, size);
                } else {
                    // Closest size at least as large as requested (sharper than scaling up), else the largest.
                    int pick = sizes.Keys.FirstOrDefault(k => k >= size);
                    // FirstOrDefault returns 0 when no stored size reaches the request. With sizes
                    // 16, 24 and 32 stored, a request for 20 picks 24, and a request for 48 picks
                    // 32 and scales it up.
                    if (pick == 0) pick = sizes.Keys.Last();
                    using (var src = new Bitmap(new System.IO.MemoryStream(sizes[pick]))) {
                        var dst = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                        using (var g = Graphics.FromImage(dst)) {
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            // Bicubic replicates the edge texel when sampling, which bleeds the
                            // icon's transparency border into the edge and draws a hard grey
                            // square around it. HighQuality pixel offset keeps the border clipped.
                            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                            g.DrawImage(src, new Rectangle(0, 0, size, size));
                        }
                        result = dst;
                    }
                }
                sCache[key] = result;
                return result;
            }
        }
    }
}
