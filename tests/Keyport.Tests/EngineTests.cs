/*
 * Drives Job, Links and Updater directly, without the command line, against in-process Servers.
 * Downloads run through RunSync or through Start, Pause and Wait, and their results are read from
 * State, Message, Downloaded, Sources and the files on disk. The remaining tests check the pure
 * rules: link normalising, file names from headers and links, key parsing and its error messages,
 * catalog guards and version comparison.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace Keyport.Tests;

/// <summary>The rules the downloads rest on, through Job, Links and Updater as the programs use them.</summary>
public class EngineTests
{
    /// <summary>
    /// Format 1 stores a chunk bitmap and format 2 a byte range; both describe the same half-done
    /// file, so both must resume it.
    /// </summary>
    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    public void Download_resumes_from_the_part_and_state_files(int format)
    {
        using var srv = new Server();
        var data = Server.Random(3 * 1024 * 1024);
        string dir = App.Home(), url = srv.Put("r.bin", data), part = Path.Combine(dir, "r.bin.part");
        // 1 MiB already held, in chunks of 256 KiB.
        const int have = 1024 * 1024, chunk = 262144;
        var bytes = new byte[data.Length];
        Array.Copy(data, bytes, have);
        // The part file has the full length: the first MiB holds data and the rest zeros.
        File.WriteAllBytes(part, bytes);
        // Format 2 lists the range 1048576-3145727; format 1 lists chunk size 262144 and a bitmap
        // of 4 ones then 8 zeros, 12 chunks in all.
        File.WriteAllText(part + ".state", format == 2
            ? "keyport-state 2\n" + url + "\n" + data.Length + "\n" + have + "-" + (data.Length - 1) + "\n"
            : "keyport-state 1\n" + url + "\n" + data.Length + "\n" + chunk + "\n" + new string('1', have / chunk) + new string('0', (data.Length - have) / chunk) + "\n");
        var job = new Job { Url = url, FileName = "r.bin", Folder = dir, Sha256 = Server.Sha(data) };

        job.RunSync();

        Assert.Equal(JobState.Done, job.State);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir, "r.bin")));
        // Only the 2,097,152 missing bytes may be served again, with at most one byte more.
        Assert.InRange(srv.Served, data.Length - have, data.Length - have + 1);
        // A finished download removes its state file.
        Assert.False(File.Exists(part + ".state"));
    }

    [Fact]
    public void Paused_download_resumes_where_it_stopped_even_with_a_non_ascii_link()
    {
        // 100 ms after each 64 KiB keeps the download running long enough to pause it midway.
        using var srv = new Server { Slow = 100 };
        var data = Server.Random(4 * 1024 * 1024);
        // The non-ASCII query must survive being saved and still match on resume.
        var job = new Job { Url = srv.Put("p.bin", data) + "?from=café", FileName = "p.bin", Folder = App.Home(), Sha256 = Server.Sha(data) };
        job.Start();
        // Polls for up to 20 seconds until at least 1 MiB has arrived.
        for (int i = 0; i < 400 && job.Downloaded < 1024 * 1024; i++) Thread.Sleep(50);
        job.Pause();
        job.Wait(20000);
        Assert.Equal(JobState.Paused, job.State);
        srv.Slow = 0;

        // As the next start restores it from the queue.
        var again = new Job { Url = job.Url, FileName = job.FileName, Folder = job.Folder, Sha256 = job.Sha256 };
        // Reads the part and state files as a fresh start would, so Downloaded must equal the
        // paused job's count.
        again.MarkPausedFromDisk();
        Assert.Equal(job.Downloaded, again.Downloaded);
        again.RunSync();
        Assert.Equal(data, File.ReadAllBytes(again.FinalPath));
    }

    [Fact]
    public void Mirrors_of_the_same_size_share_the_download()
    {
        using Server a = new(), b = new(), other = new();
        var data = Server.Random(4 * 1024 * 1024);
        // other holds a 1000-byte file of that name, so its size differs from the 4 MiB copy.
        other.Put("m.bin", Server.Random(1000));
        var job = Links.FromKey(Server.Key(new { url = a.Put("m.bin", data), mirrors = new[] { b.Put("m.bin", data), other.Root + "m.bin" }, sha256 = Server.Sha(data) }));
        job.Folder = App.Home();

        job.RunSync();

        Assert.Equal(JobState.Done, job.State);
        Assert.Equal(data, File.ReadAllBytes(job.FinalPath));
        // Only the two mirrors whose size matches count as sources, and both must receive ranges.
        Assert.Equal(2, job.Sources);
        Assert.True(a.RangeRequests > 0 && b.RangeRequests > 0, a.RangeRequests + " / " + b.RangeRequests);
        // The mirror of the wrong size gets no ranged request.
        Assert.Equal(0, other.RangeRequests);
    }

    [Fact]
    public void A_link_that_is_gone_falls_to_a_mirror_and_fails_without_one()
    {
        using Server a = new(), b = new();
        var data = Server.Random(5000);
        // The first link answers 404, so the file must come from the mirror.
        var job = new Job { Url = a.Root + "gone.bin", Mirrors = new[] { b.Put("gone.bin", data) }, Folder = App.Home() };
        job.RunSync();
        Assert.Equal(data, File.ReadAllBytes(job.FinalPath));

        job = new Job { Url = a.Root + "gone.bin", Folder = App.Home() };
        job.RunSync();
        Assert.Equal(JobState.Failed, job.State);
        // With no mirror the 404 becomes a failed job carrying this message.
        Assert.Equal("The file is no longer on the server (404).", job.Message);
    }

    [Fact]
    public void Share_links_are_normalised()
    {
        const string id = "1AbCdEfGhIjKlMn";
        // Drive share links of either form become this direct download link with the same id.
        string direct = "https://drive.usercontent.google.com/download?id=" + id + "&export=download&confirm=t";
        Assert.Equal(direct, Links.Normalize("https://drive.google.com/file/d/" + id + "/view?usp=sharing"));
        Assert.Equal(direct, Links.Normalize("https://docs.google.com/uc?export=download&id=" + id));
        // Dropbox links get dl=1, replacing dl=0 or appended after the other query parts.
        Assert.Equal("https://www.dropbox.com/s/x/a.zip?dl=1", Links.Normalize("https://www.dropbox.com/s/x/a.zip?dl=0"));
        Assert.Equal("https://www.dropbox.com/s/x/a.zip?rlkey=k&dl=1", Links.Normalize("https://www.dropbox.com/s/x/a.zip?rlkey=k"));
        // Surrounding spaces are trimmed.
        Assert.Equal("http://example.org/a.zip", Links.Normalize(" http://example.org/a.zip "));
    }

    [Fact]
    public void File_names_come_from_the_headers_or_the_link_and_are_made_safe()
    {
        // filename* is percent-decoded as UTF-8 and wins over the plain filename.
        Assert.Equal("naïve.txt", Links.FileNameFromDisposition("attachment; filename=\"plain.txt\"; filename*=UTF-8''na%C3%AFve.txt"));
        Assert.Equal("a b.zip", Links.FileNameFromDisposition("attachment; filename=\"a b.zip\""));
        // An unquoted name ends at the semicolon.
        Assert.Equal("x.bin", Links.FileNameFromDisposition("attachment; filename=x.bin; size=3"));
        Assert.Null(Links.FileNameFromDisposition("inline"));
        // From a link the last path segment is percent-decoded and the query dropped; a segment
        // such as download gives null.
        Assert.Equal("my game.zip", Links.FileNameFromUrl(new Uri("http://h/files/my%20game.zip?x=1")));
        Assert.Null(Links.FileNameFromUrl(new Uri("http://h/download")));

        // Path parts are dropped for both kinds of slash, so only the last name stays.
        Assert.Equal("passwd", Links.Safe("../../etc/passwd"));
        Assert.Equal("x.txt", Links.Safe("..\\x.txt"));
        // A reserved device name gets an underscore in front.
        Assert.Equal("_con.txt", Links.Safe("con.txt"));
        // A name made only of dots becomes download.
        Assert.Equal("download", Links.Safe("..."));
        // A 204-character name is cut to 150 characters while keeping .zip.
        Assert.Equal(new string('a', 146) + ".zip", Links.Safe(new string('a', 200) + ".zip"));
    }

    [Fact]
    public void Keys_are_read_by_their_rules()
    {
        // Leading text and whitespace inserted into the encoded part must both be ignored.
        var job = Links.FromKey("Install: " + Server.Key(new { url = " http://h/a.zip ", size = 0, sha256 = "ABC", file = "../a.zip", iat = 7 }).Insert(20, "\n  "));
        Assert.Equal("http://h/a.zip", job.Url);
        Assert.Equal("a.zip", job.FileName);
        // A size of 0 is read as unknown, -1.
        Assert.Equal(-1, job.Size);
        // ABC is not kept as a digest.
        Assert.Null(job.Sha256);
        // iat becomes IssuedAt.
        Assert.Equal(7, job.IssuedAt);
        // A key without a signature reports Signed false.
        Assert.False(job.Signed);

        // Each unreadable key throws FormatException with a message for the user: a higher format
        // number, an ftp link, or a payload that doesn't decode.
        Assert.Equal("That key is from a newer Keyport. Update the app.", Assert.Throws<FormatException>(() => Links.FromKey("keyport:9:abc")).Message);
        Assert.Equal("That key has no valid link.", Assert.Throws<FormatException>(() => Links.FromKey("{\"url\":\"ftp://h/a\"}")).Message);
        Assert.Equal("That key is damaged or incomplete.", Assert.Throws<FormatException>(() => Links.FromKey("keyport:1:%%%")).Message);
    }

    [Fact]
    public void Catalog_guard_refuses_paused_replaced_and_withdrawn_keys()
    {
        using var srv = new Server();
        // Puts the catalog under a fresh name so each call reads its own copy, and returns ok or
        // the guard's message.
        string Guard(string catalog, long issued)
        {
            string url = srv.Put(Guid.NewGuid().ToString("N") + ".json", catalog);
            try { Updater.Guard(new Job { Id = "g", Catalog = url, IssuedAt = issued }); return "ok"; }
            catch (Exception e) { return e.Message; }
        }

        // maintenance blocks a key regardless of when it was issued.
        Assert.StartsWith("The publisher paused downloads", Guard("{\"maintenance\":true}", 5));
        // revokedBefore 100 refuses a key issued at 50 and lets one issued at 150 through.
        Assert.Equal("The publisher replaced this key. Get a fresh one from the site.", Guard("{\"revokedBefore\":100}", 50));
        Assert.Equal("ok", Guard("{\"revokedBefore\":100}", 150));
        // A revoked entry for id g with before 100 works the same way for that id alone; an entry
        // without before withdraws every key for it, and the entry for h has no effect on g.
        Assert.Equal("The publisher withdrew this download.", Guard("{\"revoked\":[{\"id\":\"g\",\"before\":100}]}", 50));
        Assert.Equal("ok", Guard("{\"revoked\":[{\"id\":\"g\",\"before\":100},{\"id\":\"h\"}]}", 150));
        Assert.Equal("The publisher withdrew this download.", Guard("{\"revoked\":[{\"id\":\"g\"}]}", 150));
        // A catalog that isn't JSON blocks nothing.
        Assert.Equal("ok", Guard("not json", 1));
    }

    [Fact]
    public void Versions_compare_as_numbers()
    {
        // Parts compare as numbers, so 10 beats 9.
        Assert.True(Updater.Newer("1.10", "1.9"));
        // A leading v is ignored and the first part decides.
        Assert.True(Updater.Newer("v2", "1.9.9.9"));
        // A trailing .0 counts as equal, not newer.
        Assert.False(Updater.Newer("1.2", "1.2.0"));
        // An empty version is never newer.
        Assert.False(Updater.Newer("", "1.0"));
        Assert.True(Updater.Newer("beta", "alpha"));
    }
}
