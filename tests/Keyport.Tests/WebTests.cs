/*
 * Starts the real program once as a web app and tests it through its HTTP API. WebApp seeds a
 * saved queue entry, starts the process with --no-open and waits until /api/state answers. The
 * xUnit collection fixture shares that one process, and its state, across every WebTests test.
 * Tests add keys, poll the state's job list by name, and check host and header refusals, folder
 * rules and the desktop files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace Keyport.Tests;

/// <summary>The web app as Program starts it: one keyport on the program's port, with a saved queue to restore.</summary>
public sealed class WebApp : IDisposable
{
    /// <summary>
    /// The fixed address the program listens on; the tests do not choose it.
    /// </summary>
    public const string Origin = "http://127.0.0.1:47819";
    public readonly string Home = App.Home();
    public readonly HttpClient Client = new();
    readonly Process process;

    public WebApp()
    {
        Directory.CreateDirectory(Path.Combine(Home, ".config", "Keyport"));
        // One tab-separated queue entry named Saved, ended with CRLF, which the program must
        // restore on start.
        File.WriteAllText(Path.Combine(Home, ".config", "Keyport", "pending.txt"), "Saved\thttp://127.0.0.1:9/saved.bin\tsaved.bin\t100\t\t" + Home + "\r\n");
        process = Process.Start(App.Info(Home, "--no-open"))!;
        // Polls /api/state up to 100 times, 100 ms apart, before giving up.
        for (int i = 0; i < 100; i++)
        {
            try { Client.GetStringAsync(Origin + "/api/state").Wait(); return; }
            catch { Thread.Sleep(100); }
        }
        throw new TimeoutException("keyport did not start");
    }

    public JsonElement State() => JsonDocument.Parse(Client.GetStringAsync(Origin + "/api/state").Result).RootElement;

    public (HttpStatusCode Code, string Body) Post(string path, string json, bool header = true)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, Origin + path) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        // POSTs carry X-Keyport unless a test leaves it off to check the refusal.
        if (header) req.Headers.Add("X-Keyport", "1");
        var res = Client.Send(req);
        return (res.StatusCode, res.Content.ReadAsStringAsync().Result);
    }

    public void Dispose() { try { process.Kill(); } catch { } }
}

[CollectionDefinition("web")]
public class WebCollection : ICollectionFixture<WebApp> { }

[Collection("web")]
public class WebTests(WebApp app)
{
    JsonElement Find(string name)
    {
        foreach (var j in app.State().GetProperty("jobs").EnumerateArray())
            if (j.GetProperty("name").GetString() == name) return j;
        // A missing job gives a default JsonElement, whose ValueKind is Undefined.
        return default;
    }

    JsonElement WaitFor(string name, string state)
    {
        // Polls for up to 30 seconds, reading the state afresh each time.
        for (int i = 0; i < 300; i++, Thread.Sleep(100))
            if (Find(name) is { ValueKind: JsonValueKind.Object } j && j.GetProperty("state").GetString() == state) return j;
        throw new TimeoutException(name + " never reached " + state + ": " + app.State());
    }

    [Fact]
    public void Page_is_served_at_the_root()
    {
        string page = app.Client.GetStringAsync(WebApp.Origin + "/").Result;
        Assert.Contains("/api/state", page);
        Assert.Contains("X-Keyport", page);
    }

    [Fact]
    public void Added_key_downloads_to_done()
    {
        using var srv = new Server();
        var data = Server.Random(1500000);
        string key = Server.Key(new { url = srv.Put("web.bin", data), name = "Web", file = "web.bin", sha256 = Server.Sha(data) });

        Assert.Equal(HttpStatusCode.OK, app.Post("/api/add", JsonSerializer.Serialize(new { text = key })).Code);

        var job = WaitFor("Web", "Done");
        Assert.Equal(data, File.ReadAllBytes(job.GetProperty("path").GetString()!));
    }

    [Fact]
    public void Saved_queue_is_restored_paused()
    {
        // The fixture's queue entry must come back Paused rather than starting.
        WaitFor("Saved", "Paused");
    }

    [Fact]
    public void Second_start_hands_its_input_to_the_running_one()
    {
        // A .keyport file may hold the plain JSON; the second start hands on what it holds.
        string file = Path.Combine(app.Home, "handed.keyport");
        File.WriteAllText(file, "{\"url\":\"http://127.0.0.1:9/handed.zip\",\"name\":\"Handed\"}");
        // A second start given the file exits 0 after passing it on, and the job is already in the
        // running instance by then.
        var (code, _) = App.Run(app.Home, file);
        Assert.Equal(0, code);
        Assert.Equal(JsonValueKind.Object, Find("Handed").ValueKind);
    }

    [Fact]
    public void Unknown_id_is_gone()
    {
        // An unknown id gets a 400 with a message for the user.
        var (code, body) = app.Post("/api/act", "{\"id\":99999,\"act\":\"pause\"}");
        Assert.Equal(HttpStatusCode.BadRequest, code);
        Assert.Contains("That download is gone.", body);
    }

    [Fact]
    public void Folder_refuses_a_relative_path_and_expands_the_home()
    {
        var (code, body) = app.Post("/api/folder", "{\"path\":\"games/x\"}");
        Assert.Equal(HttpStatusCode.BadRequest, code);
        Assert.Contains("Use a full folder path", body);

        // ~/x expands to the fixture's home, becomes the folder and is created.
        Assert.Equal(HttpStatusCode.OK, app.Post("/api/folder", "{\"path\":\"~/x\"}").Code);
        Assert.Equal(Path.Combine(app.Home, "x"), app.State().GetProperty("folder").GetString());
        Assert.True(Directory.Exists(Path.Combine(app.Home, "x")));
    }

    [Fact]
    public void Foreign_host_and_posts_without_the_header_are_refused()
    {
        var req = new HttpRequestMessage(HttpMethod.Get, WebApp.Origin + "/api/state");
        // A request naming another host on the same port must get no state.
        req.Headers.Host = "rebound.example:47819";
        using (var other = new HttpClient())
        {
            var res = other.Send(req);
            Assert.Contains((int)res.StatusCode, new[] { 403, 404 });
            Assert.DoesNotContain("jobs", res.Content.ReadAsStringAsync().Result);
        }

        // A POST without X-Keyport is answered 404.
        Assert.Equal(HttpStatusCode.NotFound, app.Post("/api/check", "{}", header: false).Code);
    }

    [Fact]
    public void Start_integrates_with_the_desktop()
    {
        string data = Path.Combine(app.Home, "data");
        string entry = File.ReadAllText(Path.Combine(data, "applications", "keyport.desktop"));
        // The desktop entry quotes the binary path and passes the opened file as %f.
        Assert.Contains("Exec=\"" + Path.Combine(AppContext.BaseDirectory, "keyport") + "\" %f", entry);
        Assert.Contains("*.keyport", File.ReadAllText(Path.Combine(data, "mime", "packages", "keyport.xml")));
        Assert.Contains("<svg", File.ReadAllText(Path.Combine(data, "icons", "hicolor", "scalable", "apps", "keyport.svg")));
    }
}
