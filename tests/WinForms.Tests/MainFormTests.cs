/*
 * Drives the Windows Forms window through the Ui helper: typing and dropping input, clicking row
 * buttons, closing it and opening it again over the same folders. Each test resets Ui's folders
 * and settings in the constructor and stops its own Server in Dispose. Results are read from row
 * states, Config and the text files under Ui.Dir: library.txt, catalogs.txt, config.ini and
 * pending.txt. The last test starts the program twice as real processes under mono to check that a
 * second start hands its input over and exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Keyport.Tests;

/// <summary>
/// Ui.Dir, Ui.Saves and Config.Connections are static, so the tests in this assembly run one at a
/// time.
/// </summary>
public class MainFormTests : IDisposable
{
    readonly Server srv = new Server();

    public MainFormTests() => Ui.Reset();

    public void Dispose() => srv.Dispose();

    /// <summary>
    /// The name serves as both display name and file name; without an id the key carries no catalog
    /// either.
    /// </summary>
    string Key(string name, byte[] data, string? id = null, string? ver = null) =>
        Server.Key(new { url = srv.Put(name, data), name, file = name, sha256 = Server.Sha(data), id, ver, cat = id == null ? null : srv.Root + "cat.json" });

    /// <summary>
    /// Empty text when no library exists yet.
    /// </summary>
    static string Library() => File.Exists(Path.Combine(Ui.Dir, "library.txt")) ? File.ReadAllText(Path.Combine(Ui.Dir, "library.txt")) : "";

    [Fact]
    public void Typed_key_downloads_and_is_recorded_but_bad_input_only_leaves_a_note()
    {
        var data = Server.Random(600000);
        using var ui = new Ui();

        ui.Type("not a key");
        // Bad input shows a note and adds no row.
        Assert.Equal("That isn't a key, a link or a .keyport file.", ui.Note());
        Assert.Empty(ui.Rows());

        ui.Type(Key("typed.bin", data, "typed", "1.0"));
        ui.Wait("typed.bin", JobState.Done);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(Ui.Saves, "typed.bin")));
        // The library line holds id, version and file name between tabs.
        ui.Until(() => Library().Contains("\ttyped\t1.0\ttyped.bin\t"), "not recorded: " + Library());

        // A library that can't be read just then keeps the items it has.
        using (new FileStream(Path.Combine(Ui.Dir, "library.txt"), FileMode.Open, FileAccess.Read, FileShare.Write))
        {
            // The file is held open with only FileShare.Write, so reads of it fail while this
            // download finishes.
            ui.Type(Key("held.bin", data, "held", "1.0"));
            ui.Until(() => ui.Row("held.bin").LastState == JobState.Done, "held.bin never done");
        }
        // The earlier entry must survive a save made while the library could not be read.
        Assert.Contains("\ttyped\t1.0\ttyped.bin\t", Library());
    }

    [Fact]
    public void Dropped_file_and_text_are_added()
    {
        string file = Path.Combine(Ui.Saves, "drop.keyport");
        File.WriteAllText(file, "{\"url\":\"" + srv.Put("fromfile.bin", Server.Random(1000)) + "\",\"name\":\"FromFile\"}");
        string link = srv.Put("dropped.bin", Server.Random(2000));
        using var ui = new Ui();

        // One drop of a file path list, then one of plain text holding a link.
        ui.Drop(new DataObject(DataFormats.FileDrop, new[] { file }));
        ui.Drop(new DataObject(DataFormats.UnicodeText, link));

        // The .keyport file's name field names its row; the dropped link alone gives its file
        // name.
        ui.Wait("FromFile", JobState.Done);
        ui.Wait("dropped.bin", JobState.Done);
    }

    [Fact]
    public void Running_download_pauses_resumes_and_cancels()
    {
        // One connection and 100 ms after each 64 KiB keep the download running long enough to
        // click.
        Ui.Reset(connections: 1);
        srv.Slow = 100;
        using var ui = new Ui(Key("slow.bin", Server.Random(4 * 1024 * 1024)));
        var row = ui.Row("slow.bin");
        ui.Until(() => row.Job.State == JobState.Running && row.Job.Downloaded > 0, "never running");

        ui.Click(row, "pause");
        ui.Wait("slow.bin", JobState.Paused);
        // Pausing keeps the part file for a later resume.
        Assert.True(File.Exists(Path.Combine(Ui.Saves, "slow.bin.part")));

        ui.Click(row, "resume");
        ui.Until(() => row.Job.State == JobState.Running, "never resumed");

        ui.Click(row, "cancel");
        ui.Until(() => ui.Rows().Count == 0, "row stays");
        // Cancelling removes the row and, once the job stops, its part file.
        ui.Until(() => !row.Job.IsRunning && !File.Exists(Path.Combine(Ui.Saves, "slow.bin.part")), "part file stays");
    }

    [Fact]
    public void Finished_zip_extracts_and_is_removed()
    {
        var zip = new MemoryStream();
        // The archive is disposed before ToArray so its entries are fully written; leaveOpen stops
        // the MemoryStream being disposed along with it.
        using (var z = new ZipArchive(zip, ZipArchiveMode.Create, true))
        using (var w = new StreamWriter(z.CreateEntry("pack/readme.txt").Open())) w.Write("hello");
        using var ui = new Ui(Key("pack.zip", zip.ToArray()));
        var row = ui.Row("pack.zip");
        ui.Wait("pack.zip", JobState.Done);

        ui.Click(row, "extract");
        ui.Until(() => row.Job.ExtractedPath != null && row.Job.State == JobState.Done, "not extracted: " + row.Job.Message);
        // Saves/pack is the folder named after pack.zip; the second pack comes from the entry
        // path.
        Assert.Equal("hello", File.ReadAllText(Path.Combine(Ui.Saves, "pack", "pack", "readme.txt")));

        ui.Click(row, "remove");
        ui.Until(() => ui.Rows().Count == 0, "row stays");
    }

    [Fact]
    public void Offers_update_or_are_skipped()
    {
        string cat = srv.Root + "cat.json";
        File.WriteAllText(Path.Combine(Ui.Dir, "catalogs.txt"), cat + "\n");
        // Two items installed at 1.0 while the catalog offers 2.0 of each, so both appear as Offer
        // rows.
        File.WriteAllText(Path.Combine(Ui.Dir, "library.txt"), cat + "\tnew\t1.0\tnew.bin\t\n" + cat + "\told\t1.0\told.bin\t\n");
        srv.Put("cat.json", "{\"games\":[{\"id\":\"new\",\"key\":\"" + Key("new.bin", Server.Random(3000), "new", "2.0")
            + "\"},{\"id\":\"old\",\"key\":\"" + Key("old.bin", Server.Random(3000), "old", "2.0") + "\"}]}");
        using var ui = new Ui();
        ui.Wait("new.bin", JobState.Offer);
        ui.Wait("old.bin", JobState.Offer);

        ui.Click(ui.Row("new.bin"), "update");
        ui.Wait("new.bin", JobState.Done);
        ui.Until(() => Library().Contains("\tnew\t2.0\tnew.bin\t"), "update not recorded: " + Library());

        ui.Click(ui.Row("old.bin"), "skip");
        ui.Until(() => ui.Rows().Count == 1, "skipped row stays");
        // Skipping keeps 1.0 installed and records 2.0 after an empty field.
        Assert.Contains(cat + "\told\t1.0\told.bin\t\t2.0", Library());
    }

    [Fact]
    public void Connections_cycle_and_are_saved()
    {
        Ui.Reset(connections: 8);
        using var ui = new Ui();
        // From 8 one click gives 16, then 32, then 8 again, each saved to config.ini at once.
        foreach (int n in new[] { 16, 32, 8 })
        {
            ui.Click("connections");
            Assert.Equal(n, Config.Connections);
            Assert.Contains("connections=" + n, File.ReadAllText(Path.Combine(Ui.Dir, "config.ini")));
        }
    }

    [Fact]
    public void Closing_asks_pauses_and_saves_the_queue_that_the_next_window_restores()
    {
        Ui.Reset(connections: 1);
        srv.Slow = 100;
        using (var ui = new Ui(Key("kept.bin", Server.Random(4 * 1024 * 1024))))
        {
            ui.Until(() => ui.Row("kept.bin").Job.State == JobState.Running, "never running");
            // Answering Yes to the close question must pause the download and write it to
            // pending.txt.
            Assert.True(ui.Close(DialogResult.Yes), "closing did not ask");
        }
        Assert.Contains("kept.bin", File.ReadAllText(Path.Combine(Ui.Dir, "pending.txt")));

        using var again = new Ui();
        again.Wait("kept.bin", JobState.Paused);
        // The restored job counts the bytes its part file already holds.
        Assert.True(again.Row("kept.bin").Job.Downloaded > 0);
    }

    [Fact]
    public void Second_start_hands_its_input_to_the_running_window()
    {
        // Two real starts of the program, with a temp folder of their own for the pipe.
        string home = Path.Combine(Ui.Root, "other"), tmp = Path.Combine(home, "tmp");
        Directory.CreateDirectory(tmp);
        Directory.CreateDirectory(Path.Combine(home, ".config", "Keyport"));
        // config.ini sets the save folder to home, where the handed file must appear.
        File.WriteAllText(Path.Combine(home, ".config", "Keyport", "config.ini"), "folder=" + home + "\n");
        ProcessStartInfo Start(params string[] args)
        {
            var psi = new ProcessStartInfo("mono", "\"" + typeof(MainForm).Assembly.Location + "\" " + string.Join(" ", args)) { UseShellExecute = false };
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
            // .NET puts a named pipe's socket file under TMPDIR, so here it lands in tmp, where
            // the test can see it.
            psi.EnvironmentVariables["TMPDIR"] = tmp;
            return psi;
        }
        using var window = Process.Start(Start());
        try
        {
            // Waits up to 20 seconds for the first window's pipe before starting the second.
            for (int i = 0; i < 200 && Directory.GetFiles(tmp, "CoreFxPipe_*").Length == 0; i++) Thread.Sleep(100);
            // The second start must exit 0 within 20 seconds, having passed its key on.
            using (var second = Process.Start(Start(Key("handed.bin", Server.Random(5000), "handed", "1.0"))))
                Assert.True(second.WaitForExit(20000) && second.ExitCode == 0, "the second start did not hand over and exit");

            string lib = Path.Combine(home, ".config", "Keyport", "library.txt");
            // Up to 30 seconds for the library to record the handed download.
            for (int i = 0; i < 300 && !(File.Exists(lib) && File.ReadAllText(lib).Contains("\thanded\t")); i++) Thread.Sleep(100);
            Assert.True(File.Exists(Path.Combine(home, "handed.bin")), "the running window did not download the handed key");
        }
        finally { window.Kill(); }
    }
}
