using System;
using System.IO;
using System.Threading;

namespace HogSpot {

    static class Program {
        // Scans the folder named by the first argument (the current folder when none is given)
        // and writes the CSV export to standard output. Ctrl+C cancels the scan.
        public static void Main(string[] args) {
            ScanTree tree = new ScanTree(Path.GetFullPath(args.Length > 0 ? args[0] : "."));
            ManualResetEvent done = new ManualResetEvent(false);
            tree.Done += (full, cancelled) => done.Set();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; tree.Cancel(); };
            tree.Start();
            done.WaitOne();
            Console.Out.Write(tree.ExportCsv(tree.Root));
        }
    }
}
