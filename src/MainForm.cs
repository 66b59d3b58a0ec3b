/*
 * Scans a folder tree in the background and lists every entry in a window, narrowed by a filter
 * bar and shown in a virtual-mode list. A finished scan goes through LoadItems, which totals,
 * sorts and diffs the items against the folder's previous snapshot and then saves a new one, and
 * lands in all. Refilter copies the matching items of all into shown, and Rebuild derives the
 * columns and cell functions from shown and the checked column menu entries. The list then asks
 * for rows one by one out of shown. Cli runs the same LoadItems path without a window and writes
 * every column to CSV.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NekoList {
    public class MainForm : Form {
        readonly TextBox pathBox = new TextBox { Width = 420 };
        readonly Button go;
        readonly NumericUpDown depth = new NumericUpDown { Maximum = 999, Width = 60 };
        readonly CheckBox hidden = new CheckBox { Text = "隠しファイルも", AutoSize = true, Anchor = AnchorStyles.Left };
        readonly TextBox find = new TextBox { Width = 220 };
        // Unchecked: no date.
        readonly CheckBox useAfter = new CheckBox { Text = "この日以降", AutoSize = true, Anchor = AnchorStyles.Left };
        readonly DateTimePicker after = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 120 };
        readonly NumericUpDown minKb = new NumericUpDown { Maximum = int.MaxValue, Width = 100 };
        readonly ListView list = new ListView { Dock = DockStyle.Fill, View = View.Details, VirtualMode = true, FullRowSelect = true };
        readonly ToolStripMenuItem cols = new ToolStripMenuItem("列");
        readonly ToolStripStatusLabel status = new ToolStripStatusLabel();
        /// <summary>
        /// Non-null only while a scan runs, which is how the go button tells a cancel click from a
        /// start click.
        /// </summary>
        CancellationTokenSource cts;
        /// <summary>
        /// all holds the whole last scan; shown is the filtered subset that the virtual list
        /// indexes into, so its count must match VirtualListSize.
        /// </summary>
        List<Item> all = new List<Item>(), shown = new List<Item>();
        /// <summary>
        /// Column header paired with the function that renders that column for one item; built by
        /// Logic.Expand and kept in the same order as the list's columns.
        /// </summary>
        List<KeyValuePair<string, Func<Item, string>>> cells = new List<KeyValuePair<string, Func<Item, string>>>();
        /// <summary>
        /// Folder of the last finished scan, used as the first line of the copied tree.
        /// </summary>
        string root = "";
        /// <summary>
        /// Number of entries missing since the previous snapshot, kept so each Refilter can repeat
        /// it in the status line.
        /// </summary>
        int gone;

        public MainForm() {
            Text = "NekoList";
            Size = new Size(1100, 700);
            foreach (var c in Logic.COLS) {
                // Tag keeps the column key c[0] that Keys returns; unchecking an entry only
                // rebuilds the columns, it never rescans.
                var m = new ToolStripMenuItem(c[1]) { Tag = c[0], Checked = true, CheckOnClick = true };
                m.CheckedChanged += (s, e) => Rebuild();
                cols.DropDownItems.Add(m);
            }
            var menu = new MenuStrip();
            menu.Items.Add(cols);
            // 中止 while a scan runs: the same button cancels it.
            go = Button("読み込み", (s, e) => { if (cts != null) cts.Cancel(); else Start(pathBox.Text); });
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            bar.Controls.AddRange(new Control[] {
                pathBox, Button("参照…", (s, e) => Browse()), go, Label("階層"), depth, hidden,
                Label("絞り込み"), find, useAfter, after, Label("最小サイズ (KB)"), minKb,
                Button("CSV保存", (s, e) => SaveCsv()),
                Button("コピー", (s, e) => Clipboard.SetText(Logic.ToTsv(shown, Keys()))),
                Button("ツリー", (s, e) => Clipboard.SetText(Logic.Tree(root, shown))),
            });
            // Breaks the flow after the hidden checkbox, so the filter and export controls start a
            // second row.
            bar.SetFlowBreak(hidden, true);
            var strip = new StatusStrip();
            strip.Items.Add(status);
            // Docking runs from the last control to the first, so the list fills what is left.
            Controls.AddRange(new Control[] { list, bar, strip, menu });
            MainMenuStrip = menu;
            find.TextChanged += (s, e) => Refilter();
            useAfter.CheckedChanged += (s, e) => Refilter();
            after.ValueChanged += (s, e) => Refilter();
            minKb.ValueChanged += (s, e) => Refilter();
            // Builds each row on demand from the cells functions, so the row's values line up with
            // the headers Rebuild added.
            list.RetrieveVirtualItem += (s, e) => { var it = shown[e.ItemIndex]; e.Item = new ListViewItem(cells.Select(c => c.Value(it)).ToArray()); };
            // Runs once with an empty shown so the headers appear before any scan.
            Rebuild();
        }
        static Label Label(string text) { return new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left }; }
        static Button Button(string text, EventHandler click) { var b = new Button { Text = text, AutoSize = true }; b.Click += click; return b; }

        // Scans off the UI thread; the status line counts what is found until it ends.
        public async void Start(string path) {
            pathBox.Text = path;
            // Depth and hidden flag are read here on the UI thread, because the worker lambda must
            // not touch controls.
            int max = (int)depth.Value;
            bool hid = hidden.Checked;
            // Set before the label changes, so a click on 中止 from here on reaches Cancel.
            cts = new CancellationTokenSource();
            var token = cts.Token;
            go.Text = "中止";
            // A Forms timer ticks on the UI thread, so it can write the status label while the
            // worker runs.
            var tick = new System.Windows.Forms.Timer { Interval = 200 };
            tick.Tick += (s, e) => status.Text = "読み込み中… " + Scanner.Count.ToString("N0") + " 件";
            tick.Start();
            int n = 0;
            // Both the scan and LoadItems (sorting, snapshot read and write) run on the worker; n
            // is assigned inside the task, before it completes, so it is readable once the await
            // returns.
            var items = await Task.Run(() => { var l = Scanner.Scan(path, max, hid, token); n = LoadItems(path, l); return l; });
            tick.Dispose();
            // Clearing cts makes the next click start a scan again.
            cts = null;
            go.Text = "読み込み";
            Program.Trim();
            root = path;
            all = items;
            gone = n;
            // The new items go through the current filter settings at once.
            Refilter();
        }
        void Browse() {
            using (var d = new FolderBrowserDialog { SelectedPath = pathBox.Text })
                if (d.ShowDialog(this) == DialogResult.OK) pathBox.Text = d.SelectedPath;
        }
        void SaveCsv() {
            using (var d = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "NekoList.csv" })
                if (d.ShowDialog(this) == DialogResult.OK) WriteCsv(d.FileName, shown, Keys());
        }

        // The checked entries of 列, in COLS order.
        List<string> Keys() { return cols.DropDownItems.Cast<ToolStripMenuItem>().Where(m => m.Checked).Select(m => (string)m.Tag).ToList(); }
        void Refilter() {
            // Turns the search text into a Filter; the date and size limits are added on top.
            var f = Logic.Parse(find.Text);
            // Only the date part is kept, so the whole chosen day counts: a file dated that day
            // passes the filter.
            if (useAfter.Checked) f.After = after.Value.Date;
            // Cast to long before multiplying, because minKb can reach int.MaxValue; 1 KB becomes
            // 1024 bytes.
            f.MinSize = (long)minKb.Value * 1024;
            shown = all.Where(it => Logic.Match(it, f)).ToList();
            Rebuild();
            status.Text = Summary(shown, gone);
        }
        void Rebuild() {
            cells = Logic.Expand(shown, Keys());
            list.BeginUpdate();
            // The row count is dropped before the columns change and restored after, so no row is
            // fetched with old cells against new columns.
            list.VirtualListSize = 0;
            list.Columns.Clear();
            foreach (var c in cells) list.Columns.Add(c.Key, 120);
            list.VirtualListSize = shown.Count;
            list.EndUpdate();
        }

        // /csv: every column, no depth limit, hidden files left out.
        public static int Cli(string folder, string csv) {
            // A depth of 0 means no limit.
            var items = Scanner.Scan(folder, 0, false, CancellationToken.None);
            int gone = LoadItems(folder, items);
            // A failed write returns exit code 1 with the message on stderr; on success the
            // summary goes to stdout.
            try { WriteCsv(csv, items, Logic.COLS.Select(c => c[0]).ToList()); }
            catch (Exception e) { Console.Error.WriteLine(e.Message); return 1; }
            Console.WriteLine(Summary(items, gone));
            return 0;
        }

        // Totals, Explorer order, and the difference from the last scan of the same folder, whose
        // snapshot is then replaced. Returns how many entries are gone since then.
        static int LoadItems(string folder, List<Item> items) {
            // Totals come before Sort and the diff reads the old snapshot before it is
            // overwritten; with no snapshot file, null is passed and nothing counts as gone.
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
                // Trailing backslashes are trimmed and case is folded, so "C:\Data\" and "c:\data"
                // share one snapshot file; the 16-byte hash becomes 32 hex characters.
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(folder.TrimEnd('\\').ToLowerInvariant()));
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "NekoList", BitConverter.ToString(hash).Replace("-", "") + ".txt");
            }
        }
        static string Summary(IList<Item> items, int gone) {
            // The gone note is added only when gone is above zero.
            return Logic.Summary(items, Scanner.Errors) + (gone > 0 ? "　（なくなった " + gone.ToString("N0") + " 件）" : "");
        }
        static void WriteCsv(string path, IList<Item> items, IList<string> keys) {
            // UTF8Encoding(true) writes a byte order mark ahead of the text.
            File.WriteAllText(path, Logic.ToCsv(items, keys), new UTF8Encoding(true));
        }
    }
}
