using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Keyport
{
    // What the publisher's catalog has put on this machine, recorded by catalog
    // plus id, so any number of items can install, update, and show in the list.
    //
    // library.txt: one line per item, tab-separated:
    //     catalog url, id, version, name, installed path, skipped version
    //
    // Written whole-file under one lock rather than appended, because it is read
    // back as the truth about what is on disk.
    internal class Installed
    {
        public string Catalog, Id, Version, Name, Path, Skip;
    }

    internal static class Library
    {
        private static string LibPath { get { return Path.Combine(Config.Dir, "library.txt"); } }
        private static string CatPath { get { return Path.Combine(Config.Dir, "catalogs.txt"); } }

        private static readonly object gate = new object();
        /// <summary>
        /// This is UTF-8 without a BOM, so the first catalog URL does not read back with a BOM in
        /// front of it and fail IsHttp.
        /// </summary>
        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        // strict: a library that can't be read throws rather than reading as empty, for the callers
        // that write the list back, which would otherwise erase every item in it.
        public static List<Installed> Load(bool strict = false)
        {
            var list = new List<Installed>();
            lock (gate)
            {
                try
                {
                    if (!File.Exists(LibPath)) return list;
                    foreach (string line in File.ReadAllLines(LibPath, Encoding.UTF8))
                    {
                        string[] f = line.Split('\t');
                        // A line missing its catalog URL or id is dropped, because those two
                        // fields form the key items are matched by.
                        if (f.Length < 5 || !Links.IsHttp(f[0]) || f[1].Length == 0) continue;
                        list.Add(new Installed { Catalog = f[0], Id = f[1], Version = f[2], Name = f[3], Path = f[4],
                            Skip = f.Length > 5 ? f[5] : "" });
                    }
                }
                catch { if (strict) throw; /* otherwise an unreadable library is an empty library */ }
            }
            return list;
        }

        private static void Save(List<Installed> list)
        {
            lock (gate)
            {
                try
                {
                    Directory.CreateDirectory(Config.Dir);
                    // Name and path are cleaned of tabs and newlines, which would split the line.
                    // Catalog and id pass through unchanged.
                    File.WriteAllLines(LibPath, list.Select(i => string.Join("\t", new[] {
                        i.Catalog, i.Id, i.Version ?? "", Clean(i.Name), Clean(i.Path), i.Skip ?? "" })), Utf8);
                }
                catch { }
            }
        }

        // An item's file finished: remember where it is and which version it is.
        public static void Record(Job j)
        {
            // Only catalog items with both an id and a catalog are recorded. The app's own update
            // never is.
            if (j == null || j.IsApp || j.Id == null || j.Catalog == null) return;
            RememberCatalog(j.Catalog);
            // The read-modify-write holds the lock throughout, so concurrent Record or SkipVersion
            // calls can't overwrite each other. A library that can't be read is left as it is.
            lock (gate)
            {
                List<Installed> list;
                try { list = Load(true); } catch { return; }
                Installed hit = list.FirstOrDefault(i => i.Catalog == j.Catalog && i.Id == j.Id);
                if (hit == null) { hit = new Installed { Catalog = j.Catalog, Id = j.Id }; list.Add(hit); }
                hit.Version = j.Version ?? "";
                hit.Name = j.Name;
                hit.Path = j.FinalPath ?? "";
                // A new install clears any earlier "skip", so a later version prompts again.
                hit.Skip = "";
                Save(list);
            }
        }

        // "Don't ask again": quiet prompting for one version, without hiding the
        // update or changing what installed items are listed as.
        public static void SkipVersion(Job j)
        {
            lock (gate)
            {
                List<Installed> list;
                try { list = Load(true); } catch { return; }
                Installed hit = list.FirstOrDefault(i => i.Catalog == j.Catalog && i.Id == j.Id);
                // A skip is only stored for an item that is already installed.
                if (hit == null) return;
                hit.Skip = j.Version ?? "";
                Save(list);
            }
        }

        // Remember a catalog the user installed from, so it can be listed later.
        public static bool RememberCatalog(string url)
        {
            if (!Links.IsHttp(url)) return false;
            lock (gate)
            {
                try
                {
                    // The comparison is exact and untrimmed, so a URL differing only in
                    // surrounding spaces is appended again, though Catalogs() collapses it when
                    // reading.
                    if (Catalogs().Contains(url)) return false;
                    Directory.CreateDirectory(Config.Dir);
                    File.AppendAllText(CatPath, url + "\r\n", Utf8);
                    return true;
                }
                catch { return false; }
            }
        }

        public static List<string> Catalogs()
        {
            var list = new List<string>();
            try
            {
                if (File.Exists(CatPath))
                    foreach (string s in File.ReadAllLines(CatPath, Encoding.UTF8))
                        if (Links.IsHttp(s) && !list.Contains(s.Trim())) list.Add(s.Trim());
            }
            catch { }
            return list;
        }

        private static string Clean(string s) { return (s ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " "); }
    }

    // Results of one catalog check: the app's own update, if any, the other
    // items, and any errors.
    internal class UpdateResult
    {
        public Job App;
        public readonly List<Job> Games = new List<Job>();
        public readonly List<string> Errors = new List<string>();
    }
}
