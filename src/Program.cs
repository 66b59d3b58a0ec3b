using System;
using System.Windows.Forms;

namespace NekoList {
    static class Program {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr v);
        // Free paged memory.  Working set tracks what we've touched;
        // after a one-shot walk that memory is ours to return.
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool SetProcessWorkingSetSize(IntPtr p, IntPtr min, IntPtr max);
        /// <summary>
        /// Collects first so freed managed memory is released before the working set is trimmed;
        /// passing -1 for both sizes asks Windows to page out as much as it can. Any failure is
        /// ignored because trimming is optional.
        /// </summary>
        public static void Trim() {
            try {
                GC.Collect();
                SetProcessWorkingSetSize(System.Diagnostics.Process.GetCurrentProcess().Handle,
                    new IntPtr(-1), new IntPtr(-1));
            } catch (Exception) { }
        }
        // /csv <folder> <output.csv>  — scan and exit without a window.
        [STAThread]
        static void Main(string[] args) {
            // Per-monitor DPI: without this the form asks for a fixed
            // pixel size, Windows bitmap-scales the whole window, and
            // text comes out blurry on every 4K display.  Must run
            // before anything creates a window.
            try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch (Exception) { }
            int ci = Array.FindIndex(args, a => a.Equals("/csv", StringComparison.OrdinalIgnoreCase));
            if (ci >= 0 && ci + 2 < args.Length)
                Environment.Exit(MainForm.Cli(args[ci + 1], args[ci + 2]));
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var f = new MainForm();
            if (args.Length > 0) {
                string p = System.IO.Directory.Exists(args[0]) ? args[0]
                         : System.IO.File.Exists(args[0]) ? System.IO.Path.GetDirectoryName(args[0]) : null;
                // Starting from Shown and then BeginInvoke lets the window appear and paint before
                // the scan starts. A file path opens its containing folder.
                if (p != null) f.Shown += (s, e) => { f.BeginInvoke(new Action(() => f.Start(p))); };
            }
            Application.Run(f);
        }
    }
}
