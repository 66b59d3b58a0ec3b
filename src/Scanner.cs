/*
 * Walks a folder tree with the Win32 FindFirstFileEx and FindNextFile calls and builds a flat,
 * pre-order list of Items. Paths are opened in extended-length form, while Items store the plain
 * form. Errors and Count are static fields that Scan resets and Walk updates. Cancellation is
 * checked before each folder and between entries, and the list returns whatever was gathered up to
 * that point.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace NekoList {

    public static class Scanner {
        /// <summary>
        /// These are the Windows FILE_ATTRIBUTE bit values; offline and recall-on-access together
        /// mark cloud-only files.
        /// </summary>
        const uint DIR = 0x10;
        const uint HIDDEN = 0x2;
        const uint SYSTEM = 0x4;
        const uint REPARSE = 0x400;
        const uint OFFLINE = 0x1000;
        const uint RECALL = 0x400000;
        /// <summary>
        /// Basic info skips the short 8.3 name, and the large-fetch flag asks for bigger batches
        /// per call.
        /// </summary>
        const int INFO_BASIC = 1;
        const int SEARCH_NAME = 0;
        const int LARGE_FETCH = 2;
        const int ERROR_FILE_NOT_FOUND = 2, ERROR_PATH_NOT_FOUND = 3;

        /// <summary>
        /// Counts folders that could not be opened during the latest scan; Count is the number of
        /// entries listed so far.
        /// </summary>
        public static int Errors;
        public static int Count;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WIN32_FIND_DATA {
            public uint attr;
            public uint createdLow, createdHigh;
            public uint accessedLow, accessedHigh;
            public uint writtenLow, writtenHigh;
            public uint sizeHigh, sizeLow;
            public uint reserved0, reserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string name;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)] public string alt;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr FindFirstFileEx(string path, int level, out WIN32_FIND_DATA d, int op, IntPtr f, int flags);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern bool FindNextFile(IntPtr h, out WIN32_FIND_DATA d);
        [DllImport("kernel32.dll")]
        static extern bool FindClose(IntPtr h);

        /// <summary>
        /// Joins the two FILETIME halves; a zero time, or one DateTime cannot represent, becomes
        /// MinValue.
        /// </summary>
        static DateTime Time(uint hi, uint lo) {
            long t = (long)hi << 32 | lo;
            if (t <= 0) return DateTime.MinValue;
            try { return DateTime.FromFileTimeUtc(t).ToLocalTime(); }
            catch (ArgumentOutOfRangeException) { return DateTime.MinValue; }
        }

        public static List<Item> Scan(string root, int maxDepth, bool hidden, CancellationToken cancel) {
            Errors = 0;
            Count = 0;
            var list = new List<Item>();
            // Trailing backslashes are removed, but a bare drive such as "C:" gets its backslash
            // back so it still names the drive's root. Depth starts at 1.
            root = root.TrimEnd('\\');
            if (root.EndsWith(":")) root += "\\";
            Walk(Logic.Long(root), "", 1, maxDepth, hidden, list, cancel);
            return list;
        }

        // Each folder's own entries first, then its subfolders (pre-order).
        // Reparse points are listed but not entered.
        static void Walk(string dir, string rel, int depth, int maxDepth, bool hidden, List<Item> list, CancellationToken cancel) {
            if (cancel.IsCancellationRequested) return;
            WIN32_FIND_DATA d;
            var subs = new List<Item>();
            IntPtr h = FindFirstFileEx(dir.TrimEnd('\\') + "\\*", INFO_BASIC, out d, SEARCH_NAME, IntPtr.Zero, LARGE_FETCH);
            if (h == new IntPtr(-1)) {
                int err = Marshal.GetLastWin32Error();
                // When the root itself does not exist, no error is counted; any failure on a
                // subfolder, such as access denied, is counted.
                if (depth > 1 || err != ERROR_FILE_NOT_FOUND && err != ERROR_PATH_NOT_FOUND) Errors++;
                return;
            }
            try {
                do {
                    if (string.IsNullOrEmpty(d.name) || d.name == "." || d.name == "..") continue;
                    // Skipping a hidden or system folder also skips everything under it.
                    if (!hidden && (d.attr & (HIDDEN | SYSTEM)) != 0) continue;
                    string full = dir.TrimEnd('\\') + "\\" + d.name;
                    bool isDir = (d.attr & DIR) != 0;
                    // Size is joined from its two 32-bit halves, and folders keep 0 until Totals
                    // fills them in.
                    var it = new Item {
                        Full = Logic.Plain(full),
                        Name = d.name,
                        Rel = rel.Length == 0 ? d.name : rel + "\\" + d.name,
                        IsDir = isDir,
                        Depth = depth,
                        Cloud = !isDir && (d.attr & (OFFLINE | RECALL)) != 0,
                        Size = isDir ? 0 : (long)((ulong)d.sizeHigh << 32 | d.sizeLow),
                        Mod = Time(d.writtenHigh, d.writtenLow),
                        Created = Time(d.createdHigh, d.createdLow),
                    };
                    list.Add(it);
                    Count++;
                    if (isDir && (d.attr & REPARSE) == 0) subs.Add(it);
                } while (FindNextFile(h, out d) && !cancel.IsCancellationRequested);
            } finally {
                FindClose(h);
            }
            // Subfolders are entered only after the find handle is closed, so open handles do not
            // pile up with depth. A maxDepth of 0 means no limit, and 1 lists only the root's
            // contents.
            if (maxDepth == 0 || depth < maxDepth)
                foreach (var s in subs)
                    Walk(Logic.Long(s.Full), s.Rel, depth + 1, maxDepth, hidden, list, cancel);
        }
    }

}
