using System;
using System.IO;

namespace Keyport
{
    static class SelfUpdate
    {
        public const string CatalogField = "appLinux";
        public const string AppId = "keyport-linux";
        public const string Ext = ".AppImage";

        /// <summary>
        /// Inside an AppImage, APPIMAGE holds the path of the image file, not the extracted binary,
        /// so the image is the one that gets replaced.
        /// </summary>
#if NETFRAMEWORK
        // net48 has no Environment.ProcessPath; the program's file is its .exe (under Mono too).
        public static string Exe { get { return Environment.GetEnvironmentVariable("APPIMAGE") ?? System.Reflection.Assembly.GetEntryAssembly().Location; } }
#else
        public static string Exe { get { return Environment.GetEnvironmentVariable("APPIMAGE") ?? Environment.ProcessPath; } }
#endif

        public static void Apply(string newFile)
        {
            if (!File.Exists(newFile)) throw new FileNotFoundException("The downloaded update is gone.");
            var me = Exe; var hold = me + ".old";
            // If an old hold file can't be deleted, a unique name is used instead. Cleanup still
            // matches it by the "*.old" suffix.
            try { if (File.Exists(hold)) File.Delete(hold); } catch { hold = me + "." + DateTime.Now.Ticks + ".old"; }
            // The running file is moved aside first, so a name is free for the copy and can be
            // restored.
            try { File.Move(me, hold); }
            catch (UnauthorizedAccessException) { throw new IOException("Keyport can't replace itself in " + Path.GetDirectoryName(me) + " (no permission). The new version is at " + newFile + "."); }
            try { File.Copy(newFile, me); }
            catch { try { File.Move(hold, me); } catch { } throw; }
            // A copied file may lack the execute bit, so rwxr-xr-x is set explicitly.
#if !NETFRAMEWORK
            try { File.SetUnixFileMode(me, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute); } catch { }
#endif
            try { File.Delete(newFile); } catch { }
        }

        public static void Cleanup()
        {
            try
            {
                var dir = Path.GetDirectoryName(Exe); var name = Path.GetFileName(Exe);
                // This removes every leftover hold file from earlier updates, including the
                // tick-named ones.
                foreach (var o in Directory.GetFiles(dir, name + "*.old")) try { File.Delete(o); } catch { }
                var u = Path.Combine(Config.Dir, "update");
                if (Directory.Exists(u)) foreach (var f in Directory.GetFiles(u, "*" + SelfUpdate.Ext)) try { File.Delete(f); } catch { }
            }
            catch { }
        }
    }
}
