/*
 * Item holds one scanned file or folder, filled in by Scanner and later annotated by Logic; Filter
 * holds parsed search criteria.
 */
using System;
using System.Collections.Generic;

namespace NekoList {
    public class Item {
        public string Full;     // C:\folder\name
        public string Rel;      // folder\name
        public string Name;
        /// <summary>
        /// Gives the lowercased text after the last dot; a leading dot only (".gitignore"), no dot,
        /// or a folder gives "".
        /// </summary>
        public string Ext { get { return IsDir ? "" : (Name.LastIndexOf('.') > 0 ? Name.Substring(Name.LastIndexOf('.') + 1).ToLowerInvariant() : ""); } }
        /// <summary>
        /// Returns Rel up to its last backslash, or "" for top-level entries; Tree matches this
        /// against a parent's Rel.
        /// </summary>
        public string Folder { get { int p = Rel.LastIndexOf('\\'); return p < 0 ? "" : Rel.Substring(0, p); } }
        public bool IsDir;
        public bool Cloud;      // クラウドにだけあって、ローカルに実体がない
        public bool Dup;        // 同名・同サイズが複数ある
        public long Size;
        public DateTime Mod;
        public DateTime Created;
        public int Depth;
        public int Count;       // フォルダ配下のファイル数
        public string Diff = ""; // 「前回との違い（新しい/変わった/なくなった）」
    }

    public class Filter {
        public DateTime? After;
        public long MinSize;
        /// <summary>
        /// True only when nothing is set; a MinSize of zero or below counts as unset.
        /// </summary>
        public bool IsEmpty { get { return Exts.Count == 0 && Words.Count == 0 && NotWords.Count == 0 && !After.HasValue && MinSize <= 0; } }
        public List<string> Exts = new List<string>();
        public List<string> Words = new List<string>();
        public List<string> NotWords = new List<string>();
    }

}
