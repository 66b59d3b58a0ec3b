/*
 * Builds real folder trees in a fresh temp directory for each test instance and checks scanning
 * and CSV export against them. Export runs the built assembly under mono with /csv, with
 * XDG_DATA_HOME pointed at a separate data folder so the snapshot lands there. It then checks the
 * exit code and the UTF-8 byte order mark and returns the data rows split on commas. Dispose
 * removes both folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace NekoList.Tests {
    public class ScanTests : IDisposable {
        readonly string root = Path.Combine(Path.GetTempPath(), "nekolist-" + Guid.NewGuid().ToString("N"));
        string Data { get { return root + "-data"; } }

        internal static void Put(string root, string rel, string text) {
            string p = Path.Combine(root, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, text);
        }
        public void Dispose() {
            Directory.Delete(root, true);
            if (Directory.Exists(Data)) Directory.Delete(Data, true);
        }

        string[][] Export(string csv, out string stdout) {
            // The executable is the assembly that contains Logic, so the test exercises the same
            // Cli path as the program.
            var psi = new ProcessStartInfo("mono", "\"" + typeof(Logic).Assembly.Location + "\" /csv \"" + root + "\" \"" + csv + "\"") {
                UseShellExecute = false, RedirectStandardOutput = true,
            };
            psi.EnvironmentVariables["XDG_DATA_HOME"] = Data;
            using (var p = Process.Start(psi)) {
                stdout = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(csv).Take(3));
            // The header is skipped, and a plain split on commas works only because these test
            // names hold no commas or quotes.
            return File.ReadAllLines(csv).Skip(1).Select(l => l.Split(',')).ToArray();
        }

        [Fact]
        public void CsvExportListsTotalsDuplicatesAndChanges() {
            // 2.txt and 10.txt check number-aware ordering; the two same.txt files share content
            // "abc" and so are both flagged 重複; sub holds 4 + 3 bytes.
            Put(root, "10.txt", "1"); Put(root, "2.txt", "1"); Put(root, @"b/same.txt", "abc");
            Put(root, @"sub/a.txt", "abcd"); Put(root, @"sub/zz/same.txt", "abc");
            Directory.CreateDirectory(Data);
            string csv = Path.Combine(Data, "out.csv"), stdout;
            var rows = Export(csv, out stdout);
            // name 0, folder 1, size 3, count 12, dup 13, diff 14
            Assert.Equal(new[] { "b", @"b\same.txt", "sub", @"sub\zz", @"sub\zz\same.txt", @"sub\a.txt", "2.txt", "10.txt" },
                rows.Select(r => r[1].Length == 0 ? r[0] : r[1] + "\\" + r[0]));
            var sub = rows[2];
            // sub totals 7 bytes over two files.
            Assert.Equal(new[] { "7", "2" }, new[] { sub[3], sub[12] });
            Assert.Equal(new[] { "", "重複", "", "", "重複", "", "", "" }, rows.Select(r => r[13]));
            // The first export has no earlier snapshot, so nothing is reported gone.
            Assert.DoesNotContain("なくなった", stdout);

            // The second run sees one new file, 2.txt grown from 1 to 2 bytes, and 10.txt deleted,
            // which makes one entry gone.
            Put(root, "new.txt", "n"); Put(root, "2.txt", "22"); File.Delete(Path.Combine(root, "10.txt"));
            rows = Export(csv, out stdout);
            Assert.Equal("変わった", rows.Single(r => r[0] == "2.txt")[14]);
            Assert.Equal("新しい", rows.Single(r => r[0] == "new.txt")[14]);
            Assert.Contains("なくなった 1 件", stdout);
        }

        [Fact]
        public void DepthLimitListsButDoesNotOpen() {
            Put(root, @"sub/inner/deep.txt", "x"); Put(root, "top.txt", "x");
            // Depth 2 lists sub and sub\inner but does not open inner, so deep.txt is absent; Rel
            // uses backslashes here too.
            var rels = Scanner.Scan(root, 2, false, CancellationToken.None).Select(i => i.Rel).OrderBy(r => r);
            Assert.Equal(new[] { "sub", @"sub\inner", "top.txt" }, rels);
        }

        [Fact]
        public void HiddenFilesOnlyWhenAskedFor() {
            // A name starting with a dot counts as hidden in this run.
            Put(root, ".hidden", "x"); Put(root, "shown.txt", "x");
            Assert.Equal(new[] { "shown.txt" }, Scanner.Scan(root, 0, false, CancellationToken.None).Select(i => i.Name));
            Assert.Equal(2, Scanner.Scan(root, 0, true, CancellationToken.None).Count);
        }
    }
}
