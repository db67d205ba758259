/*
 * Runs the command-line program against an in-process Server and checks exit codes, printed lines
 * and the files left behind. Each test builds a key with Server.Key, runs App.Run with a home
 * folder and arguments, then reads the output, the downloaded file and the text files under
 * .config/Keyport. As the tests assert, exit code 0 means success, 1 a failed download and 2
 * unusable input.
 */
using System.IO;
using Xunit;

namespace Keyport.Tests;

public class CliTests
{
    [Fact]
    public void Get_key_brings_the_file_over_several_connections_and_checks_it()
    {
        using var srv = new Server();
        // 3,145,851 bytes: three MiB plus 123, so the size is not a whole number of MiB.
        var data = Server.Random(3 * 1024 * 1024 + 123);
        // cat names a catalog URL that is never put on the server; the test only checks that it
        // gets recorded.
        string home = App.Home(), dir = Path.Combine(home, "out"), cat = srv.Root + "cat.json";
        string key = Server.Key(new { url = srv.Put("game.bin", data), name = "Game", file = "game.bin", size = data.Length, sha256 = Server.Sha(data), id = "game", ver = "1.0", cat });

        var (code, output) = App.Run(home, "--get", key, "--dir", dir, "--connections", "4");

        Assert.Equal(0, code);
        Assert.Contains("OK " + Path.Combine(dir, "game.bin"), output);
        Assert.Contains("open mode", output);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir, "game.bin")));
        // More than one ranged request covering over one byte shows the download was split across
        // connections.
        Assert.True(srv.RangeRequests > 1, "ranges: " + srv.RangeRequests);
        string config = Path.Combine(home, ".config", "Keyport");
        // Library lines are tab-separated and begin with catalog, id, version and name.
        Assert.StartsWith(cat + "\tgame\t1.0\tGame\t", File.ReadAllText(Path.Combine(config, "library.txt")));
        Assert.Equal(cat, File.ReadAllText(Path.Combine(config, "catalogs.txt")).Trim());
    }

    [Fact]
    public void Get_key_with_a_wrong_sha256_fails_and_leaves_no_file()
    {
        using var srv = new Server();
        var data = Server.Random(700000);
        string home = App.Home(), dir = Path.Combine(home, "out");
        // The digest of a single zero byte cannot match the served data, so verification must
        // fail.
        string key = Server.Key(new { url = srv.Put("game.bin", data), file = "game.bin", sha256 = Server.Sha(new byte[1]) });

        var (code, output) = App.Run(home, "--get", key, "--dir", dir);

        Assert.Equal(1, code);
        Assert.Contains("ERROR The file arrived damaged (SHA-256 mismatch)", output);
        // Directory.GetFiles throws on a missing folder, so this also requires the output folder
        // to exist while holding no file at all, part files included.
        Assert.Empty(Directory.GetFiles(dir));
    }

    [Fact]
    public void Get_without_a_key_file_or_link_exits_2()
    {
        string home = App.Home();
        var (code, output) = App.Run(home, "--get", "not a key at all");
        Assert.Equal(2, code);
        Assert.Contains("ERROR That isn't a key, a .keyport file or a link.", output);

        (code, output) = App.Run(home, "--get");
        // Without an argument after --get the program prints usage and still exits 2.
        Assert.Equal(2, code);
        Assert.StartsWith("Usage: keyport --get", output);
    }

    [Fact]
    public void Get_completes_when_the_server_answers_ranges_with_the_whole_file()
    {
        // With IgnoreRanges every request gets a 200 and the whole file, so the download can't
        // rely on ranged pieces.
        using var srv = new Server { IgnoreRanges = true };
        var data = Server.Random(2 * 1024 * 1024);
        string home = App.Home(), dir = Path.Combine(home, "out");
        // The key has no file field, so the saved name must come from the link's last segment.
        string key = Server.Key(new { url = srv.Put("whole.bin", data), sha256 = Server.Sha(data) });

        var (code, output) = App.Run(home, "--get", key, "--dir", dir);

        Assert.Equal(0, code);
        Assert.Contains("OK ", output);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir, "whole.bin")));
    }

    [Fact]
    public void Updates_offers_a_newer_version_until_it_is_skipped()
    {
        using var srv = new Server();
        var data = Server.Random(1000);
        string home = App.Sandbox, cat = srv.Root + "cat.json", url = srv.Put("game.bin", data);
        Assert.Equal(0, App.Run(home, "--get", Server.Key(new { url, name = "Game", id = "game", ver = "1.0", cat }), "--dir", Path.Combine(home, "out")).Code);
        string v2 = Server.Key(new { url, name = "Game", id = "game", ver = "1.2", cat });
        // The catalog now lists the same id with a 1.2 key and a changelog.
        srv.Put("cat.json", "{\"games\":[{\"id\":\"game\",\"key\":\"" + v2 + "\",\"changelog\":[{\"version\":\"1.2\",\"notes\":[\"faster\"]}]}]}");
        // A second catalog the server doesn't hold; its 404 must be reported without stopping the
        // check of the first.
        File.AppendAllText(Path.Combine(home, ".config", "Keyport", "catalogs.txt"), srv.Root + "gone.json\n");

        var (code, output) = App.Run(home, "--updates");
        Assert.Equal(0, code);
        Assert.Contains("UPDATE Game v1.0 -> v1.2", output);
        Assert.Contains("! " + srv.Root + "gone.json: The file is no longer on the server (404).", output);
        // Without a publisher key there is no app update to apply: --update-app ends after the check.
        (code, output) = App.Run(home, "--update-app");
        Assert.Equal(0, code);
        Assert.Contains("UPDATE Game v1.0 -> v1.2", output);

        // Recording 1.2 as skipped must hide that offer on the next check.
        Library.SkipVersion(new Job { Catalog = cat, Id = "game", Version = "1.2" });
        (code, output) = App.Run(home, "--updates");
        Assert.Contains("up to date", output);
        Assert.DoesNotContain("UPDATE", output);
    }

    [Fact]
    public void Version_tells_open_mode()
    {
        var (code, output) = App.Run(App.Home(), "--version");
        Assert.Equal(0, code);
        // The version line joins BuildInfo.Version, the platform and the mode with a middle dot.
        Assert.Equal("Keyport " + BuildInfo.Version + " (linux) · open mode", output.Trim());
    }
}
