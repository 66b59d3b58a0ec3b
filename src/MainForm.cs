using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace NekoList {
    public class MainForm : Form {
        public void Start(string path) { }

        // /csv: every column, no depth limit, hidden files left out.
        public static int Cli(string folder, string csv) {
            var items = Scanner.Scan(folder, 0, false, CancellationToken.None);
            int gone = LoadItems(folder, items);
            try { WriteCsv(csv, items, Logic.COLS.Select(c => c[0]).ToList()); }
            catch (Exception e) { Console.Error.WriteLine(e.Message); return 1; }
            Console.WriteLine(Summary(items, gone));
            return 0;
        }

        // Totals, Explorer order, and the difference from the last scan of the same folder, whose
        // snapshot is then replaced. Returns how many entries are gone since then.
        static int LoadItems(string folder, List<Item> items) {
            Logic.Totals(items);
            items.Sort(Logic.Compare);
            string snap = SnapshotPath(folder);
            int gone = Logic.ApplyDiff(items, File.Exists(snap) ? File.ReadAllText(snap) : null);
            Directory.CreateDirectory(Path.GetDirectoryName(snap));
            File.WriteAllText(snap, Logic.Snapshot(items));
            return gone;
        }
        // One file per folder, named by a hash of its path.
        static string SnapshotPath(string folder) {
            using (var md5 = MD5.Create()) {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(folder.TrimEnd('\\').ToLowerInvariant()));
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "NekoList", BitConverter.ToString(hash).Replace("-", "") + ".txt");
            }
        }
        static string Summary(IList<Item> items, int gone) {
            return Logic.Summary(items, Scanner.Errors) + (gone > 0 ? "　（なくなった " + gone.ToString("N0") + " 件）" : "");
        }
        static void WriteCsv(string path, IList<Item> items, IList<string> keys) {
            File.WriteAllText(path, Logic.ToCsv(items, keys), new UTF8Encoding(true));
        }
    }
}
