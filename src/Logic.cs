/*
 * Turns a list of scanned items into text: CSV and TSV tables, an indented tree, a one-line
 * summary and a comparison with a stored snapshot. It also parses search text into a Filter and
 * tests items against it. Both table writers go through Expand, which maps each column key from
 * COLS to a header and a getter; each getter runs Cell and then Safe. Totals and ApplyDiff write
 * Size, Count, Dup and Diff back into the items, so they have to run before any cell text is
 * built. Compare orders items by path component, and Plain and Long convert paths to and from the
 * extended-length form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace NekoList {
    public static class Logic {
        // 名前の並びはエクスプローラーと同じ
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)] static extern int StrCmpLogicalW(string a, string b);

        // (key, Japanese header). Single source for headers and the builder.
        public static readonly string[][] COLS = {
            new[] { "name", "名前" },   new[] { "folder", "フォルダ" },
            new[] { "ext", "拡張子" },  new[] { "size", "大きさ（バイト）" }, new[] { "sizeh", "大きさ" },
            new[] { "mod", "更新日時" }, new[] { "created", "作成日時" },
            new[] { "full", "フルパス" }, new[] { "depth", "階層" }, new[] { "levels", "階層ごとの列" },
            new[] { "kind", "種類" },
            new[] { "count", "ファイル数" }, new[] { "dup", "重複" }, new[] { "diff", "前回との違い" },
            new[] { "link", "開く" },
        };
        /// <summary>
        /// Looks the key up in COLS with a linear search; an unknown key comes back unchanged as
        /// its own header.
        /// </summary>
        public static string Header(string key) {
            var c = COLS.FirstOrDefault(x => x[0] == key);
            return c != null ? c[1] : key;
        }
        /// <summary>
        /// Below 1024 the raw byte count is shown. Otherwise the value is divided by 1024 until it
        /// drops under 1024 or reaches TB, and the number of decimals is picked from its size. For
        /// example, 1536 becomes 1.5 and prints as "1.50 KB", and 15728640 becomes 15 after two
        /// divisions and prints as "15.0 MB".
        /// </summary>
        public static string SizeText(long b) {
            if (b < 1024) return b + " B";
            double v = b;
            string[] u = { "KB", "MB", "GB", "TB" };
            int i = -1;
            // i starts at -1 so the first division lands on KB; the cap at the last unit means
            // very large sizes print as thousands of TB.
            do { v /= 1024; i++; } while (v >= 1024 && i < u.Length - 1);
            return (v >= 100 ? v.ToString("0", CultureInfo.InvariantCulture) : v >= 10 ? v.ToString("0.0", CultureInfo.InvariantCulture) : v.ToString("0.00", CultureInfo.InvariantCulture)) + " " + u[i];
        }

        /// <summary>
        /// DateTime.MinValue, which Scanner.Time returns for a zero or unreadable file time,
        /// becomes an empty cell.
        /// </summary>
        static string Date(DateTime d) { return d == DateTime.MinValue ? "" : d.ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Returns the raw text for one column; any key not listed here, including "levels" (which
        /// Expand handles itself), gives an empty string.
        /// </summary>
        public static string Cell(Item it, string key) {
            switch (key) {
                case "name":    return it.Name;
                case "folder":  return it.Folder;
                case "ext":     return it.Ext;
                case "size":    return it.Size.ToString(CultureInfo.InvariantCulture);
                case "sizeh":   return SizeText(it.Size);
                case "count":   return it.IsDir ? it.Count.ToString(CultureInfo.InvariantCulture) : "";
                case "dup":     return it.Dup ? "重複" : "";
                case "diff":    return it.Diff;
                case "mod":     return Date(it.Mod);
                case "created": return Date(it.Created);
                case "full":    return it.Full;
                case "depth":   return it.Depth.ToString(CultureInfo.InvariantCulture);
                case "kind":    return it.IsDir ? "フォルダ" : (it.Cloud ? "ファイル（クラウドのみ）" : "ファイル");
                // Builds an Excel HYPERLINK formula with embedded quotes doubled; a path longer
                // than 250 characters gets an empty cell instead.
                case "link":    return it.Full.Length > 250 ? "" : "=HYPERLINK(\"" + it.Full.Replace("\"", "\"\"") + "\",\"開く\")";
                default:        return "";
            }
        }
        // Formula injection: a cell starting with = + - @ is evaluated by
        // Excel and friends even as text. The link column is a deliberate formula;
        // numeric columns can legitimately start with a minus sign.
        public static string Safe(string s, string key) {
            // The link formula passes through untouched, and an empty string has no first
            // character to check.
            if (key == "link" || s.Length == 0) return s;
            if ("=+-@".IndexOf(s[0]) < 0) return s;
            // Numeric columns keep a leading sign; every other column gets an apostrophe, so a
            // file named "=SUM(A1)" shows as text.
            if (key == "size" || key == "depth") return s;
            return "'" + s;
        }
        /// <summary>
        /// Only cells that contain a comma, quote, CR or LF are wrapped in quotes, with inner
        /// quotes doubled; for example a"b,c becomes "a""b,c".
        /// </summary>
        public static string CsvCell(string s) {
            if (s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0) return s;
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Builds the ordered (header, getter) pairs that both ToCsv and ToTsv use; each ordinary
        /// key becomes exactly one column.
        /// </summary>
        public static List<KeyValuePair<string, Func<Item, string>>> Expand(IList<Item> items, IList<string> cols) {
            var cells = new List<KeyValuePair<string, Func<Item, string>>>();
            foreach (var k in cols) {
                if (k != "levels") { cells.Add(new KeyValuePair<string, Func<Item, string>>(Header(k), it => Safe(Cell(it, k), k))); continue; }
                // "levels" expands into one column per path component, as many as the deepest item
                // needs. A file's own name is not counted, so "a\b\x.txt" and the folder "a\b"
                // both need 2 columns. With no items, one column is still made.
                int max = items.Count == 0 ? 1 : items.Max(x => { var p = x.Rel.Split('\\').Length; return p - (x.IsDir ? 0 : 1); });
                // n copies i so that each lambda keeps its own index. A row fills columns up to
                // its own depth and leaves the rest empty, and each part is escaped as a name.
                for (int i = 0; i < Math.Max(1, max); i++) { int n = i; cells.Add(new KeyValuePair<string, Func<Item, string>>("第" + (n + 1) + "階層", it => { var p = it.Rel.Split('\\'); int c = p.Length - (it.IsDir ? 0 : 1); return n < c ? Safe(p[n], "name") : ""; })); }
            }
            return cells;
        }

        public static string ToCsv(IList<Item> items, IList<string> cols) {
            var sb = new StringBuilder();
            var cells = Expand(items, cols);
            // Header row first, then one row per item in list order, each line ending in CRLF.
            sb.Append(string.Join(",", cells.Select(c => CsvCell(c.Key)))).Append("\r\n");
            foreach (var it in items) sb.Append(string.Join(",", cells.Select(c => CsvCell(c.Value(it))))).Append("\r\n");
            return sb.ToString();
        }

        // Tabs separate cells, so CSV-style quoting stays inert: spaces
        // inside names need no escaping.  One-line formulas (link)
        // survive; rows cannot split.
        public static string ToTsv(IList<Item> items, IList<string> cols) {
            // Cell values have tabs and line breaks replaced by spaces, so each item stays on one
            // row with the same column count; headers are written as they are.
            var sb = new StringBuilder();
            var cells = Expand(items, cols);
            sb.Append(string.Join("\t", cells.Select(c => c.Key))).Append("\r\n");
            foreach (var it in items)
                sb.Append(string.Join("\t", cells.Select(c => c.Value(it).Replace('\t', ' ').Replace("\r", " ").Replace("\n", " ")))).Append("\r\n");
            return sb.ToString();
        }

        /// <summary>
        /// Groups items by their Folder, ignoring case (top-level items fall under ""), and prints
        /// the root name followed by Walk's tree. Siblings appear in the order the list already
        /// has.
        /// </summary>
        public static string Tree(string rootName, IList<Item> items) {
            var kids = new Dictionary<string, List<Item>>(StringComparer.OrdinalIgnoreCase);
            foreach (var it in items) { string f = it.Folder; if (!kids.ContainsKey(f)) kids[f] = new List<Item>(); kids[f].Add(it); }
            var sb = new StringBuilder(rootName).Append("\r\n");
            Walk(sb, kids, "", "");
            return sb.ToString();
        }
        /// <summary>
        /// For each child of the folder, draws └─ for the last child and ├─ otherwise, and marks
        /// folders with a trailing backslash. It then recurses using the folder's Rel, which equals
        /// its children's Folder.
        /// </summary>
        static void Walk(StringBuilder sb, Dictionary<string, List<Item>> kids, string folder, string pre) {
            List<Item> list;
            if (!kids.TryGetValue(folder, out list)) return;
            for (int i = 0; i < list.Count; i++) {
                bool last = i == list.Count - 1;
                var it = list[i];
                sb.Append(pre).Append(last ? "└─ " : "├─ ").Append(it.Name).Append(it.IsDir ? "\\" : "").Append("\r\n");
                // Under a last child the prefix grows by a full-width space, because no line
                // continues below it; otherwise it grows by a vertical bar.
                if (it.IsDir) Walk(sb, kids, it.Rel, pre + (last ? "\u3000 " : "│ "));
            }
        }

        // Words to search for.
        // 「-言葉」で、その言葉を含まないものだけ出せる。
        public static Filter Parse(string text) {
            // Terms split on ASCII and full-width spaces, commas, semicolons and the Japanese
            // comma, and are lowercased. "-word" goes to NotWords; ".ext" or "*.ext" goes to Exts
            // without the dot; ".tar.gz" stays a word, and a lone "-" is a word. For example,
            // "report -old *.PDF" gives Words [report], NotWords [old] and Exts [pdf]. After and
            // MinSize are not set here.
            var f = new Filter();
            foreach (var raw in (text ?? "").Split(new[] { ' ', '\u3000', ',', ';', '、' }, StringSplitOptions.RemoveEmptyEntries)) {
                string w = raw.Trim();
                if (w.StartsWith("-") && w.Length > 1) { f.NotWords.Add(w.Substring(1).ToLowerInvariant()); continue; }
                if (w.StartsWith("*.")) w = w.Substring(1);
                if (w.StartsWith(".") && w.Length > 1 && w.IndexOf('.', 1) < 0) f.Exts.Add(w.Substring(1).ToLowerInvariant());
                else f.Words.Add(w.ToLowerInvariant());
            }
            return f;
        }

        /// <summary>
        /// A null or empty filter passes everything. Excluded words are checked first, against the
        /// name as a substring and against each path part exactly, so excluding a folder's name
        /// hides its whole subtree.
        /// </summary>
        public static bool Match(Item it, Filter f) {
            if (f == null || f.IsEmpty) return true;
            string name = it.Name.ToLowerInvariant(), rel = it.Rel.ToLowerInvariant();
            // 除外語：名前に入っているか、パスのどこかと同じ名前なら出さない
            if (f.NotWords.Any(w => name.Contains(w) || rel.Split('\\').Any(p => p == w))) return false;
            // A folder passes only when no positive criterion is set, so any search lists files
            // only.
            if (it.IsDir) return f.Exts.Count == 0 && f.Words.Count == 0 && !f.After.HasValue && f.MinSize <= 0;
            if (f.After.HasValue && it.Mod < f.After.Value) return false;
            if (f.MinSize > 0 && it.Size < f.MinSize) return false;
            if (f.Exts.Count == 0 && f.Words.Count == 0) return true;
            if (f.Exts.Contains(it.Ext)) return true;
            // A file passes through its extension being in Exts, or through any word being part of
            // its name or equal to its extension.
            return f.Words.Any(w => name.Contains(w) || w == it.Ext);
        }
        public static int Compare(Item a, Item b) {
            // Component by component, folders ahead of files at every
            // depth, so siblings sit in the order Explorer shows them.
            var pa = a.Rel.Split('\\'); var pb = b.Rel.Split('\\');
            // For each item, every path part except the last is a folder, and the last part is a
            // folder only if the item is one. At the first part that differs (ignoring case), the
            // folder side sorts first; otherwise StrCmpLogicalW puts "file2" before "file10". For
            // example, "a\z.txt" sorts ahead of a file "b". When all shared parts match, the
            // shorter path wins, so a folder precedes its contents.
            int n = Math.Min(pa.Length, pb.Length);
            for (int i = 0; i < n; i++) {
                if (string.Equals(pa[i], pb[i], StringComparison.OrdinalIgnoreCase)) continue;
                bool da = i < pa.Length - 1 || a.IsDir, db = i < pb.Length - 1 || b.IsDir;
                if (da != db) return da ? -1 : 1;
                return StrCmpLogicalW(pa[i], pb[i]);
            }
            return pa.Length.CompareTo(pb.Length);
        }

        // Folders arrive ahead of their contents (pre-order); zero them
        // before accumulating or a refresh doubles the numbers.
        public static void Totals(IList<Item> items) {
            // Folders are indexed by Rel. Each file then walks up its path by cutting at the last
            // backslash, adding its size and a count of one to every ancestor found. For example,
            // a 100-byte "a\b\c.txt" adds 100 to both "a\b" and "a".
            var dirs = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
            foreach (var it in items) if (it.IsDir) { it.Size = 0; it.Count = 0; dirs[it.Rel] = it; }
            foreach (var f in items) {
                if (f.IsDir) continue;
                string p = f.Rel;
                int i;
                while ((i = p.LastIndexOf('\\')) > 0) { p = p.Substring(0, i); Item d; if (dirs.TryGetValue(p, out d)) { d.Size += f.Size; d.Count++; } }
            }
            // 同名・同サイズ：何かの重複の確からしい印（中身までは調べない）
            foreach (var g in items.Where(x => !x.IsDir && x.Size > 0)
                                   .GroupBy(x => x.Name.ToLowerInvariant() + "|" + x.Size)) {
                // Files are grouped by lowercased name plus size. Every file in a group of two or
                // more is marked, such as two 512-byte "readme.txt" files in different folders; a
                // lone file is cleared.
                bool any = g.Count() > 1;
                foreach (var x in g) x.Dup = any;
            }
        }

        // Cross-session diff: "rel \t size \t modticks" per line.
        // Annotates each item; returns how many recorded entries no
        // longer exist ("なくなった").
        public static string Snapshot(IList<Item> items) {
            // Writes one tab-separated line per file (folders are left out), ended by '\n';
            // ApplyDiff reads this exact format back.
            var sb = new StringBuilder();
            foreach (var it in items) if (!it.IsDir)
                sb.Append(it.Rel).Append('\t').Append(it.Size).Append('\t').Append(it.Mod.Ticks).Append('\n');
            return sb.ToString();
        }
        /// <summary>
        /// Clears every Diff and returns 0 when there is no earlier snapshot.
        /// </summary>
        public static int ApplyDiff(IList<Item> items, string last) {
            foreach (var it in items) it.Diff = "";
            if (string.IsNullOrEmpty(last)) return 0;
            var prev = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Only lines with exactly three fields are kept, which drops the empty piece after the
            // final newline; a repeated Rel (ignoring case) keeps its last entry.
            foreach (var line in last.Split('\n')) { var p = line.Split('\t'); if (p.Length == 3) prev[p[0]] = p[1] + "\t" + p[2]; }
            int seen = 0;
            foreach (var it in items) {
                if (it.IsDir) continue;
                string old;
                // A file missing from the old snapshot is new. A file that is found counts as
                // seen, and is marked changed when its "size\tticks" text differs.
                if (!prev.TryGetValue(it.Rel, out old)) it.Diff = "新しい";
                else { seen++; if (old != it.Size + "\t" + it.Mod.Ticks) it.Diff = "変わった"; }
            }
            // Old entries that were never seen are files that disappeared; for example, 5 recorded
            // entries with 3 still present gives 2.
            return prev.Count - seen;
        }

        public static string Summary(IList<Item> items, int errors) {
            // Only file sizes are summed, because folder Size already holds the totals from
            // Totals. N0 groups digits using the current culture, and the unopened-folder count is
            // added only when it is positive.
            int f = items.Count(x => !x.IsDir), d = items.Count - f;
            long total = items.Where(x => !x.IsDir).Sum(x => x.Size);
            return "ファイル " + f.ToString("N0") + " 件・フォルダ " + d.ToString("N0") + " 件・合計 " + SizeText(total)
                + (errors > 0 ? "　（開けなかったフォルダ " + errors + "）" : "");
        }

        // Paths carry the \\?\ extended-length prefix; the chrome does not.
        public static string Plain(string p) {
            // "\\?\UNC\server\share" becomes "\\server\share", "\\?\C:\x" becomes "C:\x", and any
            // other path is unchanged.
            if (p.StartsWith(@"\\?\UNC\")) return @"\\" + p.Substring(8);
            if (p.StartsWith(@"\\?\")) return p.Substring(4);
            return p;
        }
        /// <summary>
        /// Does the reverse of Plain: an already prefixed path stays as it is, a UNC path gets
        /// "\\?\UNC\", and anything else gets "\\?\" in front, so it must already be absolute.
        /// </summary>
        public static string Long(string p) {
            if (p.StartsWith(@"\\?\")) return p;
            if (p.StartsWith(@"\\")) return @"\\?\UNC\" + p.Substring(2);
            return @"\\?\" + p;
        }
    }

}
