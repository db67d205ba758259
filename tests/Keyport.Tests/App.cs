/*
 * Runs the built keyport executable as a child process whose HOME and XDG folders sit under a
 * fresh temp folder and whose PATH points nowhere, then returns its standard output and exit code.
 * The module initializer points this test process's own XDG_CONFIG_HOME at Sandbox before any test
 * runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace Keyport.Tests;

/// <summary>Runs the built keyport executable as a user does, with its own HOME.</summary>
static class App
{
    /// <summary>The home whose config folder this test process's own Config.Dir points at.</summary>
    public static readonly string Sandbox = Home();

    [ModuleInitializer]
    internal static void Init() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Sandbox, ".config"));

    public static string Home()
    {
        // The "N" format gives 32 hex digits without dashes, so every call gets its own folder.
        string home = Path.Combine(Path.GetTempPath(), "keyport-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(home, ".config"));
        return home;
    }

    public static ProcessStartInfo Info(string home, params string[] args)
    {
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "keyport"))
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["HOME"] = home;
        psi.Environment["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
        // Removed so that the parent's value does not reach the child.
        psi.Environment.Remove("XDG_DOWNLOAD_DIR");
        psi.Environment["XDG_DATA_HOME"] = Path.Combine(home, "data");
        // No browser: the page stays unopened.
        psi.Environment["PATH"] = "/nonexistent";
        return psi;
    }

    public static (int Code, string Out) Run(string home, params string[] args)
    {
        using var p = Process.Start(Info(home, args))!;
        // Standard output is read to its end before waiting, so a full pipe buffer cannot block
        // the child; after that the child gets up to 120 seconds to exit and is killed if it does
        // not.
        string output = p.StandardOutput.ReadToEnd();
        if (!p.WaitForExit(120000)) p.Kill();
        return (p.ExitCode, output);
    }
}
