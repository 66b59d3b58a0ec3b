/*
 * Unit tests that pin down Logic's rules for parsing and matching the filter text, the date and
 * size limits, escaping of spreadsheet cells, CSV quoting, TSV flattening and tree drawing, all on
 * items built in memory by It.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace NekoList.Tests {
    public class LogicTests {
        static Item It(string rel, long size = 10, bool dir = false) {
            // Name is the text after the last backslash; Mod is fixed at 2024-05-01, so the After
            // checks fall on each side of it.
            return new Item { Rel = rel, Name = rel.Substring(rel.LastIndexOf('\\') + 1), Size = size, IsDir = dir, Mod = new DateTime(2024, 5, 1) };
        }

        [Fact]
        public void ParseAndMatch() {
            // Matching is case-insensitive: "report" finds Report.doc.
            Assert.True(Logic.Match(It("Report.doc"), Logic.Parse("report")));
            Assert.False(Logic.Match(It("notes.doc"), Logic.Parse("report")));
            Assert.True(Logic.Match(It("scan.pdf"), Logic.Parse("pdf")));
            // -word: in the name, or equal to a folder of the path
            Assert.False(Logic.Match(It("my-draft.txt"), Logic.Parse("-draft")));
            Assert.False(Logic.Match(It(@"draft\a.txt"), Logic.Parse("-draft")));
            Assert.True(Logic.Match(It(@"drafts\a.txt"), Logic.Parse("-draft")));
            // ".PDF" and "*.pdf" both mean the extension, so "pdf.txt" fails.
            foreach (var ext in new[] { ".PDF", "*.pdf" }) {
                Assert.True(Logic.Match(It("a.pdf"), Logic.Parse(ext)));
                Assert.False(Logic.Match(It("pdf.txt"), Logic.Parse(ext)));
            }
            var after = new Filter { After = new DateTime(2024, 6, 1) };
            Assert.False(Logic.Match(It("a.txt"), after));
            // After is inclusive: the same day passes; MinSize is inclusive too, so 1024 passes
            // and 1023 fails.
            after.After = new DateTime(2024, 5, 1);
            Assert.True(Logic.Match(It("a.txt"), after));
            Assert.False(Logic.Match(It("a.txt", 1023), new Filter { MinSize = 1024 }));
            Assert.True(Logic.Match(It("a.txt", 1024), new Filter { MinSize = 1024 }));
            // folders only when the filter has nothing but -words
            Assert.True(Logic.Match(It("docs", 0, true), Logic.Parse("-draft")));
            Assert.False(Logic.Match(It("docs", 0, true), Logic.Parse("docs")));
        }

        [Fact]
        public void SafeAndCsvCell() {
            // A leading =, +, - or @ gets an apostrophe in text columns, while the size and link
            // columns keep their values.
            foreach (var s in new[] { "=1+1", "+a", "-a", "@a" }) Assert.Equal("'" + s, Logic.Safe(s, "name"));
            Assert.Equal("-5", Logic.Safe("-5", "size"));
            Assert.Equal("=HYPERLINK(\"x\")", Logic.Safe("=HYPERLINK(\"x\")", "link"));
            Assert.Equal("plain", Logic.CsvCell("plain"));
            Assert.Equal("\"a,b\"", Logic.CsvCell("a,b"));
            Assert.Equal("\"say \"\"hi\"\"\"", Logic.CsvCell("say \"hi\""));
            Assert.Equal("\"a\r\nb\"", Logic.CsvCell("a\r\nb"));
        }

        [Fact]
        public void TsvTurnsTabsAndLineBreaksIntoSpaces() {
            Assert.Equal("名前\t大きさ（バイト）\r\na b c d\t7\r\n",
                Logic.ToTsv(new List<Item> { It("a\tb\rc\nd", 7) }, new[] { "name", "size" }));
        }

        [Fact]
        public void TreeDrawsBranchesAndLastChild() {
            var items = new List<Item> { It("a", 0, true), It(@"a\x.txt"), It(@"a\y.txt"), It("b.txt") };
            // Folders end in a backslash; a non-last parent continues with "│ ", and the last
            // child of each level uses "└─".
            Assert.Equal("root\r\n├─ a\\\r\n│ ├─ x.txt\r\n│ └─ y.txt\r\n└─ b.txt\r\n", Logic.Tree("root", items));
        }
    }
}
