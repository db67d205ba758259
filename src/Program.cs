using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Keyport;

/// <summary>
/// Keyport for Linux. One backend, shown as a local web page in the browser.
/// Fetch one bit-exact file instead of following a link:
///   keyport --get &lt;.keyport | key | link&gt; [--dir folder] [--connections N]
///   keyport --updates [--update-app]
///            checks the remembered catalogs for new versions; --update-app also
///            downloads the new app, verifies it and puts it in place.
/// </summary>
internal static class Program
{
    private const int Port = 47819;
    private static readonly string Origin = "http://127.0.0.1:" + Port;

    private static int Main(string[] args)
    {
        try { Console.OutputEncoding = Encoding.UTF8; } catch { }
        Http.Setup();
        Config.Load();
        // These modes run once and exit. They never bind the port, so they work while the app is
        // open.
        if (args.Length > 0 && (args[0] == "--get" || args[0] == "--updates" || args[0] == "--update-app" || args[0] == "--version"))
            return Cli(args);

        string? input = args.FirstOrDefault(a => !a.StartsWith("--"));
        bool wait = args.Contains("--no-open-wait");
        // Second instance: hand the key over and tell the running one to come forward.
        bool running = Window.TryStart(Port);
        // With --no-open-wait (used when restarting after an update), poll up to 40 × 250 ms = 10
        // s for the old process to release the port.
        for (int i = 0; !running && wait && i < 40; i++, running = Window.TryStart(Port))
            Thread.Sleep(250);
        if (!running)
        {
            // Another instance owns the port. Pass the input to it and only bring its page
            // forward.
            if (input != null) Window.Handoff(Origin, input);
            OpenUrl(Origin + "/");
            return 0;
        }

        Desktop.Integrate();
        SelfUpdate.Cleanup();
        if (input != null) Window.AddInput(input);
        // A restart with --no-open-wait relies on the page that is already open.
        if (!args.Contains("--no-open") && !wait) OpenUrl(Origin + "/");

        Window.Run();    // serves the page on this thread until the app quits
        return 0;
    }

    public static void OpenUrl(string target)
    {
        foreach (string browser in new[] { "xdg-open", "gio", "sensible-browser" })
        {
            try
            {
                var psi = new ProcessStartInfo(browser) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                if (browser == "gio") psi.ArgumentList.Add("open");
                psi.ArgumentList.Add(target);
                Process.Start(psi);
                return;
            }
            catch { }
        }
        Console.WriteLine("Open " + target + " in your browser.");
    }

    // ---------------- CLI ----------------

    private static int Cli(string[] args)
    {
        if (args[0] == "--version")
        {
            Console.WriteLine("Keyport " + BuildInfo.Version + " (linux)" + (Publisher.Strict ? " · publisher " + Publisher.Fingerprint : " · open mode"));
            return 0;
        }
        if (args[0] == "--updates" || args[0] == "--update-app")
            return CliUpdates(args[0] == "--update-app");

        if (args.Length < 2) { Console.WriteLine("Usage: keyport --get <file.keyport | key | link> [--dir folder] [--connections N]"); return 2; }

        // The i + 1 bound ensures every option has a value. A trailing flag with no value is
        // ignored.
        for (int i = 2; i + 1 < args.Length; i++)
        {
            // --connections is clamped to 1..32, so 50 becomes 32 and 0 becomes 1. A non-number
            // leaves the setting unchanged.
            if (args[i] == "--dir") Config.Folder = Path.GetFullPath(args[++i]);
            else if (args[i] == "--connections" && int.TryParse(args[++i], out int c)) Config.Connections = Math.Max(1, Math.Min(32, c));
        }

        Job job;
        try { job = Parse(args[1]); }
        catch (Exception ex) { Console.WriteLine("ERROR " + ex.Message); return 2; }
        job.Folder = Config.Folder;
        if (job.Catalog != null) Library.RememberCatalog(job.Catalog);

        var sw = Stopwatch.StartNew();
        job.Start();
        while (job.IsRunning)
        {
            Thread.Sleep(500);
            Console.WriteLine(string.Format("{0,-9} {1,12} / {2,-12} {3} connections · {4} source(s) · verified {5}",
                job.State, job.Downloaded, job.Size, job.Connections, job.Sources, job.Verified));
        }
        double s = sw.Elapsed.TotalSeconds;
        if (job.State == JobState.Done)
        {
            Library.Record(job);
            Console.WriteLine(string.Format("OK {0} · {1} in {2:0.00} s · {3}/s · {4}",
                job.FinalPath, Links.Size(job.Size), s, Links.Size((long)(job.Size / Math.Max(0.001, s))),
                job.Signed ? "signed by " + Publisher.Fingerprint : Publisher.Strict ? "plain link" : "open mode"));
            return 0;
        }
        Console.WriteLine("ERROR " + (job.Message ?? job.State.ToString()));
        return 1;
    }

    private static int CliUpdates(bool applyApp)
    {
        Console.WriteLine("Keyport " + BuildInfo.Version + " · checking " + Library.Catalogs().Count + " catalog(s)");
        var result = Updater.Check();
        foreach (var err in result.Errors) Console.WriteLine("! " + err);
        foreach (var j in result.Games) Console.WriteLine("UPDATE {0} v{1} -> v{2}", j.Name, j.FromVersion, j.Version);
        if (result.App != null) Console.WriteLine("APP    Keyport v{0} -> v{1}", BuildInfo.Version, result.App.Version);
        if (result.Games.Count == 0 && result.App == null) Console.WriteLine("up to date");
        if (!applyApp || result.App == null) return 0;

        Job app = result.App;
        app.Start();
        while (app.IsRunning) Thread.Sleep(300);
        if (app.State != JobState.Done) { Console.WriteLine("ERROR " + (app.Message ?? app.State.ToString())); return 1; }
        try { SelfUpdate.Apply(app.FinalPath); }
        catch (Exception ex) { Console.WriteLine("ERROR " + ex.Message); return 1; }
        Console.WriteLine("OK replaced {0} with v{1} (sha-256 verified).", SelfUpdate.Exe, app.Version);
        return 0;
    }

    public static Job Parse(string s)
    {
        s = (s ?? "").Trim();
        if (s.StartsWith("file://")) s = Uri.UnescapeDataString(s[7..]);
        // Keys are tested before paths, so text that looks like a key is never treated as a file
        // name. A .keyport file's plain JSON, as Window.Handoff passes it on, is a key too.
        if (Links.LooksLikeKey(s) || s.StartsWith("{")) return Links.FromKey(s);
        // The length cap avoids probing the file system with very long pasted text.
        if (s.Length < 4096 && File.Exists(s)) return Links.FromKeyFile(s);
        if (Links.IsHttp(s)) return new Job { Url = s, Name = s };
        throw new FormatException("That isn't a key, a .keyport file or a link.");
    }
}
