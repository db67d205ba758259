/*
 * Runs the single app instance: a loopback HttpListener serves the embedded page, a JSON state
 * endpoint that the page polls, and POST endpoints that queue inputs, act on jobs and change
 * settings. Three threads share the job list under gate: the request loop in Run; Scheduler, which
 * starts queued jobs, records finished ones and quits when idle; and UpdateLoop, which adds
 * catalog updates and an app update. TryStart must succeed before Run, since Run uses the listener
 * it created. When it fails, Handoff posts the input to the instance that owns the port. The list
 * is persisted through Config.SaveJobs after changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Keyport;

/// <summary>
/// The Linux desktop app: the download engine behind a web UI served locally on 127.0.0.1
/// and opened in the browser. The page is an embedded resource.
/// </summary>
internal static class Window
{
    private static readonly object gate = new();
    /// <summary>
    /// Jobs added while running come first, because Track inserts at index 0; jobs restored in Run
    /// keep their saved order.
    /// </summary>
    private static readonly List<Job> jobs = new();
    /// <summary>
    /// Ids the page uses to name jobs come from nextId, so a removed job's id is never handed to
    /// another.
    /// </summary>
    private static readonly Dictionary<Job, int> ids = new();
    private static readonly Dictionary<Job, double[]> speed = new();   // [lastDone, lastStamp, emaBytesPerSec]
    /// <summary>
    /// Done jobs already passed to Library.Record, so the Scheduler records each one once.
    /// </summary>
    private static readonly HashSet<Job> recorded = new();
    private static int nextId = 1;

    private static HttpListener? http;
    private static int port;
    /// <summary>
    /// Refreshed by every /api/state poll; the Scheduler's idle watchdog measures from it.
    /// </summary>
    private static DateTime lastSeen = DateTime.UtcNow;
    /// <summary>
    /// The app download started by UpdateLoop; /api/restart installs it once it is Done.
    /// </summary>
    private static Job? appUpdate;
    /// <summary>
    /// Set from the Scheduler and restart threads and read by every loop.
    /// </summary>
    private static volatile bool quit;
    /// <summary>
    /// Auto-reset, so one Set wakes UpdateLoop for a single early check, after which it goes back
    /// to six-hour waits.
    /// </summary>
    private static readonly AutoResetEvent checkNow = new(false);

    private static string? page;    // web UI markup, loaded once

    // ---------------- instance handoff ----------------

    /// <summary>Bind 127.0.0.1:p. Returns false if another instance already holds the port.</summary>
    public static bool TryStart(int p)
    {
        // Stored before binding, because Serve compares the Host header against it.
        port = p;
        try
        {
            http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + p + "/");
            // Start throws when the port is taken, which is how a second instance detects the
            // first.
            http.Start();
            return true;
        }
        catch { return false; }
    }

    /// <summary>Hand a key (or a .keyport file's text) to the instance already running at origin.</summary>
    public static void Handoff(string origin, string input)
    {
        try
        {
            // A keyport: key, or anything that isn't an existing file, is sent as it is. A file's
            // JSON is read here, and Parse on the receiving side treats text starting with { as a
            // key.
            string text = input.StartsWith("keyport:") || !File.Exists(input) ? input : File.ReadAllText(input);
            var req = (HttpWebRequest)WebRequest.Create(origin + "/api/add");
            req.Method = "POST"; req.ContentType = "application/json"; req.Headers["X-Keyport"] = "1";
            byte[] body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new Dictionary<string, string> { ["text"] = text }, JsonCtx.Default.DictionaryStringString));
            using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
            // Errors, including no instance answering, are swallowed; Main opens the page either
            // way.
            using (req.GetResponse()) { }
        }
        catch { }
    }

    /// <summary>
    /// Queue a key, a .keyport file or a link. A link that is already waiting or running in the
    /// list is reported, never added a second time.
    /// </summary>
    public static string? AddInput(string input)
    {
        // Parse throws FormatException for unrecognised text; through /api/add that becomes a 400
        // carrying the message.
        var j = Program.Parse(input);
        j.Folder = Config.Folder;
        lock (gate)
        {
            // Example: the same link added twice while the first is Queued returns the message and
            // queues nothing; once the first is Done or Failed, it can be added again.
            var dup = jobs.FirstOrDefault(x => x.Url == j.Url && x.State != JobState.Done && x.State != JobState.Failed);
            if (dup != null) return (dup.Name ?? dup.Url) + " is already in the list";
            Track(j);
        }
        // When RememberCatalog returns true, UpdateLoop is woken to check that catalog now rather
        // than hours later.
        if (j.Catalog != null && Library.RememberCatalog(j.Catalog)) checkNow.Set();
        Config.SaveJobs(Snapshot());
        return null;
    }

    /// <summary>
    /// Caller must hold gate.
    /// </summary>
    private static void Track(Job j) { jobs.Insert(0, j); ids[j] = nextId++; }
    /// <summary>
    /// A copy taken under the lock, so callers can iterate while other threads add or remove jobs.
    /// </summary>
    private static List<Job> Snapshot() { lock (gate) return jobs.ToList(); }

    // ---------------- main loop ----------------

    public static void Run()
    {
        // Restored jobs get ids before either thread or any request can see the list.
        lock (gate) foreach (var j in Config.LoadJobs()) { jobs.Add(j); ids[j] = nextId++; }
        new Thread(Scheduler) { IsBackground = true, Name = "keyport-scheduler" }.Start();
        new Thread(UpdateLoop) { IsBackground = true, Name = "keyport-updates" }.Start();

        while (!quit)
        {
            HttpListenerContext ctx;
            // GetContext blocks until a request arrives. It throws once http is stopped by the
            // idle watchdog or a restart, which ends the loop.
            try { ctx = http!.GetContext(); }
            catch { break; }
            // Each request is served on the thread pool, so a slow one doesn't hold up the next.
            ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
        }
        Config.SaveJobs(Snapshot());
    }

    private static void Scheduler()
    {
        while (!quit)
        {
            Thread.Sleep(400);
            var list = Snapshot();
            // App downloads don't count toward the limit of two concurrent jobs.
            int active = list.Count(j => j.IsRunning && !j.IsApp);
            // Queued jobs start in list order. With two already running, nothing starts until one
            // finishes, and the next pass 400 ms later tries again.
            foreach (var j in list.Where(j => j.State == JobState.Queued && !j.IsRunning))
            {
                if (active >= 2) break;
                j.Start(); active++;
            }
            foreach (var j in list.Where(j => j.State == JobState.Done && !j.IsApp))
                if (recorded.Add(j)) { Library.Record(j); Config.SaveJobs(Snapshot()); }

            // Idle watchdog: no page has asked for the state in 90 s and nothing is downloading, quit.
            if (DateTime.UtcNow - lastSeen > TimeSpan.FromSeconds(90) && !list.Any(j => j.IsRunning)
                && (appUpdate == null || !appUpdate.IsRunning))
            {
                // Example: the last poll was 91 s ago and no job or app update is running, so quit
                // is set, the list is saved, and stopping the listener ends Run's loop.
                quit = true;
                Config.SaveJobs(list);
                try { http?.Stop(); } catch { }
            }
        }
    }

    /// <summary>Check shortly after start, then every six hours or when asked. An app update is only downloaded when running as an AppImage.</summary>
    private static void UpdateLoop()
    {
        Thread.Sleep(2500);
        while (!quit)
        {
            try
            {
                var result = Updater.Check();
                lock (gate)
                {
                    foreach (var j in result.Games)
                    {
                        // A game that is already on its way (or awaiting review) doesn't get a second entry.
                        bool busy = jobs.Any(x => x.Id == j.Id && x.Catalog == j.Catalog
                            && (x.State == JobState.Offer || x.Version == j.Version));
                        // A result counts as busy when the same Id from the same Catalog is an
                        // Offer, or already has this Version in any state; only a result that
                        // isn't busy is tracked.
                        if (!busy) Track(j);
                    }
                    // An app job replaces an earlier one only when its version is newer and
                    // APPIMAGE is set; otherwise the update found this round is dropped.
                    if (result.App is { } a && (appUpdate == null || Updater.Newer(a.Version, appUpdate.Version))
                        && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("APPIMAGE")))
                    {
                        appUpdate = a; a.Start();
                    }
                }
            }
            catch { }
            // Returns early when checkNow is set by /api/check or AddInput; failures above are
            // swallowed, so the loop keeps waiting for the next check.
            checkNow.WaitOne(TimeSpan.FromHours(6));
        }
    }

    // ---------------- HTTP ----------------

    private static void Serve(HttpListenerContext ctx)
    {
        var req = ctx.Request; var res = ctx.Response;
        try
        {
            // DNS-rebinding / same-domain guard: only our own origin, and writes need X-Keyport.
            string host = req.Headers["Host"] ?? "";
            if (host != "127.0.0.1:" + port && host != "localhost:" + port) { Send(res, 403, "text/plain", "forbidden"); return; }
            string path = req.Url!.AbsolutePath;
            if (req.HttpMethod == "GET" && (path == "/" || path == "/index.html")) { Send(res, 200, "text/html; charset=utf-8", Page()); return; }
            // Only /api/state refreshes lastSeen, so an open page polling it keeps the app alive.
            if (req.HttpMethod == "GET" && path == "/api/state") { lastSeen = DateTime.UtcNow; Send(res, 200, "application/json", State()); return; }
            // Every write needs POST plus X-Keyport: 1. A browser sends a cross-origin request
            // with that custom header only after an OPTIONS preflight, and that preflight lands
            // here as a 404.
            if (req.HttpMethod != "POST" || req.Headers["X-Keyport"] != "1") { Send(res, 404, "text/plain", "not found"); return; }

            string body;
            using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
            // An empty body becomes an empty map, so Str returns null and Int returns 0 for every
            // key.
            var map = body.Length > 0
                ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(body, JsonCtx.Default.DictionaryStringJsonElement)!
                : new Dictionary<string, JsonElement>();
            string? Str(string k) => map.TryGetValue(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            // Non-numbers and values outside int range also read as 0.
            int Int(string k) => map.TryGetValue(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n) ? n : 0;

            string? message = null;
            switch (path)
            {
                case "/api/add":
                    message = AddInput(Str("text") ?? "");
                    break;
                case "/api/act":
                    message = Act(Int("id"), Str("act") ?? "");
                    break;
                case "/api/connections":
                    // Only 8, 16 or 32 are accepted; anything else, including a missing n (read as
                    // 0), becomes 16.
                    Config.Connections = new[] { 8, 16, 32 }.Contains(Int("n")) ? Int("n") : 16;
                    Config.Save();
                    break;
                case "/api/folder":
                {
                    string raw = (Str("path") ?? "").Trim();
                    // Example: ~/Games becomes the home folder followed by /Games.
                    if (raw.StartsWith("~")) raw = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + raw[1..];
                    // A relative path throws here, and the catch below returns it as a 400 error.
                    if (raw.Length == 0 || !Path.IsPathRooted(raw)) throw new IOException("Use a full folder path, like ~/Games.");
                    // If creating the folder throws, the setting is neither changed nor saved.
                    Directory.CreateDirectory(raw);
                    Config.Folder = raw;
                    Config.Save();
                    break;
                }
                case "/api/open-folder":
                    Program.OpenUrl(Config.Folder);
                    break;
                case "/api/check":
                    checkNow.Set();
                    message = "checking for new versions…";
                    break;
                case "/api/restart":
                    message = ApplyAppUpdate();
                    break;
                default:
                    // Unknown paths return before the 200 below, so they get a plain-text body
                    // instead of JSON.
                    Send(res, 404, "text/plain", "not found"); return;
            }
            // A null message, as most actions return, is sent as an empty string.
            Send(res, 200, "application/json", JsonSerializer.Serialize(new Dictionary<string, string> { ["message"] = message ?? "" }, JsonCtx.Default.DictionaryStringString));
        }
        catch (Exception ex)
        {
            // Any exception from the handlers becomes a 400 with Job.Friendly's text. This Send is
            // guarded too, since the response may already have been written.
            try { Send(res, 400, "application/json", JsonSerializer.Serialize(new Dictionary<string, string> { ["error"] = Job.Friendly(ex) }, JsonCtx.Default.DictionaryStringString)); }
            catch { }
        }
    }

    private static string? Act(int id, string act)
    {
        // Every job in the list has an ids entry, because Run and Track each set one when adding.
        Job? j; lock (gate) j = jobs.FirstOrDefault(x => ids[x] == id);
        if (j == null) throw new InvalidOperationException("That download is gone.");
        switch (act)
        {
            case "pause": j.Pause(); break;
            case "retry":
            // Setting Queued hands the job back to the Scheduler, which starts it within its limit
            // of two.
            case "resume": if (!j.IsRunning) j.State = JobState.Queued; break;
            case "update": // a new version of a game you have: pull it
                // Offers from UpdateLoop download nothing until accepted here.
                if (j.State == JobState.Offer) j.State = JobState.Queued;
                break;
            case "skip": // don't offer this version again
                Library.SkipVersion(j);
                Remove(j);
                break;
            case "extract": j.StartExtract(); break;
            case "open":
                // The fallback path Folder/x makes GetDirectoryName yield the folder itself when
                // the job has no file yet.
                Program.OpenUrl(Path.GetDirectoryName(j.ExtractedPath ?? j.FinalPath ?? Path.Combine(j.Folder ?? Config.Folder, "x")) ?? Config.Folder);
                break;
            case "remove":
                // A running job is paused before removal, whereas cancel calls Cancel.
                if (j.IsRunning) j.Pause();
                Remove(j);
                break;
            case "cancel":
                j.Cancel(); Remove(j);
                break;
            default: throw new InvalidOperationException("Unknown action.");
        }
        // Every action that doesn't throw persists the list.
        Config.SaveJobs(Snapshot());
        return null;
    }

    private static void Remove(Job j)
    {
        // The speed entry goes too, so a removed job leaves no sample behind.
        lock (gate) { jobs.Remove(j); speed.Remove(j); }
    }

    private static string? ApplyAppUpdate()
    {
        var a = appUpdate;
        // Only a finished download can be installed; otherwise /api/restart answers 400.
        if (a == null || a.State != JobState.Done) throw new InvalidOperationException("No update ready.");
        SelfUpdate.Apply(a.FinalPath);
        Config.SaveJobs(Snapshot());
        // The delay lets this request's response reach the page before the listener stops, and
        // stopping it frees the port for the new process.
        new Thread(() => { Thread.Sleep(600); quit = true; try { http?.Stop(); } catch { } Thread.Sleep(300);
            // --no-open-wait makes the new process retry binding the port up to 40 times, 250 ms
            // apart, and skip opening another browser tab.
            try { Process.Start(new ProcessStartInfo(SelfUpdate.Exe) { UseShellExecute = false, ArgumentList = { "--no-open-wait" } }); } catch { }
            Environment.Exit(0); })
        { IsBackground = true }.Start();
        return "restarting on v" + a.Version;
    }

    private static string State()
    {
        var list = Snapshot();
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            w.WriteString("version", BuildInfo.Version);
            w.WriteString("publisher", Publisher.Strict ? Publisher.Fingerprint : "");
            w.WriteString("folder", Config.Folder);
            w.WriteNumber("connections", Config.Connections);
            if (appUpdate is { } a)
            {
                w.WriteStartObject("app");
                w.WriteString("version", a.Version);
                w.WriteString("state", a.State.ToString());
                // Fraction from 0 to 1; 0 while the size is unknown or zero.
                w.WriteNumber("progress", a.Size > 0 ? (double)a.Downloaded / a.Size : 0);
                w.WriteString("message", a.Message ?? "");
                // Tells the page whether /api/restart can install the update.
                w.WriteBoolean("installable", !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("APPIMAGE")));
                w.WriteEndObject();
            }
            w.WriteStartArray("jobs");
            foreach (var j in list)
            {
                w.WriteStartObject();
                // A job removed after the snapshot was taken has no id and reports 0.
                int id; lock (gate) ids.TryGetValue(j, out id);
                w.WriteNumber("id", id);
                w.WriteString("name", j.Name ?? j.FileName ?? j.Url);
                w.WriteString("state", j.State.ToString());
                w.WriteNumber("done", j.Downloaded);
                w.WriteNumber("size", j.Size);
                w.WriteNumber("verified", j.Verified);
                w.WriteNumber("connections", j.Connections);
                w.WriteNumber("sources", j.Sources);
                // Speed also advances the job's sample, so each poll moves the average on.
                w.WriteNumber("speed", Speed(j));
                w.WriteNumber("extract", j.ExtractFraction);
                w.WriteBoolean("canExtract", j.CanExtract);
                w.WriteBoolean("signed", j.Signed);
                w.WriteString("message", j.Message ?? "");
                w.WriteString("path", j.ExtractedPath ?? j.FinalPath ?? "");
                w.WriteString("version", j.Version ?? "");
                w.WriteString("from", j.FromVersion ?? "");
                w.WriteString("notes", j.Notes != null ? string.Join(" / ", j.Notes) : "");
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    private static double Speed(Job j)
    {
        lock (gate)
        {
            double now = Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency, done = j.Downloaded;
            // The first call for a job only stores a sample and reports 0.
            if (!speed.TryGetValue(j, out double[]? s)) { speed[j] = new[] { done, now, 0d }; return 0; }
            double dt = now - s[1];
            // Samples closer than 0.5 s apart are skipped, which keeps quick polls from producing
            // noisy rates.
            if (dt >= 0.5)
            {
                double rate = Math.Max(0, (done - s[0]) / dt);
                // Exponential average with weight 0.4 on the newest rate. Example: holding
                // 10,000,000 B/s, a sample of 20,000,000 B/s gives 10,000,000 × 0.6 + 20,000,000 ×
                // 0.4 = 14,000,000.
                s[2] = s[2] <= 0 ? rate : s[2] * 0.6 + rate * 0.4;
                s[0] = done; s[1] = now;
            }
            // Any state but Running zeroes the average, so after a pause the next sample starts
            // from the raw rate.
            if (j.State != JobState.Running) s[2] = 0;
            return Math.Round(s[2]);
        }
    }

    private static string Page()
    {
        // Read from the resource on the first request, then served from this field.
        if (page != null) return page;
        var asm = Assembly.GetExecutingAssembly();
        using Stream s = asm.GetManifestResourceStream("Keyport.ui.html")!;
        using var r = new StreamReader(s, Encoding.UTF8);
        return page = r.ReadToEnd();
    }

    private static void Send(HttpListenerResponse res, int code, string type, string body)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(body);
        res.StatusCode = code; res.ContentType = type;
        // no-store keeps the browser from answering /api/state polls from its cache.
        res.Headers["Cache-Control"] = "no-store";
        // DENY and the policy below stop the page being framed and limit it to its own resources
        // plus inline code.
        res.Headers["X-Frame-Options"] = "DENY";
        res.Headers["Content-Security-Policy"] = "default-src 'self'; style-src 'self' 'unsafe-inline'; script-src 'self' 'unsafe-inline'; img-src 'self' data:";
        res.ContentLength64 = bytes.Length;
        res.OutputStream.Write(bytes, 0, bytes.Length);
        // Closing the output stream completes the response.
        res.OutputStream.Close();
    }
}
