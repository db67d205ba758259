/*
 * Registers the app with a freedesktop desktop environment for the current user. It writes a
 * .desktop entry, a shared-mime-info package mapping *.keyport files to application/x-keyport, and
 * an SVG icon under the user's XDG data directory. It then refreshes the desktop and MIME
 * databases through external tools. Integrate does nothing when SelfUpdate.Exe is null or empty,
 * and it swallows every exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Keyport;

/// <summary>
/// Desktop integration so the app shows up in the OS like any other program:
/// an app-grid entry, a taskbar/dock icon, and the .keyport file association.
/// </summary>
static class Desktop
{
    public static void Integrate()
    {
        try
        {
            string? exe = SelfUpdate.Exe;
            if (string.IsNullOrEmpty(exe)) return;

            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // When XDG_DATA_HOME is unset or empty, this falls back to ~/.local/share, the XDG
            // default.
            if (string.IsNullOrEmpty(data)) data = Path.Combine(home, ".local", "share");

            string apps = Path.Combine(data, "applications");
            string mime = Path.Combine(data, "mime", "packages");
            string icons = Path.Combine(data, "icons", "hicolor", "scalable", "apps");
            Directory.CreateDirectory(apps);
            Directory.CreateDirectory(mime);
            Directory.CreateDirectory(icons);

            string desktop = $"""
                [Desktop Entry]
                Type=Application
                Name=Keyport
                Comment=Downloads free PC games from a .keyport key
                Exec="{exe}" %f
                Icon=keyport
                Terminal=false
                Categories=Network;FileTransfer;
                MimeType=application/x-keyport;

                """;
            string desktopFile = Path.Combine(apps, "keyport.desktop");
            // Compared before the write below. Exec embeds the exe path, so a moved binary counts
            // as a change and triggers the refresh, while an identical entry skips the external
            // tools.
            bool changed = !File.Exists(desktopFile) || File.ReadAllText(desktopFile) != desktop;
            File.WriteAllText(desktopFile, desktop);
            File.WriteAllText(Path.Combine(mime, "keyport.xml"), """
                <?xml version="1.0" encoding="UTF-8"?>
                <mime-info xmlns="http://www.freedesktop.org/standards/shared-mime-info">
                  <mime-type type="application/x-keyport">
                    <comment>Keyport key</comment>
                    <glob pattern="*.keyport"/>
                  </mime-type>
                </mime-info>

                """);
            // The MIME package and icon are rewritten on every call, whether or not the entry
            // changed.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Keyport.keyport.svg")!)
            using (var f = File.Create(Path.Combine(icons, "keyport.svg")))
                s.CopyTo(f);

            if (!changed) return;     // already integrated
            Quiet("update-mime-database", Path.Combine(data, "mime"));
            Quiet("update-desktop-database", apps);
            // Makes keyport.desktop the default handler, so opening a .keyport file launches this
            // exe with the file path as %f.
            Quiet("xdg-mime", "default", "keyport.desktop", "application/x-keyport");
        }
        catch { /* best effort */ }
    }

    static void Quiet(string cmd, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo(cmd) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            // ArgumentList passes each value as its own argument, so paths containing spaces stay
            // intact.
            foreach (string a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            // Stops waiting after 5000 ms, but the process is not killed.
            p.WaitForExit(5000);
        }
        catch { }
    }
}
