/*
 * Downloads one file over HTTP into a .part file in the target folder, checks it against an
 * expected SHA-256 and renames it to a free final name. Start runs Run on a background thread. Run
 * probes the user's link and any mirrors, then either splits the file into byte-range segments
 * fetched by parallel Worker threads or falls back to one plain stream in Single. The sources
 * list, the segs list and every segment's fields are shared under gate, while progress counters
 * change through Interlocked. While segments commit, a hasher thread hashes the written contiguous
 * prefix so verification overlaps the transfer, and SaveState records the uncommitted ranges so a
 * paused job can resume from them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Keyport
{
    /// <summary>Download job: seekable probing, parallel ranges, single-stream
    /// fallback, resumable state, SHA-256 verification and mirror health.</summary>
    class Job
    {
        /// <summary>
        /// Guards running, the sources and segs lists, and each segment's Pos, End, Committed and
        /// Busy, which workers, Take, Fetch and the hasher all read and change.
        /// </summary>
        readonly object gate = new object();
        readonly object saveGate = new object();
        /// <summary>
        /// Every request now in flight, added by Track, so Pause, Cancel or a fatal worker error
        /// can abort all of them from another thread.
        /// </summary>
        readonly List<HttpWebRequest> live = new List<HttpWebRequest>();
        /// <summary>
        /// Auto-reset signal that Fetch sets after each commit, so the hasher re-checks the
        /// contiguous prefix instead of sleeping out its 250 ms poll.
        /// </summary>
        readonly AutoResetEvent hashWake = new AutoResetEvent(false);

        public string Name;
        public string Url;           // chosen by the user; never replaced by a deduction
        public string FileName;
        public string Sha256;
        public string Folder;
        public long Size = -1;       // total, -1 = unknown
        /// <summary>
        /// Set by the primary probe and cleared when a server ignores ranges; when false, a pause
        /// also resets the byte counter because the next run starts at zero.
        /// </summary>
        public bool Resumable = true;
        public string FinalPath;
        public string Message;
        public string ExtractedPath;
        public bool Signed;          // descriptor is signed: this is a catalog entry

        // Update metadata (from an update or app descriptor). Empty for one-off
        // downloads and for ordinary catalog packages.
        public string Id;
        public string Version;
        public string Catalog;
        public string Kind;
        public string FromVersion;
        public string[] Notes;
        public string[] Mirrors;
        public long IssuedAt;        // newest-wins tie breaker across catalogs
        public bool IsApp { get { return Kind == "app"; } }
        public volatile JobState State;
        /// <summary>
        /// Overwritten from Config.Connections on every Start; it caps the worker count and feeds
        /// ChooseChunk.
        /// </summary>
        public int MaxConnections = 16;

        /// <summary>
        /// downloaded counts bytes written to the part file, verified counts bytes fed to SHA-256;
        /// both are read through Interlocked.
        /// </summary>
        long downloaded, verified;
        int connections;
        long extractTotal, extracted;
        /// <summary>
        /// 1 MiB: the smallest chunk, the unit for one extra worker per MiB remaining, and half the
        /// size a busy segment must have left before Take splits it.
        /// </summary>
        const long MinSplit = 1024 * 1024;
        volatile bool stop, cancel;
        bool running;
        Thread thread;
        List<Source> sources;
        List<Segment> segs;
        volatile Exception fatal;
        /// <summary>
        /// Environment.TickCount of the last SaveState, so workers write the state file at most
        /// about once a second.
        /// </summary>
        int lastSave;
        Thread hasher;
        volatile bool hashStop;
        /// <summary>
        /// Written by the hasher thread; Segmented reads them only after that thread has ended.
        /// </summary>
        string hashResult;
        Exception hashError;

        public long Downloaded { get { return Interlocked.Read(ref downloaded); } }
        public long Verified { get { return Interlocked.Read(ref verified); } }
        public int Connections { get { return Thread.VolatileRead(ref connections); } }
        public int Sources
        {
            get
            {
                var l = sources;
                if (l == null) return 0;
                // Counts sources not yet marked Dead; 0 before Probe has built the list.
                lock (gate) return l.Count(s => !s.Dead);
            }
        }

        /// <summary>Bytes of archive written so far / archive length. 0 when unknown.</summary>
        public double ExtractFraction
        {
            get
            {
                long t = Interlocked.Read(ref extractTotal);
                // Example: 50 of 200 bytes written gives 0.25; before Extract sets a total the
                // fraction stays 0.
                return t <= 0 ? 0 : (double)Interlocked.Read(ref extracted) / t;
            }
        }
        public bool CanExtract
        {
            // Only once per download, since a successful Extract sets ExtractedPath.
            get { return State == JobState.Done && ExtractedPath == null && FinalPath != null &&
                    FinalPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase); }
        }

        public bool IsBusy { get { var s = State; return s == JobState.Starting || s == JobState.Running || s == JobState.Verifying; } }
        public bool IsRunning { get { lock (gate) return running; } }
        /// <summary>
        /// Null until a file name is known, which ProbeOne supplies when none was given.
        /// </summary>
        string PartPath { get { return FileName == null ? null : Path.Combine(Folder ?? Config.Folder, FileName + ".part"); } }
        string StatePath { get { var p = PartPath; return p == null ? null : p + ".state"; } }

        // ---- external control -------------------------------------------

        public void Start()
        {
            lock (gate)
            {
                // Checking and setting running under one lock keeps two calls from starting two
                // download threads.
                if (running) return;
                running = true; stop = false; cancel = false;
                // A previous run's error and message are cleared so the new attempt reports only
                // its own outcome.
                fatal = null; Message = null;
                // The default folder is read here, not stored. A job the daemon
                // resurrected from state must follow a folder change like any other.
                if (Folder == null) Folder = Config.Folder;
                // Re-read on every start, so a changed connection setting applies from the next
                // resume.
                MaxConnections = Config.Connections;
                State = JobState.Starting;
                thread = new Thread(Run) { IsBackground = true, Name = "keyport-download" };
                thread.Start();
            }
        }

        /// <summary>Unpack a finished .zip into a folder next to it.</summary>
        public void StartExtract()
        {
            lock (gate)
            {
                // Refused while a download or another extraction still holds running.
                if (running || !CanExtract) return;
                running = true; Message = null;
                State = JobState.Extracting;
            }
            // The finally returns State to Done whether or not unpacking worked; a failure is
            // reported only through Message.
            new Thread(delegate()
            {
                try { Extract(); }
                catch (Exception e) { Message = "Couldn't extract: " + e.Message; }
                finally { lock (gate) { State = JobState.Done; running = false; } }
            }) { IsBackground = true, Name = "keyport-extract" }.Start();
        }
        void Extract()
        {
            // The folder takes the archive's name without extension and Unique picks a free one,
            // e.g. pkg.zip becomes folder pkg, or pkg (2) if pkg is taken.
            string root = Unique(Path.Combine(Path.GetDirectoryName(FinalPath), Path.GetFileNameWithoutExtension(FinalPath)));
            // The trailing platform separator stops a sibling such as "name2" from passing the
            // prefix test for "name".
            string prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // A folder next to its archive, so clean archives have a clean root.
            using (var zip = ZipFile.OpenRead(FinalPath))
            {
                // The sum of uncompressed lengths drives ExtractFraction; Math.Max(1, …) keeps an
                // empty archive from leaving the total at zero.
                long total = 0; foreach (var e in zip.Entries) total += e.Length;
                Interlocked.Exchange(ref extracted, 0);
                Interlocked.Exchange(ref extractTotal, Math.Max(1, total));
                Directory.CreateDirectory(root);
                byte[] buf = new byte[256 * 1024];
                foreach (var entry in zip.Entries)
                {
                    // A zip may carry ../ paths. Never write outside the folder.
                    string target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                    // GetFullPath resolves "..", so an entry naming a path above root fails this
                    // prefix test and the whole extraction stops with an IOException; files
                    // already written stay.
                    if (!target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("the zip has an unsafe path (" + entry.FullName + ").");
                    // Entries ending in a slash are folders and have no data to copy.
                    if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))
                    { Directory.CreateDirectory(target); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    using (Stream input = entry.Open())
                    using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024))
                    {
                        // Preallocation is only a hint; if it fails the writes below grow the file
                        // anyway.
                        if (entry.Length > 0) try { output.SetLength(entry.Length); } catch { }
                        int n;
                        while ((n = input.Read(buf, 0, buf.Length)) > 0)
                        { output.Write(buf, 0, n); Interlocked.Add(ref extracted, n); }
                    }
                }
            }
            // Set only after every entry is written, which also makes CanExtract false.
            ExtractedPath = root;
        }

        /// <summary>
        /// If a run is already going, Start returns without a new thread and this joins the
        /// existing one.
        /// </summary>
        public void RunSync() { Start(); thread.Join(); }
        /// <summary>
        /// stop makes every loop exit at its next check and AbortAll breaks blocking reads; Run's
        /// finally then marks the job Paused.
        /// </summary>
        public void Pause() { stop = true; AbortAll(); }

        public void Cancel()
        {
            lock (gate)
            {
                // Setting both flags: stop ends the loops, cancel tells Run's finally to delete
                // the temporary files instead of pausing.
                cancel = true; stop = true;
                // If a worker is still alive it deletes its own temporary files when
                // it notices cancel. Deleting them here too would race with a worker
                // that is still writing, and would leak whatever it wrote last.
                if (!running) DeleteTemp();
            }
            AbortAll();
        }

        /// <summary>
        /// Joins for at most ms milliseconds; does nothing if no thread was ever started.
        /// </summary>
        public void Wait(int ms) { Thread t = thread; if (t != null) t.Join(ms); }

        /// <summary>
        /// Rebuilds progress for a job restored at startup from its state file. Example: size 1000
        /// with ranges 0-99 and 500-599 still missing leaves 200 remaining, so downloaded becomes
        /// 800. Any read error is swallowed and the job just shows as Paused.
        /// </summary>
        public void MarkPausedFromDisk()
        {
            State = JobState.Paused;
            try
            {
                long size; List<long[]> left;
                if (ReadState(out size, out left))
                {
                    Size = size;
                    long remaining = 0;
                    foreach (var r in left) remaining += r[1] - r[0] + 1;
                    downloaded = Math.Max(0, size - remaining);
                }
            }
            catch { }
        }

        // ---- the download thread ----------------------------------------

        void Run()
        {
            try
            {
                Http.Setup();
                // Only signed, non-app catalog jobs go through Updater.Guard before probing; an
                // exception from it fails the job like any other.
                if (Signed && Catalog != null && !IsApp) Updater.Guard(this);
                Probe();
                // A pause during probing returns here and the finally records it as Paused.
                if (stop) return;

                Directory.CreateDirectory(Folder);
                State = JobState.Running;

                string digest = null;
                // Ranges are tried only when the primary probe got a total from Content-Range.
                bool ranged = Resumable && Size > 0;
                if (ranged)
                {
                    try { digest = Segmented(); }
                    catch (NoRangeException)
                    {
                        // The server ignored the range request: start over on the
                        // single-stream path.
                        if (stop) return;
                        StopHasher();
                        // fatal is cleared because a worker set it with the NoRangeException that
                        // brought control here; Resumable false also means a later pause restarts
                        // from zero.
                        Resumable = false; ranged = false; fatal = null;
                        DeleteTemp();
                    }
                }
                if (!ranged) digest = Single();

                if (stop) return;
                // A null digest here means no hash was gathered during transfer, so the whole part
                // file is read again.
                if (Sha256 != null)
                {
                    if (digest == null) { State = JobState.Verifying; digest = Hash(PartPath); }
                    // The comparison is exact and Hex writes lowercase, so Sha256 has to hold
                    // lowercase hex to match.
                    if (digest != Sha256)
                    { DeleteTemp(); throw new Exception("The file arrived damaged (SHA-256 mismatch). Try again."); }
                }

                Native.ClearSparse(PartPath);

                // Unique keeps an existing file of the same name from being overwritten.
                FinalPath = Unique(Path.Combine(Folder, FileName));
                File.Move(PartPath, FinalPath);
                TryDelete(StatePath);
                State = JobState.Done;
            }
            catch (Exception e)
            {
                // Exceptions caused by Pause or Cancel aborting requests land here too; with stop
                // set they are not reported as failures.
                if (!stop) { Message = Friendly(e); State = JobState.Failed; }
            }
            finally
            {
                StopHasher();
                // Under gate so Cancel sees a consistent running flag: if it ran first this block
                // deletes the files, otherwise Cancel deletes them itself once running is false.
                lock (gate)
                {
                    if (cancel) DeleteTemp();
                    else if (State != JobState.Done && State != JobState.Failed)
                    {
                        State = JobState.Paused;
                        if (!Resumable) { Message = "Will restart from zero (this server can't resume)."; Interlocked.Exchange(ref downloaded, 0); }
                    }
                    running = false;
                }
            }
        }

        // ---- probing ----------------------------------------------------

        void Probe()
        {
            // Order of preference: the link chosen by the user, then the publisher's
            // own mirrors. The resulting sources list keeps this order.
            var candidates = new List<string> { Url };
            // Up to eight candidates in all; only http links, trimmed, and none twice.
            if (Mirrors != null) foreach (var m in Mirrors)
                    if (Links.IsHttp(m) && !candidates.Contains(m.Trim()) && candidates.Count < 8) candidates.Add(m.Trim());

            Exception last = null;
            Source primarySource = null;
            int startIndex = 0;
            // Candidates are tried one by one until one answers; after the loop startIndex points
            // just past that one, e.g. a failing Url and a working first mirror give 2.
            for (; startIndex < candidates.Count && primarySource == null; startIndex++)
            {
                var s = new Source { Raw = candidates[startIndex] };
                try { ProbeOne(s, true); primarySource = s; }
                catch (Exception e) { if (stop) throw; if (last == null) last = e; }
            }
            if (primarySource == null) throw last ?? new Exception("No link works.");
            var found = new List<Source> { primarySource };

            // The remaining links are probed in parallel and kept only when they
            // report the same size.
            if (Resumable && Size > 0 && startIndex < candidates.Count)
            {
                var extra = candidates.Skip(startIndex).Select(r => new Source { Raw = r }).ToList();
                var ok = new bool[extra.Count];
                var probes = extra.Select((s, i) => {
                    // Each thread writes only its own slot of ok; a mirror counts only if its
                    // total equals Size.
                    var t = new Thread(delegate() { try { ok[i] = ProbeOne(s, false) == Size; } catch { } }) { IsBackground = true };
                    t.Start(); return t; }).ToList();
                // Bounded, so a link that stopped answering cannot hold up the start.
                foreach (var p in probes) p.Join(20000);
                for (int i = 0; i < extra.Count; i++) if (ok[i]) found.Add(extra[i]);
            }

            // Published under gate because PickSource and the Sources property read the list from
            // other threads.
            lock (gate) sources = found;
        }

        /// <summary>Probe one link with a one-byte range request and learn its
        /// metadata. Returns Content-Range's total, or -1.</summary>
        long ProbeOne(Source s, bool primary)
        {
            // The loop lets one Google Drive confirmation page be followed; on the second pass an
            // HTML answer from Google throws.
            s.Url = Links.Normalize(s.Raw);
            for (int hop = 0; ; hop++)
            {
                var req = Http.Create(s.Url, s.Cookies);
                // A one-byte range answered with 206 both proves ranges work and, through
                // Content-Range, gives the total size.
                req.AddRange(0, 0);
                Track(req); HttpWebResponse res = null;
                try
                {
                    res = Http.Send(req);
                    int status = (int)res.StatusCode;
                    // Any status of 400 or more becomes an HttpError, which IsPermanent later
                    // classifies.
                    if (status >= 400) throw new HttpError(status);

                    string type = res.ContentType ?? "";
                    if (type.StartsWith("text/html", StringComparison.OrdinalIgnoreCase) && Links.IsGoogle(res.ResponseUri))
                    {
                        // At most 512 KiB of the page is read to find the confirmation link.
                        string next = hop == 0 ? Links.DriveConfirm(ReadText(res, 512 * 1024), res.ResponseUri) : null;
                        if (next == null) throw new Exception("Google Drive refused the download (private file or quota exceeded?).");
                        s.Url = next; continue;
                    }
                    // An HTML page from a mirror is not the file; -1 never equals a positive Size,
                    // so the mirror is dropped.
                    if (type.StartsWith("text/html", StringComparison.OrdinalIgnoreCase) && !primary)
                        return -1;

                    long total = status == 206 ? Http.TotalFromContentRange(res.Headers["Content-Range"]) : -1;
                    if (!primary) return total;

                    // Without a range total the file is single-stream only, but a 200 with
                    // Content-Length still gives a size for progress.
                    if (total > 0) { Resumable = true; Size = total; }
                    else { Resumable = false; if (status == 200 && res.ContentLength > 0) Size = res.ContentLength; }

                    // Name sources in order: Content-Disposition, the final URL after redirects,
                    // then the URL that was requested.
                    if (FileName == null)
                        FileName = Links.FileNameFromDisposition(res.Headers["Content-Disposition"])
                                   ?? Links.FileNameFromUrl(res.ResponseUri)
                                   ?? Links.FileNameFromUrl(new Uri(s.Url));
                    // Links.Safe is applied even to a supplied name; Name is the fallback if no
                    // name was found.
                    FileName = Links.Safe(FileName ?? Name);
                    // A job named only by its link takes the file name for display.
                    if (string.IsNullOrEmpty(Name) || Name == Url) Name = FileName;
                    return total;
                }
                finally { Untrack(req); Close(req, res, false); }
            }
        }

        Source PickSource(int index)
        {
            lock (gate)
            {
                var live = sources.Where(s => !s.Dead).ToList();
                // The index spreads workers across live sources: with three live sources, worker 4
                // gets source 1.
                return live.Count == 0 ? null : live[index % live.Count];
            }
        }

        // ---- segmented transfer -----------------------------------------

        /// <summary>Return digest, or null if Sha256 is null (caller hashes PartPath).</summary>
        string Segmented()
        {
            long size; List<long[]> left;
            // Resumes only when the part file exists, the state file is for the same Url and size,
            // and the file already has full length; otherwise it starts a fresh sparse file of the
            // full size.
            if (!(File.Exists(PartPath) && ReadState(out size, out left) && size == Size &&
                  new FileInfo(PartPath).Length == Size))
            {
                TryDelete(PartPath); TryDelete(StatePath);
                using (var f = new FileStream(PartPath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
                { Native.SetSparse(f.SafeFileHandle, true); f.SetLength(Size); }
                left = new List<long[]> { new[] { 0L, Size - 1 } };
            }

            // Example: 100 MiB with 16 connections gives 1638400-byte chunks (25 × 64 KiB).
            long chunk = ChooseChunk(Size, MaxConnections);
            long remaining = 0;
            var built = new List<Segment>();
            foreach (var r in left)
            {
                remaining += r[1] - r[0] + 1;
                // Each missing range is cut into chunk-sized segments; a 5 MiB range with 2 MiB
                // chunks gives 2, 2 and 1 MiB segments.
                for (long p = r[0]; p <= r[1]; p += chunk)
                    built.Add(new Segment { Pos = p, Committed = p, End = Math.Min(r[1], p + chunk - 1) });
            }
            lock (gate) segs = built;
            // Downloaded must start where the data already is, or the counter
            // would climb past 100% for as many bytes as were on disk.
            Interlocked.Exchange(ref downloaded, Size - remaining);
            // Saved at once so the state file matches the segment layout before any worker writes.
            SaveState();
            // Started after segs is set, because Contiguous reads that list.
            StartHasher();

            // One worker per started MiB remaining, capped by MaxConnections: 3.5 MiB left gives 3
            // + 1 = 4 workers.
            int count = (int)Math.Max(1, Math.Min(MaxConnections, remaining / MinSplit + 1));
            var workers = new List<Thread>();
            for (int i = 0; i < count; i++)
            {
                var t = new Thread(Worker) { IsBackground = true, Name = "keyport-connection" };
                t.Start(i); workers.Add(t);
            }
            foreach (var w in workers) w.Join();
            // A last save records whatever the workers committed before they stopped.
            SaveState();
            // Wakes the hasher so it sees the final commits without waiting out its poll.
            hashWake.Set();

            // Anything left incomplete stays on disk; the caller decides whether
            // that is a pause.
            if (stop) return null;
            // A worker's fatal error is rethrown here, including NoRangeException, which Run turns
            // into the single-stream fallback.
            if (fatal != null) throw fatal;
            lock (gate)
                if (segs.Any(s => s.Pos <= s.End)) throw new Exception("The download is incomplete. Try again.");

            if (Sha256 == null) return null;
            State = JobState.Verifying;
            // Waits for the hasher to reach the end, waking it every 100 ms; a pause ends the
            // wait.
            while (hasher != null && hasher.IsAlive && !stop) { hashWake.Set(); hasher.Join(100); }
            if (stop) return null;
            if (hashError != null) throw hashError;
            return hashResult;
        }

        void Worker(object o)
        {
            int index = (int)o;
            Interlocked.Increment(ref connections);
            try
            {
                using (var f = new FileStream(PartPath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1024 * 1024))
                {
                    Source src = PickSource(index);
                    Segment seg = null; int waits = 0;
                    while (!stop && fatal == null)
                    {
                        // Take returns null when nothing is free and nothing busy is big enough to
                        // split, which ends this worker.
                        if (seg == null) { seg = Take(); if (seg == null) return; }
                        // The source may have died while this worker was busy.
                        if (src == null || src.Dead)
                        {
                            src = PickSource(index);
                            // With no live source the held segment is released and the worker
                            // exits; Segmented's checks after the join decide what happens next.
                            if (src == null) { Release(f, seg); return; }   // let the finish path decide
                        }

                        try
                        {
                            Fetch(f, seg, src);
                            lock (gate) seg.Busy = false;
                            seg = null; waits = 0;
                            // Periodic save after a finished segment; the time check keeps it to
                            // about once a second across workers.
                            if (Environment.TickCount - lastSave > 1000) SaveState();
                        }
                        catch (Exception e)
                        {
                            if (stop || fatal != null) { Release(f, seg); return; }
                            var http = e as HttpError;
                            if (http != null && (http.Code == 429 || http.Code == 503))
                            {
                                // On 429 or 503 a worker gives up its segment and exits while
                                // others run, lowering the load on the server; the last connection
                                // keeps retrying.
                                if (Connections > 1) { Release(f, seg); return; }
                            }
                            // The disk itself failing stops the download now; retrying
                            // cannot help.
                            if (IsDiskError(e)) { Release(f, seg); fatal = e; AbortAll(); return; }
                            // A source is marked dead on a range refusal, a permanent error, or
                            // its ninth failure since its last good Fetch, and the same segment is
                            // retried on another source at once.
                            if (e is NoRangeException || IsPermanent(e) || Interlocked.Increment(ref src.Fails) > 8)
                            {
                                src.Dead = true;
                                // When the last source dies, its error becomes the job's fatal
                                // error.
                                if (Sources == 0) { Release(f, seg); fatal = e; AbortAll(); return; }
                                src = PickSource(index);
                                continue;
                            }
                            // Backoff after each transient failure: 500 ms, 1 s, 2 s, 4 s, then 8
                            // s; the eleventh failure in a row is fatal.
                            if (++waits > 10) { Release(f, seg); fatal = e; AbortAll(); return; }
                            Sleep(Math.Min(8000, 250 << Math.Min(waits, 5)));
                        }
                    }
                    // Stopping while holding a segment hands it back so its committed position is
                    // kept.
                    if (seg != null) Release(f, seg);
                }
            }
            catch (Exception e) { if (!stop && fatal == null) { fatal = e; AbortAll(); } }
            finally { Interlocked.Decrement(ref connections); }
        }

        void Release(FileStream fs, Segment seg)
        {
            if (seg == null) return;
            // After a good flush the written bytes count as committed; if the flush fails, Pos
            // rolls back to Committed and the counter drops by the uncommitted bytes, e.g.
            // Committed 4 MiB and Pos 5 MiB take 1 MiB off downloaded.
            bool flushed = false;
            try { fs.Flush(); flushed = true; } catch { }
            lock (gate)
            {
                if (flushed) seg.Committed = seg.Pos;
                else { Interlocked.Add(ref downloaded, -(seg.Pos - seg.Committed)); seg.Pos = seg.Committed; }
                seg.Busy = false;
            }
        }

        /// <summary>Pick a free segment, or split the busy one with the most left
        /// (free slots get used once the queue is empty). At least 512 KiB each.</summary>
        Segment Take()
        {
            lock (gate)
            {
                // An unowned segment with bytes left is preferred over splitting.
                foreach (var s in segs) if (!s.Busy && s.Pos <= s.End) { s.Busy = true; return s; }
                Segment big = null; long bigLeft = 0;
                // Otherwise the busy segment with the most bytes left is chosen for splitting.
                foreach (var s in segs) if (s.Busy)
                    { long l = s.End - s.Pos + 1; if (l > bigLeft) { bigLeft = l; big = s; } }
                if (big == null || bigLeft < 2 * MinSplit) return null;
                // The cut is the midpoint rounded up to 64 KiB: Pos 0 with 3 MiB left cuts at
                // 1572864, the new segment gets 1572864 onward, and the owner's Fetch stops at the
                // new End.
                long cut = (big.Pos + bigLeft / 2 + 65535) / 65536 * 65536;
                // No split if the first half would get 512 KiB or less, or the rounding pushed the
                // cut past End.
                if (cut <= big.Pos + MinSplit / 2 || cut > big.End) return null;
                var rest = new Segment { Pos = cut, Committed = cut, End = big.End, Busy = true };
                big.End = cut - 1;
                segs.Insert(segs.IndexOf(big) + 1, rest);
                return rest;
            }
        }

        /// <summary>Stream Pos..End into the file. Never goes past End, so a
        /// segment can hand its tail to another connection mid-flight.</summary>
        void Fetch(FileStream fs, Segment seg, Source src)
        {
            if (stop) throw new OperationCanceledException();
            long pos, end;
            // Pos and End are read together under the lock, since Take may move End at any time.
            lock (gate) { pos = seg.Pos; end = seg.End; }
            if (pos > end) return;

            var req = Http.Create(src.Url, src.Cookies);
            req.AddRange(pos, end);
            Track(req); HttpWebResponse res = null;
            bool clean = false;
            try
            {
                res = Http.Send(req);
                int status = (int)res.StatusCode;
                // A 200 answer to a range request would send the whole file, so it counts as no
                // range support.
                if (status == 200) throw new NoRangeException();          // would be a full download
                if (status != 206) throw new HttpError(status);
                // A server starting at a different offset is treated the same way as one ignoring
                // ranges.
                if (Http.FirstFromContentRange(res.Headers["Content-Range"]) != pos) throw new NoRangeException();

                fs.Seek(pos, SeekOrigin.Begin);
                var buf = new byte[256 * 1024];
                long sinceCommit = 0;
                using (var src_stream = res.GetResponseStream())
                {
                    for (;;)
                    {
                        if (stop) throw new OperationCanceledException();
                        long cap;
                        // The end is re-read every pass because a split may have shortened this
                        // segment.
                        lock (gate) cap = seg.End;
                        if (pos > cap) break;                             // someone else took the tail
                        int want = (int)Math.Min(buf.Length, cap - pos + 1);
                        int n = src_stream.Read(buf, 0, want);
                        if (n <= 0) throw new IOException("The connection dropped.");
                        int use;
                        // Bytes past a newly cut End are dropped; they belong to the segment's new
                        // owner.
                        lock (gate) use = (int)Math.Max(0, Math.Min(n, seg.End - pos + 1));  // clip after a split
                        if (use > 0)
                        {
                            fs.Write(buf, 0, use);
                            pos += use;
                            lock (gate) seg.Pos = pos;
                            Interlocked.Add(ref downloaded, use);
                            Interlocked.Add(ref src.Bytes, use);
                            sinceCommit += use;
                        }
                        // After clipping, the rest of the response is not needed; clean stays
                        // false, so the connection is aborted rather than reused.
                        if (use < n) break;                               // segment already owned up to cap
                        // Every 4 MiB the data is flushed and committed, so the hasher and
                        // SaveState can move on before the segment ends.
                        if (sinceCommit >= 4 * MinSplit)                  // hash this now, don't wait for all
                        {
                            fs.Flush();
                            lock (gate) seg.Committed = pos;
                            sinceCommit = 0;
                            hashWake.Set();
                        }
                    }
                    // Clean only when the response was read up to the end that was requested.
                    clean = pos > end;
                }
                fs.Flush();
                lock (gate) seg.Committed = pos;
                hashWake.Set();
                // A finished Fetch clears the source's failure count used for the dead-source
                // limit.
                src.Fails = 0;
            }
            finally { Untrack(req); Close(req, res, clean); }
        }

        /// <summary>Streaming single-stream transfer. Returns SHA-256 hex of the file
        /// while writing (null if Sha256 == null).</summary>
        string Single()
        {
            for (int attempt = 1; ; attempt++)
            {
                // Each attempt rewrites the part file from zero, so progress restarts too.
                Interlocked.Exchange(ref downloaded, 0);
                // Single-stream transfers use only the first source, the one whose probe
                // succeeded.
                var src = sources[0];
                var req = Http.Create(src.Url, src.Cookies);
                Track(req); HttpWebResponse res = null;
                try
                {
                    res = Http.Send(req);
                    int status = (int)res.StatusCode;
                    if (status >= 400) throw new HttpError(status);
                    long len = res.ContentLength;
                    if (len > 0) Size = len;
                    Interlocked.Increment(ref connections);
                    try
                    {
                        // Without an expected digest no hasher is created and the method returns
                        // null.
                        using (var sha = Sha256 != null ? new SHA256Cng() : null)
                        {
                            using (var stream = res.GetResponseStream())
                            using (var f = new FileStream(PartPath, FileMode.Create, FileAccess.Write, FileShare.Read, 1024 * 1024))
                            {
                                var buf = new byte[256 * 1024];
                                int n;
                                while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                                {
                                    if (stop) throw new OperationCanceledException();
                                    f.Write(buf, 0, n);
                                    if (sha != null) sha.TransformBlock(buf, 0, n, null, 0);
                                    Interlocked.Add(ref downloaded, n);
                                }
                            }
                            // A body shorter than Content-Length counts as a dropped connection
                            // and is retried.
                            if (len > 0 && Downloaded != len) throw new IOException("The connection dropped.");
                            if (sha == null) return null;
                            sha.TransformFinalBlock(new byte[0], 0, 0);
                            // The hash covered every written byte, so verified jumps to the full
                            // count.
                            Interlocked.Exchange(ref verified, Downloaded);
                            return Hex(sha.Hash);
                        }
                    }
                    finally { Interlocked.Decrement(ref connections); }
                }
                catch (Exception e)
                {
                    // Up to four attempts, waiting 1, 2 and 3 seconds between them; permanent HTTP
                    // errors, disk errors and pauses are thrown at once.
                    if (stop || attempt >= 4 || IsPermanent(e) || IsDiskError(e)) throw;
                    Sleep(1000 * attempt);
                    // Sleep quits early when pausing; retrying then would just spin
                    // the loop four times with no pause between attempts.
                    if (stop) throw;
                }
                finally { Untrack(req); Close(req, res, false); }
            }
        }

        // ---- background SHA-256 of the part file -------------------------

        void StartHasher()
        {
            // Results of an earlier run are cleared so Segmented cannot return a stale digest.
            hashResult = null; hashError = null; hashStop = false;
            Interlocked.Exchange(ref verified, 0);
            if (Sha256 == null) { hasher = null; return; }
            hasher = new Thread(HashLoop) { IsBackground = true, Name = "keyport-hash", Priority = ThreadPriority.BelowNormal };
            hasher.Start();
        }

        void StopHasher()
        {
            Thread t = hasher; if (t == null) return;
            // hashStop ends the loop at its next check, and the signal cuts short its wait.
            hashStop = true; hashWake.Set();
            t.Join(5000); hasher = null;
        }

        long Contiguous()
        {
            lock (gate)
            {
                // Smallest Committed among unfinished segments. Example with size 30: segments 0-9
                // (done), 10-19 (committed 14) and 20-29 (committed 20) give 14, so bytes 0-13 can
                // be hashed.
                long size = Size;
                foreach (var s in segs)
                    if (s.Committed <= s.End && s.Committed < size) size = s.Committed;
                return size;
            }
        }

        /// <summary>Runs on its own thread, reading the .part file sequentially for as
        /// long as a contiguous prefix of it already exists.</summary>
        void HashLoop()
        {
            try
            {
                using (var sha = new SHA256Cng())
                using (var f = new FileStream(PartPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 64 * 1024))
                {
                    var buf = new byte[1024 * 1024];
                    long at = 0;
                    while (!hashStop)
                    {
                        long contiguous = Contiguous();
                        if (at < contiguous)
                        {
                            f.Seek(at, SeekOrigin.Begin);
                            // Never reads past the contiguous limit, where bytes may not be on
                            // disk yet.
                            int n = f.Read(buf, 0, (int)Math.Min(buf.Length, contiguous - at));
                            if (n <= 0) throw new IOException("Couldn't read the file back to verify it.");
                            sha.TransformBlock(buf, 0, n, null, 0);
                            at += n;
                            Interlocked.Exchange(ref verified, at);
                            continue;
                        }
                        // Nothing more is contiguous: finish only once every byte has
                        // both been downloaded and hashed.
                        if (at >= Size)
                        {
                            // Finishes only when every byte up to Size has been hashed.
                            sha.TransformFinalBlock(buf, 0, 0);
                            hashResult = Hex(sha.Hash);
                            return;
                        }
                        // Sleeps until Fetch signals a commit, or 250 ms at most.
                        hashWake.WaitOne(250);
                    }
                }
            }
            catch (Exception e) { hashError = e; }
        }

        string Hash(string path)
        {
            // A full second pass over the file, used when no digest was gathered during transfer.
            Interlocked.Exchange(ref verified, 0);
            using (var sha = new SHA256Cng())
            using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024))
            {
                var buf = new byte[1024 * 1024];
                int n;
                while ((n = f.Read(buf, 0, buf.Length)) > 0)
                {
                    if (stop) throw new OperationCanceledException();
                    sha.TransformBlock(buf, 0, n, null, 0);
                    Interlocked.Add(ref verified, n);
                }
                sha.TransformFinalBlock(buf, 0, 0);
                return Hex(sha.Hash);
            }
        }

        static string Hex(byte[] bytes)
        {
            // Lowercase, two hex digits per byte.
            var sb = new StringBuilder(64);
            foreach (byte b in bytes) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        // ---- persistence (.state next to the .part file) ----

        void SaveState()
        {
            // Nothing is saved before a file name is known or before Segmented has built segments.
            string path = StatePath; if (path == null || segs == null) return;
            var sb = new StringBuilder();
            lock (gate)
            {
                // Format: a version line, the Url, the size, then comma-separated ranges from
                // Committed to End, e.g. "0-1048575,4194304-5242879". Only flushed data counts as
                // done.
                sb.Append("keyport-state 2\n").Append(Url).Append('\n').Append(Size).Append('\n');
                bool first = true;
                foreach (var s in segs)
                    if (s.Committed <= s.End)
                    { if (!first) sb.Append(','); sb.Append(s.Committed).Append('-').Append(s.End); first = false; }
                sb.Append('\n');
                lastSave = Environment.TickCount;
            }
            // Under its own lock, not gate: Replace can fail while another thread has
            // the state file open, and a failure here must not turn into a job failure.
            lock (saveGate)
            {
                try
                {
                    string tmp = path + ".tmp";
                    // Written to a side file first, then swapped in, so an interrupted write
                    // leaves the previous state file whole.
                    File.WriteAllText(tmp, sb.ToString(), Encoding.UTF8);
                    if (File.Exists(path)) File.Replace(tmp, path, null);
                    else File.Move(tmp, path);
                }
                catch { }
            }
        }

        bool ReadState(out long size, out List<long[]> left)
        {
            size = 0; left = null;
            string path = StatePath;
            if (path == null || !File.Exists(path)) return false;
            string[] lines = File.ReadAllText(path, Encoding.UTF8).Split('\n');
            // A state file for another link or size is ignored and the download starts over.
            if (lines.Length < 4 || lines[1] != Url || !long.TryParse(lines[2], out size) || size <= 0) return false;

            left = new List<long[]>();
            if (lines[0] == "keyport-state 2")
            {
                foreach (var part in lines[3].Trim().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var r = part.Split('-');
                    long from, to;
                    // One bad range discards the whole state rather than resuming from part of it.
                    if (r.Length != 2 || !long.TryParse(r[0], out from) || !long.TryParse(r[1], out to) ||
                        from < 0 || to >= size || from > to) return false;
                    left.Add(new[] { from, to });
                }
                return true;
            }
            if (lines[0] == "keyport-state 1" && lines.Length >= 5)
            {   // obsolete 256 KiB bitmap, converted once
                long chunk;
                if (!long.TryParse(lines[3], out chunk) || chunk <= 0) return false;
                string bits = lines[4].Trim();
                // Each character stands for one chunk: 600 KiB with 256 KiB chunks needs 3, and
                // "101" leaves 262144-524287 to fetch.
                if (bits.Length != (size + chunk - 1) / chunk) return false;
                for (int i = 0; i < bits.Length; i++)
                    if (bits[i] != '1') left.Add(new[] { i * chunk, Math.Min(size, (i + 1) * chunk) - 1 });
                return true;
            }
            return false;
        }

        void DeleteTemp()
        {
            TryDelete(PartPath); TryDelete(StatePath);
            // The side file of an interrupted save is removed too.
            if (StatePath != null) TryDelete(StatePath + ".tmp");
        }

        // ---- helpers -----------------------------------------------------

        static long ChooseChunk(long size, int conns)
        {
            // A quarter of the file per connection, clamped between 1 MiB and 16 MiB, then rounded
            // up to 64 KiB; a 10 MiB file gets 1 MiB chunks.
            long c = size / (Math.Max(1, conns) * 4);
            c = Math.Max(MinSplit, Math.Min(16 * 1024 * 1024, c));
            return (c + 65535) / 65536 * 65536;      // HTTP ranges fit best on 64 KiB
        }

        void Track(HttpWebRequest r)
        { lock (live) live.Add(r); if (stop) { try { r.Abort(); } catch { } } }
        void Untrack(HttpWebRequest r) { lock (live) live.Remove(r); }
        void AbortAll()
        { HttpWebRequest[] l; lock (live) l = live.ToArray(); foreach (var r in l) { try { r.Abort(); } catch { } } }
        static void Close(HttpWebRequest req, HttpWebResponse res, bool clean)
        {
            if (res == null) return;
            // Reusing a connection with unread data in it is how half-transferred
            // files are born, so anything short of a clean read closes the socket.
            if (!clean) { try { req.Abort(); } catch { } }
            try { res.Close(); } catch { }
        }
        void Sleep(int ms)
        {
            // Waits in 100 ms steps so a pause interrupts it within about 100 ms.
            for (int i = 0; i < ms && !stop; i += 100) Thread.Sleep(100);
        }
        static string ReadText(HttpWebResponse res, int max)
        {
            using (var s = res.GetResponseStream())
            using (var ms = new MemoryStream())
            {
                var buf = new byte[16 * 1024]; int n;
                while (ms.Length < max && (n = s.Read(buf, 0, buf.Length)) > 0) ms.Write(buf, 0, n);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }
        static string Unique(string path)
        {
            // A folder can be a destination too: extraction must never land on top
            // of an existing folder, and must always pick a *free* name.
            if (!File.Exists(path) && !Directory.Exists(path)) return path;
            string dir = Path.GetDirectoryName(path);
            // Extension kept intact (setup.exe -> setup (2).exe), so a collision
            // never silently changes a file's type.
            string baseName = Path.GetFileNameWithoutExtension(path), ext = Path.GetExtension(path);
            for (int i = 2; ; i++)
            {
                string p = Path.Combine(dir, baseName + " (" + i + ")" + ext);
                if (!File.Exists(p) && !Directory.Exists(p)) return p;
            }
        }
        /// <summary>
        /// Every failure is ignored; a file that stays behind does not fail the caller.
        /// </summary>
        static void TryDelete(string path) { try { if (path != null && File.Exists(path)) File.Delete(path); } catch { } }

        static bool IsPermanent(Exception ex)
        {
            var h = ex as HttpError;
            // Authentication, missing and gone resources never improve on retry; 429, 503 and
            // other 5xx do not count here.
            if (h != null) return h.Code == 400 || h.Code == 401 || h.Code == 403 || h.Code == 404 || h.Code == 410;
            return ex is UnauthorizedAccessException || IsDiskFull(ex);
        }

        /// <summary>The sharper notion, used by the segmented path: only a disk that
        /// is full or a folder that is not writable, where no other source can help.</summary>
        static bool IsDiskError(Exception ex)
        {
            return ex is UnauthorizedAccessException || IsDiskFull(ex);
        }
        static bool IsDiskFull(Exception ex)
        {
            var io = ex as IOException;
            if (io == null) return false;
            // The low 16 bits of the HRESULT give the Windows error code being checked.
            int code = Marshal.GetHRForException(io) & 0xFFFF;
            return code == 112 || code == 39;     // disk full / handle disk full
        }

        public static string HttpMessage(int code)
        {
            switch (code)
            {
                case 401: case 403: return "The server denied access (" + code + ").";
                case 404: case 410: return "The file is no longer on the server (" + code + ").";
                case 429: return "Too many downloads in a row; try again later (429).";
                // Codes below 500 without a case of their own are reported plainly; 500 and up ask
                // to retry later.
                default: return code < 500 ? "The server answered " + code + "." : "Server error (" + code + "). Try again later.";
            }
        }

        public static string Friendly(Exception ex)
        {
            // Disk and permission problems come first, then known network statuses; everything
            // else shows the exception's own message.
            if (IsDiskFull(ex)) return "The disk is full.";
            if (ex is UnauthorizedAccessException) return "No permission to write to the download folder.";
            var w = ex as WebException;
            if (w != null) switch (w.Status)
                {
                    case WebExceptionStatus.NameResolutionFailure: return "Offline: the server couldn't be found.";
                    case WebExceptionStatus.ConnectFailure: return "Couldn't connect to the server.";
                    case WebExceptionStatus.Timeout: return "The server took too long to answer.";
                    case WebExceptionStatus.TrustFailure: case WebExceptionStatus.SecureChannelFailure: return "The secure connection (HTTPS) failed.";
                }
            return ex.Message;
        }
    }
}
