using System;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace Keyport;

/// <summary>
/// FSCTL_SET_SPARSE: sparse files are first-class on ext4, so a random-offset
/// write allocates only the touched extent and unwritten holes stay unallocated.
/// </summary>
internal static partial class Native
{
    /// <summary>
    /// Empty body: this call has no effect on the file.
    /// </summary>
    public static void SetSparse(SafeFileHandle h, bool on)
    {
    }

    public static void ClearSparse(string path)
    {
    }

    /// <summary>What the desktop's "Downloads" folder actually is: XDG_DOWNLOAD_DIR from
    /// user-dirs.dirs, else the freedesktop default, else $HOME as a last resort.</summary>
    public static string DownloadsFolder()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        try
        {
            string cfg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } x
                ? x : Path.Combine(home, ".config");
            string file = Path.Combine(cfg, "user-dirs.dirs");
            if (File.Exists(file))
                foreach (string raw in File.ReadAllLines(file))
                {
                    string t = raw.Trim();
                    if (t.StartsWith("XDG_DOWNLOAD_DIR="))
                    {
                        // The prefix "XDG_DOWNLOAD_DIR=" is 17 characters. The value is unquoted
                        // and $HOME is expanded, so "$HOME/Downloads" becomes "/home/u/Downloads".
                        string d = t[17..].Trim('"').Replace("$HOME", home);
                        // A configured folder that doesn't exist is skipped, and the search falls
                        // through to the default.
                        if (d.Length > 0 && Directory.Exists(d)) return d;
                    }
                }
        }
        catch { }
        string def = Path.Combine(home, "Downloads");
        // $HOME is the last resort, so the result is never an empty or missing folder.
        return Directory.Exists(def) ? def : home;
    }
}
