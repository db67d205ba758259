/*
 * Checks that a finished zip unpacks beside itself and that entries which would land outside are
 * refused. The Extract helper builds the zip in a fresh home folder, marks a Job Done with that
 * FinalPath and starts extraction. It then polls until the job is no longer running or Extracting.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Xunit;

namespace Keyport.Tests;

public class ExtractTests
{
    static Job Extract(Action<ZipArchive> fill)
    {
        string dir = App.Home();
        string zip = Path.Combine(dir, "pack.zip");
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create)) fill(z);
        var job = new Job { FinalPath = zip, Folder = dir, State = JobState.Done };
        job.StartExtract();
        // At most 100 polls of 50 ms, 5 seconds in all.
        for (int i = 0; i < 100 && (job.IsRunning || job.State == JobState.Extracting); i++) Thread.Sleep(50);
        return job;
    }

    static void Add(ZipArchive z, string name, string text)
    {
        using var w = new StreamWriter(z.CreateEntry(name).Open());
        w.Write(text);
    }

    [Fact]
    public void Zip_unpacks_into_a_folder_beside_it()
    {
        var job = Extract(z => { Add(z, "readme.txt", "hello"); Add(z, "pack/data/level.txt", "one"); });

        Assert.Equal(JobState.Done, job.State);
        Assert.Null(job.Message);
        // The folder is named after the zip without .zip, and entries keep their own paths inside
        // it.
        Assert.Equal(Path.Combine(Path.GetDirectoryName(job.FinalPath)!, "pack"), job.ExtractedPath);
        Assert.Equal("hello", File.ReadAllText(Path.Combine(job.ExtractedPath!, "readme.txt")));
        Assert.Equal("one", File.ReadAllText(Path.Combine(job.ExtractedPath!, "pack", "data", "level.txt")));
    }

    [Fact]
    public void Zip_with_a_path_out_of_the_folder_is_refused()
    {
        var job = Extract(z => Add(z, "../evil.txt", "bad"));

        // A refused zip leaves the job Done, with a message and no ExtractedPath.
        Assert.Equal(JobState.Done, job.State);
        Assert.Equal("Couldn't extract: the zip has an unsafe path (../evil.txt).", job.Message);
        Assert.Null(job.ExtractedPath);
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(job.FinalPath)!, "evil.txt")));
    }
}
