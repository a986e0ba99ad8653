/*
 * These xUnit tests build real temporary folders with files, hard links and a symlink, scan them
 * through ScanTree, and compare the results with sizes read per file through
 * GetCompressedFileSizeW. Run subscribes to Done before starting work and blocks until Done fires,
 * so the asserts see finished totals. Scan wraps Run and requires a full, uncancelled scan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace HogSpot {

    public class ScanTreeTests {
        /// <summary>
        /// link adds a second name for an existing file (a hard link) and symlink creates a
        /// symbolic link. The tests use them to feed the scanner duplicate and linked entries.
        /// </summary>
        [DllImport("libc")] static extern int link(string from, string to);
        [DllImport("libc")] static extern int symlink(string target, string at);

        static string NewDir() {
            // The "N" format gives 32 hex digits with no hyphens, so each test gets a fresh folder
            // of its own.
            string d = Path.Combine(Path.GetTempPath(), "hogspot-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }
        static string Put(string root, string rel, int bytes) {
            string p = Path.Combine(root, rel);
            // Creating the parent first lets rel include subfolders such as "a/b/clip.MP4".
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllBytes(p, new byte[bytes]);
            return p;
        }
        // The size on disk as the stand-in reads it.
        static long OnDisk(string p) {
            uint high;
            uint low = Native.GetCompressedFileSizeW(Native.LongPath(p), out high);
            // The cast comes before the shift so the high word isn't lost in 32-bit arithmetic,
            // and << binds tighter than |. For example, high 1 and low 4096 give 4294971392.
            return (long)high << 32 | low;
        }
        /// <summary>
        /// Rows end in "\r\n", and RemoveEmptyEntries drops the empty piece after the last break.
        /// </summary>
        static string[] Rows(string csv) { return csv.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries); }
        /// <summary>
        /// Find returns null when no child folder has that name.
        /// </summary>
        static Dir Sub(Dir d, string name) { return d.Dirs.Find(c => c.Name == name); }
        // Runs go and waits for Done; returns its two arguments (full scan, cancelled).
        static bool[] Run(ScanTree t, Action go) {
            bool[] r = null;
            ManualResetEvent done = new ManualResetEvent(false);
            Action<bool, bool> h = (full, cancelled) => { r = new[] { full, cancelled }; done.Set(); };
            // The handler is attached before go runs, so a Done raised while go is still running
            // is not missed.
            t.Done += h;
            go();
            // The 20-second limit fails the test instead of letting it hang.
            Assert.True(done.WaitOne(20000));
            // Detaching lets the same tree be run again, for example by Rescan, without a stale
            // handler firing.
            t.Done -= h;
            return r;
        }
        static ScanTree Scan(string root) {
            ScanTree t = new ScanTree(root);
            Assert.Equal(new[] { true, false }, Run(t, t.Start));
            return t;
        }

        [Fact]
        public void MainPrintsTheCsvOfSizesOnDisk() {
            string root = NewDir(), x = Put(root, "a/x.bin", 5000), y = Put(root, "y.txt", 100);
            Func<string, string[]> main = dir => {
                StringWriter o = new StringWriter();
                TextWriter old = Console.Out;
                Console.SetOut(o);
                // Console.Out is restored in finally, so later tests write to the real output even
                // if Main throws.
                try { Program.Main(new[] { dir }); } finally { Console.SetOut(old); }
                return Rows(o.ToString());
            };
            string[] rows = main(root);
            Assert.Equal("Path,Type,Size on disk (bytes),Size on disk (MB),Files,Folders,% of folder", rows[0]);
            // The root row's size is the sum of both files' sizes on disk, and child paths are
            // joined with backslashes.
            Assert.StartsWith(root + ",Folder," + (OnDisk(x) + OnDisk(y)) + ",", rows[1]);
            Assert.Contains(rows, r => r.StartsWith(root + "\\a\\x.bin,File," + OnDisk(x) + ","));
            Assert.Contains(rows, r => r.StartsWith(root + "\\y.txt,File," + OnDisk(y) + ","));
            // A missing folder yields only the header and one zero row, with the path exactly as
            // it was passed.
            Assert.Equal(new[] { rows[0], root + "/nope,Folder,0,0.00,0,0,0.000" }, main(root + "/nope"));
        }

        [Fact]
        public void ScanTotalsEveryLevelAndReportsHardLinkDuplicates() {
            string root = NewDir(), clip = Put(root, "a/b/clip.MP4", 9000), notes = Put(root, "a/notes.txt", 10), bin = Put(root, "bin", 5000);
            link(bin, root + "/a/bin2");
            link(bin, root + "/a/b/bin3");
            // At this point bin has three names (bin, a/bin2, a/b/bin3), and ln links to a.
            symlink(root + "/a", root + "/ln");
            ScanTree t = Scan(root);
            Dir a = Sub(t.Root, "a"), b = Sub(a, "b");
            long c = OnDisk(clip), n = OnDisk(notes), s = OnDisk(bin);
            // Each name is counted at full size at every level: b = clip + bin3, a adds notes and
            // bin2, and the root adds bin.
            Assert.Equal(new long[] { c + s, 2, 0 }, new long[] { b.Size, b.FileCount, b.DirCount });
            Assert.Equal(new long[] { c + n + 2 * s, 4, 1 }, new long[] { a.Size, a.FileCount, a.DirCount });
            Assert.Equal(new long[] { c + n + 3 * s, 5, 2 }, new long[] { t.Root.Size, t.Root.FileCount, t.Root.DirCount });
            // Only a is listed under the root, so the ln link is not counted as a folder.
            Assert.Single(t.Root.Dirs);
            // DupBytes is 2s, the two names beyond the first.
            Assert.Equal(2 * s, t.DupBytes);
            int i = Array.IndexOf(b.FNames, "clip.MP4");
            Assert.Equal(0, b.FCats[i]);
            // The tuple holds the extension in lower case, its bytes, its file count and its
            // category.
            Assert.Equal(Tuple.Create("mp4", c, 1L, (byte)0), t.GetInsights(b).Exts.Find(e => e.Item1 == "mp4"));
            Assert.Equal(Categories.Other, a.FCats[Array.IndexOf(a.FNames, "bin2")]);
        }

        [Fact]
        public void CancelEndsTheScanBeforeTheRootIsRead() {
            string root = NewDir();
            Put(root, "a/x", 10);
            ScanTree t = new ScanTree(root);
            // Cancelling right after Start makes Done report a full, cancelled scan, with the root
            // unread and at size 0.
            Assert.Equal(new[] { true, true }, Run(t, () => { t.Start(); t.Cancel(); }));
            Assert.False(t.Root.Scanned);
            Assert.Equal(0, t.Root.Size);
        }

        [Fact]
        public void BuildViewFoldsSmallItemsAndSortsLargestFirst() {
            string root = NewDir(), dir = Put(root, "d/f", 9000), big = Put(root, "big.bin", 20000);
            long s1 = OnDisk(Put(root, "s1", 1000)), s2 = OnDisk(Put(root, "s2/f", 1000));
            Put(root, "empty.txt", 0);
            Directory.CreateDirectory(root + "/emptydir");
            ScanTree t = Scan(root);
            // With depth 1 and d's size as the threshold, d stays because it is not below the
            // threshold. s1 and s2 fold into one "2 small items" node. The empty file and empty
            // folder appear in neither the list nor the count.
            VNode v = t.BuildView(t.Root, 1, OnDisk(dir));
            Assert.Equal(new[] { "big.bin", "d", "2 small items" }, v.Kids.ConvertAll(k => k.Name).ToArray());
            Assert.Equal(new[] { OnDisk(big), OnDisk(dir), s1 + s2 }, v.Kids.ConvertAll(k => k.Size).ToArray());
            Assert.True(v.Kids[1].IsDir && v.Kids[2].IsOther);
            // At depth 1 the kept folder has no Kids, and depth 2 gives it one.
            Assert.Null(v.Kids[1].Kids);
            Assert.Single(t.BuildView(t.Root, 2, OnDisk(dir)).Kids[1].Kids);
        }

        [Fact]
        public void GetInsightsSumsByCategoryAndRanksLargestFirst() {
            string root = NewDir();
            long a = OnDisk(Put(root, "a.mp4", 30000)), b = OnDisk(Put(root, "sub/b.MP4", 20000));
            long c = OnDisk(Put(root, "c.txt", 5000)), d = OnDisk(Put(root, "sub/d.jpg", 10000));
            ScanTree t = Scan(root);
            Insights ins = t.GetInsights(t.Root);
            // Slot 0 gathers both mp4 files whatever their case, slot 1 the jpg and slot 5 the
            // txt.
            Assert.Equal(new[] { a + b, d, c }, new[] { ins.CatSize[0], ins.CatSize[1], ins.CatSize[5] });
            Assert.Equal(new long[] { 2, 1, 1 }, new[] { ins.CatCount[0], ins.CatCount[1], ins.CatCount[5] });
            Assert.Equal(new[] { "mp4", "jpg", "txt" }, ins.Exts.ConvertAll(e => e.Item1).ToArray());
            Assert.Equal(new[] { "a.mp4", "b.MP4", "d.jpg", "c.txt" }, ins.Largest.ConvertAll(f => f.Name).ToArray());
        }

        [Fact]
        public void SearchFindsNamesAtAnyDepthRankedBySize() {
            string root = NewDir();
            Put(root, "Photos/photo1.jpg", 50000);
            Put(root, "Photos/deep/x/PHOTO2.jpg", 10000);
            Put(root, "other.txt", 90000);
            ScanTree t = Scan(root);
            int total;
            // The match ignores case: Photos, photo1.jpg and PHOTO2.jpg make a total of 3, while
            // other.txt has no match. With a limit of 2, the two largest are returned, and the
            // Photos folder (60000 bytes) comes first.
            List<SearchHit> hits = t.Search(t.Root, "photo", 2, out total);
            Assert.Equal(3, total);
            Assert.Equal(new[] { root + "\\Photos", root + "\\Photos\\photo1.jpg" }, hits.ConvertAll(h => h.Path).ToArray());
            Assert.NotNull(hits[0].Dir);
        }

        [Fact]
        public void AFolderGoneFromDiskIsDeniedOnRescan() {
            string root = NewDir(), f = Put(root, "keep/f", 1000);
            Put(root, "a/gone/g", 1000);
            link(f, root + "/f2");
            ScanTree t = Scan(root);
            Dir a = Sub(t.Root, "a"), gone = Sub(a, "gone");
            Directory.Delete(root + "/a/gone", true);
            // Rescanning a deleted folder reports neither a full nor a cancelled scan, and it
            // records that folder as denied.
            Assert.Equal(new[] { false, false }, Run(t, () => t.Rescan(gone)));
            UnaccountedInfo info = t.GetUnaccounted();
            Assert.Equal(1, t.Errors);
            Assert.Equal(1, info.DeniedCount);
            Assert.Same(gone, info.Denied[0]);
            // The f2 hard link keeps DupBytes equal to f's size.
            Assert.Equal(OnDisk(f), info.DupBytes);
            // Incompleteness spreads up from gone to a and the root, while the sibling keep stays
            // complete.
            Assert.False(t.IsComplete(gone) || t.IsComplete(a) || t.IsComplete(t.Root));
            Assert.True(t.IsComplete(Sub(t.Root, "keep")));
        }

        [Fact]
        public void ExportCsvCutsSmallItemsAndQuotesNames() {
            string tmp = Path.GetTempPath(), name = "=" + Guid.NewGuid().ToString("N") + ",\"q";
            long data = OnDisk(Put(tmp + name, "big/data.bin", 10000000));
            Put(tmp + name, "big/tiny.txt", 100);
            Put(tmp + name, "small/t.txt", 100);
            Environment.CurrentDirectory = tmp;
            // The current directory is set to tmp so the relative name resolves, and the CSV paths
            // stay relative.
            ScanTree t = Scan(name);
            string cell = "\"'" + name.Replace("\"", "\"\"");
            CultureInfo inv = CultureInfo.InvariantCulture;
            string[] rows = Rows(t.ExportCsv(t.Root));
            // Only the header, the root, big and data.bin remain: tiny.txt and small are cut.
            Assert.Equal(4, rows.Length);
            Assert.StartsWith(cell + "\",Folder,", rows[1]);
            Assert.StartsWith(cell + "\\big\",Folder,", rows[2]);
            // A file row leaves Files and Folders empty, and it gives MB to 2 decimals and the
            // share of the root to 3, in invariant culture.
            Assert.Equal(cell + "\\big\\data.bin\",File," + data + "," + (data / 1048576.0).ToString("F2", inv) + ",,," + (data / (double)t.Root.Size * 100).ToString("F3", inv), rows[3]);
            string[] sub = Rows(t.ExportCsv(Sub(t.Root, "big")));
            Assert.Equal(3, sub.Length);
            // Exporting big measures shares against big itself, so its own row is 100.000.
            Assert.EndsWith(",100.000", sub[1]);
            Directory.Delete(tmp + name, true);
        }

        [Fact]
        public void RemoveFileAndRemoveDirTakeSizesOutOfEveryAncestor() {
            string root = NewDir(), f = Put(root, "a/f.bin", 5000), k = Put(root, "a/b/k.txt", 100);
            // h.bin is a second name for f.bin.
            link(f, root + "/a/b/h.bin");
            Directory.CreateDirectory(root + "/a/b/d");
            ScanTree t = Scan(root);
            Dir a = Sub(t.Root, "a"), b = Sub(a, "b"), d = Sub(b, "d");
            Directory.Delete(root + "/a/b/d");
            Run(t, () => t.Rescan(d));
            // Rescanning the deleted d leaves one error, which is cleared only when b, the folder
            // holding d, is removed.
            Assert.Equal(1, t.Errors);
            long fs = OnDisk(f), ks = OnDisk(k);
            // Both calls return 0, yet a still loses fs: before the call it held 2fs+ks, and after
            // it holds fs+ks.
            Assert.Equal(0, t.RemoveFile(a, "f.bin"));
            Assert.Equal(0, t.RemoveFile(a, "nope"));
            Assert.False(t.FileExists(new FileRef { Dir = a, Name = "f.bin" }));
            Assert.Equal(new long[] { fs + ks, 2, 2 }, new long[] { a.Size, a.FileCount, a.DirCount });
            Assert.Equal(new long[] { fs + ks, 2, 3 }, new long[] { t.Root.Size, t.Root.FileCount, t.Root.DirCount });
            // RemoveDir returns b's size and takes its files and both of its folders out of the
            // root.
            Assert.Equal(fs + ks, t.RemoveDir(b));
            Assert.Equal(new long[] { 0, 0, 1 }, new long[] { t.Root.Size, t.Root.FileCount, t.Root.DirCount });
            Assert.Equal(0, t.Errors);
        }

        [Fact]
        public void RescanFindsNewFilesAndIsRefusedDuringAScan() {
            string root = NewDir(), x = Put(root, "a/x", 1000);
            ScanTree t = new ScanTree(root);
            // A Rescan requested while the first scan runs is refused.
            Run(t, () => { t.Start(); Assert.False(t.Rescan(t.Root)); });
            Dir a = Sub(t.Root, "a");
            string n = Put(root, "a/new.bin", 5000);
            // Once idle, Rescan(a) is accepted and ends as a partial, uncancelled scan that adds
            // new.bin to the root totals.
            Assert.Equal(new[] { false, false }, Run(t, () => Assert.True(t.Rescan(a))));
            Assert.Equal(new long[] { OnDisk(x) + OnDisk(n), 2 }, new long[] { t.Root.Size, t.Root.FileCount });
        }

        [Fact]
        public void CategoriesReadExtensions() {
            // ExtOf gives "" when there is no dot, for a leading dot only, and for a trailing dot.
            // Otherwise it gives the last extension in lower case.
            Assert.Equal(new[] { "", "", "", "gz" }, new[] { Categories.ExtOf("README"), Categories.ExtOf(".bashrc"), Categories.ExtOf("file."), Categories.ExtOf("a.tar.GZ") });
            // Of ignores case, and an unknown extension maps to Other.
            Assert.Equal(new byte[] { 0, 3, Categories.Other }, new[] { Categories.Of("Mp4"), Categories.Of("gz"), Categories.Of("xyz") });
        }
    }
}
