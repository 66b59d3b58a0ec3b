/*
 * Drives the real window: it creates a small tree and a data folder for snapshots, then starts a
 * scan and pumps messages until the button leaves 中止. The WinForms synchronization context lets
 * Start's code after await run on this thread during Wait. Private controls are fetched by field
 * name through reflection, so renaming a MainForm field breaks these tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace NekoList.Tests {
    // The window as Program starts it, driven through its own controls (needs a display: Xvfb).
    public class WindowTests : IDisposable {
        readonly string root = Path.Combine(Path.GetTempPath(), "nekolist-" + Guid.NewGuid().ToString("N"));
        readonly MainForm form;

        public WindowTests() {
            // big.txt is 2048 bytes, c.txt gets a 2020 date, and .h is hidden.
            ScanTests.Put(root, "a.pdf", "x"); ScanTests.Put(root, @"b/big.txt", new string('x', 2048));
            ScanTests.Put(root, "c.txt", "x"); ScanTests.Put(root, ".h", "x");
            File.SetLastWriteTime(Path.Combine(root, "c.txt"), new DateTime(2020, 1, 1));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", root + "-data");
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            form = new MainForm();
            form.Show();
            form.Start(root);
            Wait();
        }
        void Wait() {
            var watch = Stopwatch.StartNew();
            // Polls until the button shows 読み込み again, with a 30-second limit; DoEvents runs the
            // posted continuation and the timer ticks.
            while (Get<Button>("go").Text == "中止" && watch.Elapsed.TotalSeconds < 30) { Application.DoEvents(); Thread.Sleep(10); }
        }
        public void Dispose() {
            form.Dispose();
            Directory.Delete(root, true);
            Directory.Delete(root + "-data", true);
        }

        T Get<T>(string field) { return (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form); }
        /// <summary>
        /// Depth-first search of the control tree for the first control whose text matches.
        /// </summary>
        Control Find(Control c, string text) { return c.Text == text ? c : c.Controls.Cast<Control>().Select(x => Find(x, text)).FirstOrDefault(x => x != null); }
        /// <summary>
        /// Reading Items[i] of a virtual list raises RetrieveVirtualItem; Text is the first column,
        /// the name.
        /// </summary>
        string[] Names() { var l = Get<ListView>("list"); return Enumerable.Range(0, l.VirtualListSize).Select(i => l.Items[i].Text).ToArray(); }

        [Fact]
        public void StartListsTheFolderInExplorerOrder() {
            // The hidden .h is missing, and folder b comes before its file and before the
            // top-level files.
            Assert.Equal(new[] { "b", "big.txt", "a.pdf", "c.txt" }, Names());
            // 1 + 2048 + 1 = 2050 bytes, shown as 2.00 KB.
            Assert.Equal("ファイル 3 件・フォルダ 1 件・合計 2.00 KB", Get<ToolStripStatusLabel>("status").Text);
        }

        [Fact]
        public void DepthAndHiddenReachTheScan() {
            // Depth 1 lists b without opening it, and the hidden flag adds .h.
            Get<NumericUpDown>("depth").Value = 1;
            Get<CheckBox>("hidden").Checked = true;
            Get<Button>("go").PerformClick();
            Wait();
            Assert.Equal(new[] { "b", ".h", "a.pdf", "c.txt" }, Names());
        }

        [Fact]
        public void FilterNarrowsTheListAndSummary() {
            Get<TextBox>("find").Text = "*.pdf";
            Assert.Equal(new[] { "a.pdf" }, Names());
            // -b equals folder b, so both b and its contents drop out.
            Get<TextBox>("find").Text = "-b";
            Assert.Equal(new[] { "a.pdf", "c.txt" }, Names());
            Get<TextBox>("find").Text = "";
            // 1 KB means at least 1024 bytes, so only the 2048-byte big.txt passes.
            Get<NumericUpDown>("minKb").Value = 1;
            Assert.Equal(new[] { "big.txt" }, Names());
            Get<NumericUpDown>("minKb").Value = 0;
            // Dates after 2021 drop c.txt; b drops as well because folders show only under a
            // filter of bare -words.
            Get<DateTimePicker>("after").Value = new DateTime(2021, 1, 1);
            Get<CheckBox>("useAfter").Checked = true;
            Assert.Equal(new[] { "big.txt", "a.pdf" }, Names());
            Assert.StartsWith("ファイル 2 件・フォルダ 0 件", Get<ToolStripStatusLabel>("status").Text);
        }

        [Fact]
        public void ColumnsCopyAndTreeFollowWhatIsShown() {
            var cols = Get<ToolStripMenuItem>("cols").DropDownItems.Cast<ToolStripMenuItem>().ToList();
            // Leaves only the first column checked, so copy and the list show names alone.
            foreach (var m in cols.Skip(1)) m.Checked = false;
            Assert.Equal(new[] { "名前" }, Get<ListView>("list").Columns.Cast<ColumnHeader>().Select(c => c.Text));
            Get<TextBox>("find").Text = "-b";
            ((Button)Find(form, "コピー")).PerformClick();
            Assert.Equal("名前\r\na.pdf\r\nc.txt\r\n", Clipboard.GetText());
            ((Button)Find(form, "ツリー")).PerformClick();
            // The tree starts with the scanned root path and lists only the filtered rows.
            Assert.Equal(root + "\r\n├─ a.pdf\r\n└─ c.txt\r\n", Clipboard.GetText());
        }
    }
}
