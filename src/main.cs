/*
 * Scans a directory tree on many threads and keeps an in-memory model of it, then answers queries
 * from that model. Worker threads list each folder through NtQueryDirectoryFile, store its files
 * as parallel arrays on a Dir node, and add the folder's byte, file and folder counts to every
 * ancestor. Reads and edits of the tree all go through ScanTree under its Sync lock. Those include
 * size-pruned view trees, per-category and per-extension statistics, name search, CSV export and
 * removal of files or folders. File ids seen more than once are counted, so the bytes that would
 * be summed twice can be reported and removed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Management;
using Microsoft.Win32.SafeHandles;

namespace HogSpot {

    /// <summary>
    /// Keys and Labels are parallel arrays indexed by the category byte that Of returns, and Other
    /// is the index of the last entry.
    /// </summary>
    static class Categories {
        public static readonly string[] Keys   = { "video","image","audio","archive","code","document","executable","data","other" };
        public static readonly string[] Labels = { "Video","Images","Audio","Archives","Code","Documents","Programs","Data / cache","Other" };
        public const byte Other = 8;
        static readonly Dictionary<string, byte> Map = new Dictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        static Categories() {
            string[] groups = {
                "mp4 mkv avi mov wmv flv webm m4v mpg mpeg m2ts ts vob 3gp ogv",
                "jpg jpeg png gif bmp tif tiff webp heic heif raw cr2 cr3 nef arw dng psd svg ico avif jxl exr hdr",
                "mp3 wav flac aac ogg oga m4a wma opus aiff alac mid midi",
                "zip rar 7z tar gz tgz bz2 xz zst lz4 cab iso img vhd vhdx vmdk qcow2 wim esd dmg pak",
                "js mjs cjs ts tsx jsx py pyc rb go rs c h cpp hpp cc cs java kt swift php lua sh ps1 bat cmd json yaml yml toml xml html htm css scss less sql map wasm ipynb",
                "pdf doc docx xls xlsx ppt pptx odt ods odp rtf txt md csv epub mobi tex log",
                "exe dll sys msi msix appx so dylib bin com drv ocx efi node lib a o obj pdb",
                "db sqlite sqlite3 mdb accdb dat cache tmp bak old dmp hprof etl evtx pst ost edb ldf mdf blob idx pack"
            };
            // The group index becomes the category byte, so the group order must match Keys. An
            // extension listed in two groups keeps the first one: "ts" is in both the video and
            // code lists and maps to 0.
            for (byte c = 0; c < groups.Length; c++)
                foreach (string e in groups[c].Split(' '))
                    if (!Map.ContainsKey(e)) Map[e] = c;
        }
        /// <summary>
        /// Returns the text after the last dot, lowercased, or "" when there is no dot, the dot is
        /// the first character, or the dot is last. "Movie.MP4" gives "mp4", "a.tar.gz" gives "gz"
        /// and ".gitignore" gives "".
        /// </summary>
        public static string ExtOf(string name) {
            int i = name.LastIndexOf('.');
            return i > 0 && i < name.Length - 1 ? name.Substring(i + 1).ToLowerInvariant() : "";
        }
        /// <summary>
        /// An empty or unlisted extension falls into Other.
        /// </summary>
        public static byte Of(string ext) {
            return ext.Length > 0 && Map.TryGetValue(ext, out byte c) ? c : Other;
        }
    }

    /// <summary>
    /// One folder. Its own files live in FNames, FSizes, FIds, FCats and FExts, which share one
    /// index and are null when the folder has no files. Size, FileCount and DirCount cover the
    /// whole subtree and are kept by ScanTree.AddTotals. The root's Name holds the full root path,
    /// and every other node holds only its own name.
    /// </summary>
    sealed class Dir {
        static int nextId;
        /// <summary>
        /// Interlocked because worker threads create Dir nodes concurrently; the id keeps a node's
        /// VNode keys and link lookups distinct even when names repeat.
        /// </summary>
        public readonly int Id = Interlocked.Increment(ref nextId);
        public string Name;
        public Dir Parent;
        public long Size;
        public int FileCount, DirCount;
        public List<Dir> Dirs = new List<Dir>(0);
        public string[] FNames;
        public long[] FSizes;
        public long[] FIds;
        public byte[] FCats;
        public ushort[] FExts;
        public bool Denied, Scanned, Removed;
        public int Errs;
        /// <summary>
        /// Rebuilds the path on every call by walking up the Parent chain, so the cost grows with
        /// depth.
        /// </summary>
        public string FullPath() {
            if (Parent == null) return Name;
            List<string> parts = new List<string>();
            for (Dir d = this; d != null; d = d.Parent) parts.Add(d.Name);
            parts.Reverse();
            string p = parts[0];
            for (int i = 1; i < parts.Count; i++) p = Join(p, parts[i]);
            return p;
        }
        /// <summary>
        /// Skips the separator when the left side already ends with one, so "C:\" and "Users" give
        /// "C:\Users" rather than a doubled backslash.
        /// </summary>
        public static string Join(string a, string b) { return a.EndsWith("\\") ? a + b : a + "\\" + b; }
    }

    /// <summary>
    /// Identifies a file by its folder and name rather than by array index, because RemoveFile
    /// rebuilds the arrays and shifts indexes; Path is recomputed on every read.
    /// </summary>
    sealed class FileRef {
        public Dir Dir;
        public string Name;
        public long Size;
        public byte Cat;
        public string Path { get { return HogSpot.Dir.Join(Dir.FullPath(), Name); } }
    }

    /// <summary>
    /// A node of a view tree. It is a folder when IsDir is set, a "small items" aggregate when
    /// IsOther is set, free space when IsFree is set, and a file when none of the three is set.
    /// </summary>
    sealed class VNode {
        public string Name;
        public long Size;
        public Dir Dir;
        public Dir Owner;
        public bool IsDir, IsOther, IsFree, IsUnacc;
        public string Part;
        public byte Cat;
        public int Files, Dirs;
        public int OtherCount;
        public bool Denied, Pending;
        public List<VNode> Kids;
        string key;
        /// <summary>
        /// Computed once and cached. Folders key by Dir id, aggregates by owner id, and files by
        /// owner id plus name, so a file "a.txt" in Dir 7 gets "f7/a.txt".
        /// </summary>
        public string Key {
            get {
                if (key != null) return key;
                return key = MakeKey();
            }
        }
        string MakeKey() {
            if (IsDir) return "d" + Dir.Id;
            if (IsOther) return "o" + Owner.Id;
            // Free nodes key as "free", or as "unacc" with ":" and Part appended when IsUnacc is
            // set and Part is present.
            if (IsFree) return IsUnacc ? "unacc" + (Part != null ? ":" + Part : "") : "free";
            return FileKey(Owner, Name);
        }
        public static string FileKey(Dir owner, string name) { return "f" + owner.Id + "/" + name; }
        public bool IsFile { get { return !IsDir && !IsOther && !IsFree; } }
        public long LabelSize = -1;
    }

    /// <summary>
    /// CatSize and CatCount are indexed by category byte. Exts tuples hold extension, total bytes,
    /// file count and category. Largest is ordered by descending size.
    /// </summary>
    sealed class Insights {
        public long[] CatSize = new long[Categories.Keys.Length], CatCount = new long[Categories.Keys.Length];
        public List<Tuple<string, long, long, byte>> Exts = new List<Tuple<string, long, long, byte>>();
        public List<FileRef> Largest = new List<FileRef>();
    }

    sealed class SearchHit {
        public Dir Dir;
        public FileRef File;
        public long Size;
        public string Name;
        public string Path;
    }

    /// <summary>
    /// DeniedCount is the full count of denied folders, while the Denied list is cut to the first
    /// 500 by path.
    /// </summary>
    sealed class UnaccountedInfo {
        public int DeniedCount;
        public List<Dir> Denied = new List<Dir>();
        public long DupBytes;
        public long? Shadow;
        public bool Elevated, Network;
    }

    /// <summary>
    /// Keeps at most limit items in descending key order. Callers test Wants before building an
    /// item, so items too small to enter are never allocated.
    /// </summary>
    sealed class TopK<T> {
        readonly int limit;
        public readonly List<KeyValuePair<long, T>> Items = new List<KeyValuePair<long, T>>();
        public TopK(int limit) { this.limit = limit; }
        public bool Wants(long size) { return Items.Count < limit || size > Items[Items.Count - 1].Key; }
        public void Add(long size, T item) {
            int lo = 0, hi = Items.Count;
            // Binary search for the first slot whose key is smaller than size, so equal keys keep
            // arrival order. Keys [9,5,5,2] plus 5 insert at index 3 and give [9,5,5,5,2]; the
            // last entry is then dropped if the list exceeds the limit.
            while (lo < hi) { int m = (lo + hi) >> 1; if (Items[m].Key >= size) lo = m + 1; else hi = m; }
            Items.Insert(lo, new KeyValuePair<long, T>(size, item));
            if (Items.Count > limit) Items.RemoveAt(Items.Count - 1);
        }
    }

    /// <summary>
    /// Owns the tree and every change to it. Sync guards the Dir nodes, Errors, DupBytes,
    /// DeniedDirs and the link counts. queueLock guards the work queue, and extLock guards the
    /// extension table.
    /// </summary>
    sealed class ScanTree {
        public readonly Dir Root;
        public readonly string RootPath;
        public readonly object Sync = new object();
        public volatile bool Scanning;
        public volatile string Current = "";
        public int Errors;
        public long DupBytes;
        public readonly HashSet<Dir> DeniedDirs = new HashSet<Dir>();
        /// <summary>
        /// Maps a file id to how many times it has been seen. Each sighting after the first adds
        /// its size to DupBytes, which are the bytes that the folder totals count more than once.
        /// </summary>
        readonly Dictionary<long, int> linkCount = new Dictionary<long, int>();
        /// <summary>
        /// Interns extensions so each file stores a ushort. Index 0 is the empty extension and also
        /// the fallback once the table is full.
        /// </summary>
        readonly List<string> extList = new List<string>() { "" };
        readonly Dictionary<string, ushort> extIndex = new Dictionary<string, ushort>() { { "", 0 } };
        readonly Stopwatch clock = new Stopwatch();
        readonly object queueLock = new object();
        readonly object extLock = new object();
        volatile bool cancelled;
        public TimeSpan Elapsed { get { return clock.Elapsed; } }

        public ScanTree(string rootPath) {
            RootPath = rootPath;
            Root = new Dir { Name = rootPath };
        }
        /// <summary>
        /// True only for the three-character "X:\" form.
        /// </summary>
        public bool IsDriveRoot {
            get { return RootPath.Length == 3 && RootPath[1] == ':' && RootPath[2] == '\\'; }
        }

        public void Start() { Run(Root); }
        /// <summary>
        /// The pulse wakes workers blocked on an empty queue, so they see the flag and exit.
        /// </summary>
        public void Cancel() {
            cancelled = true;
            lock (queueLock) Monitor.PulseAll(queueLock);
        }
        /// <summary>
        /// Raised on the scan-main thread with (started at Root, was cancelled). The first value is
        /// false for a Rescan of a subtree.
        /// </summary>
        public event Action<bool, bool> Done;

        /// <summary>
        /// A coordinator thread starts the workers and waits for all of them. Workers share one
        /// queue, and active counts folders being listed. A worker exits when the queue is empty
        /// and active is zero, because nothing can add work after that, or when the scan is
        /// cancelled.
        /// </summary>
        void Run(Dir start) {
            Scanning = true;
            cancelled = false;
            clock.Restart();
            new Thread(() => {
                Queue<Dir> queue = new Queue<Dir>();
                queue.Enqueue(start);
                int active = 0;
                // Three threads per processor, kept between 8 and 48: 4 processors give 12 threads
                // and 24 processors give 48.
                int workers = Math.Min(48, Math.Max(8, Environment.ProcessorCount * 3));
                Thread[] ws = new Thread[workers];
                for (int i = 0; i < workers; i++) {
                    ws[i] = new Thread(() => {
                        // Each worker reuses one 128 KiB buffer for every directory query, and
                        // ScanDir pins it while reading.
                        byte[] buf = new byte[128 * 1024];
                        while (true) {
                            Dir d;
                            lock (queueLock) {
                                // Waits only while another worker is still listing and might queue
                                // more folders.
                                while (queue.Count == 0 && active > 0 && !cancelled)
                                    Monitor.Wait(queueLock);
                                // The pulse passes the exit on, so every waiting worker wakes and
                                // leaves in turn.
                                if (cancelled || queue.Count == 0) { Monitor.PulseAll(queueLock); return; }
                                d = queue.Dequeue();
                                active++;
                            }
                            List<Dir> subs = null;
                            // A failure in one folder is swallowed so the worker survives; subs
                            // stays null and nothing is queued from that folder.
                            try { subs = ScanDir(d, buf); } catch { }
                            lock (queueLock) {
                                active--;
                                int added = 0;
                                if (subs != null && !cancelled)
                                    foreach (Dir s in subs) { queue.Enqueue(s); added++; }
                                // When the last active folder finishes, all workers are woken,
                                // either to take the new entries or to find the queue empty and
                                // exit. Otherwise one waiter is woken per newly queued folder.
                                if (active == 0) { Monitor.PulseAll(queueLock); continue; }
                                for (int a = 0; a < added; a++) Monitor.Pulse(queueLock);
                            }
                        }
                    }, 256 * 1024) { IsBackground = true, Name = "scan" };
                    ws[i].Start();
                }
                foreach (Thread t in ws) t.Join();
                clock.Stop();
                Current = "";
                // Read before Scanning is cleared, and Done is copied to a local so a handler
                // removed meanwhile is not invoked on a null reference.
                bool wasCancelled = cancelled;
                Scanning = false;
                Action<bool, bool> done = Done;
                if (done != null) done(start == Root, wasCancelled);
            }) { IsBackground = true, Name = "scan-main" }.Start();
        }
        /// <summary>
        /// Entries with both bits set are skipped by ScanDir, so they are neither counted nor
        /// descended into.
        /// </summary>
        static bool IsLink(uint attr, uint tag) {
            return (attr & 0x400) != 0 && (tag & 0x20000000u) != 0;
        }
        const int STATUS_NO_SUCH_FILE = unchecked((int)0xC000000F);
        const int STATUS_NO_MORE_FILES = unchecked((int)0x80000006);
        /// <summary>
        /// Statuses that, on the first query with class 38, make ScanDir retry with class 2.
        /// </summary>
        static bool Unsupported(int st) {
            return st == unchecked((int)0xC0000003) || st == unchecked((int)0xC00000BB) || st == unchecked((int)0xC000000D);
        }

        /// <summary>
        /// Lists one folder without holding Sync, sorting entries into files and subfolder names,
        /// then publishes them under Sync and returns the new child Dirs for the queue. Returns
        /// null when the folder was removed, the scan was cancelled mid-listing, or the folder
        /// could not be opened or read.
        /// </summary>
        unsafe List<Dir> ScanDir(Dir d, byte[] buf) {
            if (d.Removed) return null;
            string path = d.FullPath();
            Current = path;
            List<string> names = new List<string>();
            List<long> sizes = new List<long>();
            List<long> ids = new List<long>();
            List<string> subNames = new List<string>();
            bool opened = false, partial = false;
            using (SafeFileHandle h = Native.CreateFileW(Native.LongPath(path), 1u, 7u, IntPtr.Zero, 3u, 0x02000000u, IntPtr.Zero)) {
                if (!h.IsInvalid) {
                    opened = true;
                    // Class 38 records carry a file id at offset 72 and names at offset 80. Class
                    // 2 records have no id, so ids become 0 and names start at 68.
                    int infoClass = 38;
                    fixed (byte* p = buf) {
                        bool first = true;
                        while (true) {
                            if (cancelled) { partial = true; break; }
                            Native.IO_STATUS_BLOCK iosb;
                            // The final argument restarts the enumeration and is 1 only on the
                            // first call.
                            int st = Native.NtQueryDirectoryFile(h, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out iosb, p, (uint)buf.Length, infoClass, 0, IntPtr.Zero, (byte)(first ? 1 : 0));
                            if (st != 0) {
                                // The fallback continues with first still true, so the retry
                                // restarts cleanly. NO_SUCH_FILE on the first call means an empty
                                // folder. Any other first-call failure counts as unopened, and a
                                // failure after some batches keeps what was read and marks the
                                // folder partial.
                                if (first && infoClass == 38 && Unsupported(st)) { infoClass = 2; continue; }
                                if (st == STATUS_NO_MORE_FILES) break;
                                if (first && st == STATUS_NO_SUCH_FILE) break;
                                if (first) { opened = false; break; }
                                partial = true;
                                break;
                            }
                            first = false;
                            int nameOffset = infoClass == 2 ? 68 : 80;
                            byte* e = p;
                            // Records are chained by the next offset, and 0 marks the last one in
                            // the batch.
                            while (true) {
                                uint next = *(uint*)e;
                                long endOfFile = *(long*)(e + 40);
                                long alloc = *(long*)(e + 48);
                                uint attr = *(uint*)(e + 56);
                                int nameLen = *(int*)(e + 60);
                                uint tag = *(uint*)(e + 64);
                                long fileId = infoClass == 2 ? 0L : *(long*)(e + 72);
                                // An id of -1 is stored as 0, which LinkAdd ignores.
                                if (fileId == -1L) fileId = 0L;
                                // nameLen is in bytes of UTF-16, so half of it is the character
                                // count.
                                string name = new string((char*)(e + nameOffset), 0, nameLen / 2);
                                if (name != "." && name != ".." && !IsLink(attr, tag)) {
                                    if ((attr & 0x10) != 0) subNames.Add(name);
                                    else {
                                        // Size counts allocated space, not logical length. When
                                        // allocation is below the length and the file is at least
                                        // 1 KiB, GetCompressedFileSizeW is asked instead. Its
                                        // result is rejected only when low is uint.MaxValue and an
                                        // error code is set, since that low value is legitimate
                                        // with error 0.
                                        long size = alloc;
                                        if (alloc < endOfFile && endOfFile >= 1024) {
                                            uint high;
                                            uint low = Native.GetCompressedFileSizeW(Native.LongPath(Dir.Join(path, name)), out high);
                                            if (low != uint.MaxValue || Marshal.GetLastWin32Error() == 0)
                                                size = (long)high << 32 | low;
                                        }
                                        names.Add(name);
                                        sizes.Add(size);
                                        ids.Add(fileId);
                                    }
                                }
                                if (next == 0) break;
                                e += next;
                            }
                        }
                    }
                }
            }
            // A cancelled, partial listing is discarded, leaving the folder unscanned.
            if (cancelled && partial) return null;
            int count = names.Count;
            byte[] cats = new byte[count];
            ushort[] exts = new ushort[count];
            long total = 0;
            // Categories and extension indexes are worked out before taking Sync, so the lock is
            // held only for publishing.
            for (int i = 0; i < count; i++) {
                string ext = Categories.ExtOf(names[i]);
                cats[i] = Categories.Of(ext);
                exts[i] = ExtIdx(ext);
                total += sizes[i];
            }
            lock (Sync) {
                // Checked again under the lock because RemoveDir or Rescan may have detached this
                // folder while it was being listed.
                if (d.Removed) return null;
                d.Scanned = true;
                // An unopened folder is marked denied and counted as an error, and it gets no
                // files, children or size.
                if (!opened) {
                    d.Denied = true;
                    d.Errs++;
                    Errors++;
                    DeniedDirs.Add(d);
                    return null;
                }
                if (partial) { d.Errs++; Errors++; }
                if (count > 0) {
                    d.FNames = names.ToArray();
                    d.FSizes = sizes.ToArray();
                    d.FIds = ids.ToArray();
                    d.FCats = cats;
                    d.FExts = exts;
                    // Registers each file id so copies seen through other links add to DupBytes.
                    for (int i = 0; i < count; i++) LinkAdd(d.FIds[i], d.FSizes[i]);
                }
                List<Dir> subs = new List<Dir>(subNames.Count);
                foreach (string s in subNames) subs.Add(new Dir { Name = s, Parent = d });
                d.Dirs.AddRange(subs);
                // Adds this folder's own files and direct subfolder count to itself and every
                // ancestor.
                AddTotals(d, total, count, subs.Count);
                return subs;
            }
        }

        /// <summary>
        /// Once 65535 extensions are interned, new ones map to index 0 and are merged with files
        /// that have no extension.
        /// </summary>
        ushort ExtIdx(string e) {
            lock (extLock) {
                ushort c;
                if (extIndex.TryGetValue(e, out c)) return c;
                if (extList.Count >= ushort.MaxValue) return 0;
                c = (ushort)extList.Count;
                extList.Add(e);
                extIndex[e] = c;
                return c;
            }
        }
        /// <summary>
        /// Called with negative amounts on removal, so ancestors always equal the sum of their
        /// subtree.
        /// </summary>
        static void AddTotals(Dir d, long bytes, int files, int dirs) {
            for (Dir a = d; a != null; a = a.Parent) {
                a.Size += bytes;
                a.FileCount += files;
                a.DirCount += dirs;
            }
        }
        /// <summary>
        /// Three links to one 4 KiB file give a count of 3 and add 8 KiB to DupBytes. Ids of 0 and
        /// sizes of 0 or less are ignored.
        /// </summary>
        void LinkAdd(long id, long size) {
            if (id == 0 || size <= 0) return;
            int n;
            if (linkCount.TryGetValue(id, out n)) { linkCount[id] = n + 1; DupBytes += size; return; }
            linkCount[id] = 1;
        }
        /// <summary>
        /// Reverses LinkAdd with the same id and size. Dropping the last sighting removes the entry
        /// without touching DupBytes, while any other sighting lowers the count and subtracts its
        /// size.
        /// </summary>
        void LinkDel(long id, long size) {
            if (id == 0 || size <= 0) return;
            int n;
            if (!linkCount.TryGetValue(id, out n)) return;
            if (n <= 1) { linkCount.Remove(id); return; }
            linkCount[id] = n - 1;
            DupBytes -= size;
        }
        void DropFileLinks(Dir d) {
            if (d.FIds == null) return;
            for (int i = 0; i < d.FIds.Length; i++) LinkDel(d.FIds[i], d.FSizes[i]);
        }
        /// <summary>
        /// Marks the subtree removed so an in-flight ScanDir discards its result, releases its
        /// denied entries and link counts, and returns the summed Errs. Totals are left to the
        /// caller.
        /// </summary>
        int Unregister(Dir d) {
            d.Removed = true;
            DeniedDirs.Remove(d);
            DropFileLinks(d);
            int errs = d.Errs;
            foreach (Dir c in d.Dirs) errs += Unregister(c);
            return errs;
        }

        /// <summary>
        /// Returns the bytes actually freed: the size minus the drop in DupBytes. Removing a 4 KiB
        /// file whose id is still linked elsewhere lowers DupBytes by 4 KiB and returns 0. An
        /// unknown name or removed folder returns 0.
        /// </summary>
        public long RemoveFile(Dir d, string name) {
            lock (Sync) {
                if (d.Removed || d.FNames == null) return 0;
                int i = Array.IndexOf(d.FNames, name);
                if (i < 0) return 0;
                long size = d.FSizes[i];
                long dupBefore = DupBytes;
                LinkDel(d.FIds[i], size);
                d.FNames = Without(d.FNames, i);
                d.FSizes = Without(d.FSizes, i);
                d.FIds = Without(d.FIds, i);
                d.FCats = Without(d.FCats, i);
                d.FExts = Without(d.FExts, i);
                AddTotals(d, -size, -1, 0);
                return size - (dupBefore - DupBytes);
            }
        }
        static T[] Without<T>(T[] a, int i) {
            T[] b = new T[a.Length - 1];
            Array.Copy(a, 0, b, 0, i);
            Array.Copy(a, i + 1, b, i, a.Length - i - 1);
            return b;
        }
        /// <summary>
        /// The root cannot be removed. Ancestors lose the subtree totals plus one folder for d
        /// itself, and the return value excludes bytes that were only duplicate sightings.
        /// </summary>
        public long RemoveDir(Dir d) {
            lock (Sync) {
                if (d.Removed || d.Parent == null) return 0;
                Dir parent = d.Parent;
                parent.Dirs.Remove(d);
                AddTotals(parent, -d.Size, -d.FileCount, -(d.DirCount + 1));
                long dupBefore = DupBytes;
                Errors -= Unregister(d);
                return d.Size - (dupBefore - DupBytes);
            }
        }
        /// <summary>
        /// Refused while any scan runs. The ancestors lose d's totals, but d stays counted as a
        /// folder of its parent. Setting Scanning inside the lock stops a second Rescan from
        /// starting before Run. Errors is kept at zero or above.
        /// </summary>
        public bool Rescan(Dir d) {
            lock (Sync) {
                if (Scanning || d.Removed) return false;
                if (d.Parent != null) AddTotals(d.Parent, -d.Size, -d.FileCount, -d.DirCount);
                int errs = d.Errs;
                foreach (Dir c in d.Dirs) errs += Unregister(c);
                DropFileLinks(d);
                DeniedDirs.Remove(d);
                d.Dirs = new List<Dir>(0);
                d.FNames = null;
                d.FSizes = null;
                d.FIds = null;
                d.FCats = null;
                d.FExts = null;
                d.Size = 0;
                d.FileCount = 0;
                d.DirCount = 0;
                d.Denied = false;
                d.Scanned = false;
                d.Errs = 0;
                Errors = Math.Max(0, Errors - errs);
                Scanning = true;
            }
            Run(d);
            return true;
        }

        /// <summary>
        /// Takes Sync so the view is a consistent snapshot, depth levels deep.
        /// </summary>
        public VNode BuildView(Dir d, int depth, long minSize) {
            lock (Sync) return Build(d, depth, minSize);
        }
        /// <summary>
        /// Children at or above minSize and above zero get their own nodes, smaller positive ones
        /// merge into one "small items" node, and empty ones are dropped. With minSize 1 MB and
        /// files of 5 MB, 200 KB and 300 KB, the kids are the 5 MB file and "2 small items" of 500
        /// KB, sorted largest first.
        /// </summary>
        VNode Build(Dir d, int depth, long minSize) {
            VNode v = new VNode { Name = d.Name, Size = d.Size, Dir = d, IsDir = true, Files = d.FileCount, Dirs = d.DirCount, Denied = d.Denied, Pending = !d.Scanned };
            if (depth <= 0) return v;
            List<VNode> kids = new List<VNode>();
            long otherSize = 0;
            int otherCount = 0;
            foreach (Dir k in d.Dirs) {
                if (k.Size >= minSize && k.Size > 0) kids.Add(Build(k, depth - 1, minSize));
                else if (k.Size > 0) { otherSize += k.Size; otherCount++; }
            }
            if (d.FNames != null) {
                for (int i = 0; i < d.FNames.Length; i++) {
                    long size = d.FSizes[i];
                    if (size >= minSize && size > 0) kids.Add(new VNode { Name = d.FNames[i], Size = size, Owner = d, Cat = d.FCats[i] });
                    else if (size > 0) { otherSize += size; otherCount++; }
                }
            }
            if (otherSize > 0)
                kids.Add(new VNode { IsOther = true, Owner = d, Name = otherCount.ToString("N0") + " small items", Size = otherSize, OtherCount = otherCount });
            kids.Sort((a, b) => b.Size.CompareTo(a.Size));
            v.Kids = kids;
            return v;
        }

        /// <summary>
        /// Walks the subtree depth-first, summing per category and extension and keeping the 60
        /// largest files. The extension table is copied while Sync is held, and file indexes are
        /// interned before their folder is published under Sync, so every stored index is within
        /// the copy.
        /// </summary>
        public Insights GetInsights(Dir d) {
            Insights ins = new Insights();
            TopK<FileRef> top = new TopK<FileRef>(60);
            lock (Sync) {
                List<string> exts;
                lock (extLock) exts = new List<string>(extList);
                long[] extSize = new long[exts.Count];
                long[] extCount = new long[exts.Count];
                byte[] extCat = new byte[exts.Count];
                Stack<Dir> stack = new Stack<Dir>();
                stack.Push(d);
                while (stack.Count > 0) {
                    Dir s = stack.Pop();
                    foreach (Dir x in s.Dirs) stack.Push(x);
                    if (s.FNames == null) continue;
                    long[] sizes = s.FSizes;
                    for (int i = 0; i < sizes.Length; i++) {
                        long size = sizes[i];
                        byte cat = s.FCats[i];
                        ushort ext = s.FExts[i];
                        ins.CatSize[cat] += size;
                        ins.CatCount[cat]++;
                        extSize[ext] += size;
                        extCount[ext]++;
                        extCat[ext] = cat;
                        if (top.Wants(size)) top.Add(size, new FileRef { Dir = s, Name = s.FNames[i], Size = size, Cat = cat });
                    }
                }
                List<int> order = new List<int>();
                for (int i = 0; i < exts.Count; i++)
                    if (extCount[i] > 0) order.Add(i);
                // The 15 extensions with the most bytes are kept.
                order.Sort((a, b) => extSize[b].CompareTo(extSize[a]));
                for (int i = 0; i < Math.Min(15, order.Count); i++) {
                    int x = order[i];
                    ins.Exts.Add(Tuple.Create(exts[x], extSize[x], extCount[x], extCat[x]));
                }
            }
            foreach (KeyValuePair<long, FileRef> kv in top.Items) ins.Largest.Add(kv.Value);
            return ins;
        }

        /// <summary>
        /// Matches names of folders and files below d by case-insensitive substring; d's own name
        /// is not tested. total counts every match, while at most limit of the largest are returned
        /// with their paths filled in.
        /// </summary>
        public List<SearchHit> Search(Dir d, string q, int limit, out int total) {
            TopK<SearchHit> top = new TopK<SearchHit>(limit);
            total = 0;
            lock (Sync) {
                Stack<Dir> stack = new Stack<Dir>();
                stack.Push(d);
                while (stack.Count > 0) {
                    Dir h = stack.Pop();
                    foreach (Dir k in h.Dirs) {
                        if (k.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) {
                            total++;
                            if (top.Wants(k.Size)) top.Add(k.Size, new SearchHit { Dir = k, Size = k.Size, Name = k.Name });
                        }
                        stack.Push(k);
                    }
                    if (h.FNames != null) {
                        for (int i = 0; i < h.FNames.Length; i++) {
                            if (h.FNames[i].IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) {
                                total++;
                                long size = h.FSizes[i];
                                if (top.Wants(size))
                                    top.Add(size, new SearchHit { File = new FileRef { Dir = h, Name = h.FNames[i], Size = size, Cat = h.FCats[i] }, Size = size, Name = h.FNames[i] });
                            }
                        }
                    }
                }
                List<SearchHit> hits = new List<SearchHit>();
                foreach (KeyValuePair<long, SearchHit> kv in top.Items) {
                    SearchHit t = kv.Value;
                    t.Path = t.Dir != null ? t.Dir.FullPath() : t.File.Path;
                    hits.Add(t);
                }
                return hits;
            }
        }

        /// <summary>
        /// False as soon as any folder in the subtree is unscanned, denied or had an error.
        /// </summary>
        public bool IsComplete(Dir d) {
            lock (Sync) {
                Stack<Dir> stack = new Stack<Dir>();
                stack.Push(d);
                while (stack.Count > 0) {
                    Dir e = stack.Pop();
                    if (!e.Scanned || e.Denied || e.Errs > 0) return false;
                    foreach (Dir c in e.Dirs) stack.Push(c);
                }
                return true;
            }
        }
        /// <summary>
        /// Checks the tree, not the disk.
        /// </summary>
        public bool FileExists(FileRef f) {
            lock (Sync) return !f.Dir.Removed && f.Dir.FNames != null && Array.IndexOf(f.Dir.FNames, f.Name) >= 0;
        }

        /// <summary>
        /// Denied folders are gathered under Sync and sorted by case-insensitive path. Each path is
        /// built once into a dictionary, since FullPath walks the parents on every call. The count
        /// is taken before the list is cut to 500.
        /// </summary>
        public UnaccountedInfo GetUnaccounted() {
            UnaccountedInfo info = new UnaccountedInfo();
            lock (Sync) {
                foreach (Dir d in DeniedDirs)
                    if (!d.Removed) info.Denied.Add(d);
                info.DupBytes = DupBytes;
            }
            Dictionary<Dir, string> paths = new Dictionary<Dir, string>();
            foreach (Dir d in info.Denied) paths[d] = d.FullPath();
            info.Denied.Sort((a, b) => string.Compare(paths[a], paths[b], StringComparison.OrdinalIgnoreCase));
            info.DeniedCount = info.Denied.Count;
            if (info.Denied.Count > 500) info.Denied.RemoveRange(500, info.Denied.Count - 500);
            return info;
        }

        /// <summary>
        /// A leading =, +, -, @, tab or CR gets an apostrophe so spreadsheet programs show the
        /// value as text rather than evaluating it. Values with a quote, comma, CR or LF are then
        /// quoted with inner quotes doubled, so a,b becomes "a,b".
        /// </summary>
        static string CsvCell(string s) {
            if (s.Length > 0 && "=+-@\t\r".IndexOf(s[0]) >= 0) s = "'" + s;
            if (s.IndexOfAny(new[] { '"', ',', '\r', '\n' }) < 0) return s;
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }
        public string ExportCsv(Dir d) {
            StringBuilder sb = new StringBuilder();
            sb.Append("Path,Type,Size on disk (bytes),Size on disk (MB),Files,Folders,% of folder\r\n");
            lock (Sync) {
                // Rows below 0.05% of d's size are left out, with a floor of 1 byte, so a
                // 10,000,000,000-byte folder lists only items of 5,000,000 bytes or more. A folder
                // under the limit drops its whole subtree, and d itself is always written.
                long min = Math.Max(1L, (long)(d.Size * 0.0005));
                double root = Math.Max(1L, d.Size);
                // Invariant culture keeps the decimal separator a dot, since a locale comma would
                // split the cells.
                CultureInfo inv = CultureInfo.InvariantCulture;
                Action<Dir> walk = null;
                walk = n => {
                    string path = n.FullPath();
                    sb.Append(CsvCell(path)).Append(",Folder,").Append(n.Size).Append(',')
                      .Append((n.Size / 1048576.0).ToString("F2", inv)).Append(',')
                      .Append(n.FileCount).Append(',').Append(n.DirCount).Append(',')
                      .Append((n.Size / root * 100.0).ToString("F3", inv)).Append("\r\n");
                    if (n.FNames != null) {
                        for (int i = 0; i < n.FNames.Length; i++) {
                            long size = n.FSizes[i];
                            if (size >= min)
                                sb.Append(CsvCell(Dir.Join(path, n.FNames[i]))).Append(",File,").Append(size).Append(',')
                                  .Append((size / 1048576.0).ToString("F2", inv)).Append(",,,")
                                  .Append((size / root * 100.0).ToString("F3", inv)).Append("\r\n");
                        }
                    }
                    // Subfolders are visited largest first, while files keep their stored order.
                    List<Dir> big = n.Dirs.FindAll(c => c.Size >= min);
                    big.Sort((a, b) => b.Size.CompareTo(a.Size));
                    foreach (Dir m in big) walk(m);
                };
                walk(d);
            }
            return sb.ToString();
        }
    }
}
