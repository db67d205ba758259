/*
 * Finds newer versions of installed games and of Keyport itself across the library's catalogs, and
 * screens a job against its catalog's withdrawal data just before a download. Check fetches every
 * catalog fresh, turns each entry's key into a Job through Links.FromKey, and keeps only entries
 * that match and beat the installed version. It gathers these offers and any per-catalog errors in
 * one UpdateResult. Guard reads the same catalogs through a two-minute cache shared under a lock.
 * Newer compares versions numerically on both paths.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Keyport
{
    static class Updater
    {
        public static UpdateResult Check()
        {
            var R = new UpdateResult();
            var inst = Library.Load();
            foreach (var cat in Library.Catalogs())
            {
                Dictionary<string, object> doc;
                // A catalog that fails adds one error line and is skipped, so a result can hold
                // offers and errors together.
                try { doc = Fetch(cat); }
                catch (Exception ex) { R.Errors.Add(cat + ": " + Job.Friendly(ex)); continue; }
                foreach (var g in List(doc, "games"))
                {
                    var key = Str(g, "key");
                    if (key == null) continue;
                    Job o;
                    try { o = Links.FromKey(key); } catch { continue; }
                    // The id inside the key must equal the entry's own id; app keys are ignored
                    // here.
                    if (o.Id == null || o.Id != Str(g, "id") || o.IsApp) continue;
                    var mine = inst.FirstOrDefault(i => i.Catalog == cat && i.Id == o.Id);
                    // Installed 1.2 with Skip set to 1.3 hides a 1.3 offer but still shows 1.4.
                    if (mine == null || !Newer(o.Version, mine.Version) || mine.Skip == o.Version) continue;
                    // A key that names its own catalog keeps it; otherwise the catalog it was
                    // found in is used.
                    if (o.Catalog == null) o.Catalog = cat;
                    o.FromVersion = mine.Version; o.Notes = NotesFor(g, o.Version); o.State = JobState.Offer;
                    // Stay beside the installed game; fall back to the default folder when that is gone.
                    string parent = null;
                    try { if (!string.IsNullOrEmpty(mine.Path)) parent = Path.GetDirectoryName(mine.Path); } catch { }
                    o.Folder = parent != null && Directory.Exists(parent) ? parent : Config.Folder;
                    R.Games.Add(o);
                }
                object al;
                // Only while a publisher key signs. Without one HasNewer and Install refuse
                // unsigned data anyway, so showing this would offer an update nothing applies.
                if (Publisher.Strict && doc.TryGetValue(SelfUpdate.CatalogField, out al) && al is Dictionary<string, object>)
                {
                    var ag = (Dictionary<string, object>)al;
                    var key = Str(ag, "key");
                    // This continue moves on to the next catalog, because the app entry is the
                    // last thing read from this one.
                    if (key == null) continue;
                    Job o;
                    try { o = Links.FromKey(key); } catch { continue; }
                    if (!o.Signed || !o.IsApp || o.Id != SelfUpdate.AppId ||
                        o.Sha256 == null || o.Size <= 0 ||
                        !Updater.Newer(o.Version, BuildInfo.Version)) continue;
                    // When several catalogs offer the app, the highest version wins, and on a tie
                    // the first one found stays.
                    if (R.App == null || Updater.Newer(o.Version, R.App.Version))
                    {
                        o.Name = "Keyport " + o.Version;
                        o.FileName = "Keyport-" + Links.Safe(o.Version) + SelfUpdate.Ext;
                        // SelfUpdate.Cleanup later deletes images left in this folder.
                        o.Folder = Path.Combine(Config.Dir, "update");
                        o.FromVersion = BuildInfo.Version;
                        o.Notes = NotesFor(ag, o.Version);
                        R.App = o;
                    }
                }
            }
            return R;
        }

        /// <summary>
        /// Maps a catalog URL to its fetch time and parsed document; entries are replaced but never
        /// removed.
        /// </summary>
        static readonly Dictionary<string, KeyValuePair<DateTime, Dictionary<string, object>>> cache =
            new Dictionary<string, KeyValuePair<DateTime, Dictionary<string, object>>>();

        // Keeps a fetched catalog for two minutes, so repeated checks don't fetch it again.
        static Dictionary<string, object> FetchCached(string url)
        {
            // The lock is not held during the fetch, so two callers may fetch the same URL at
            // once, and the later write wins.
            lock (cache)
            {
                KeyValuePair<DateTime, Dictionary<string, object>> hit;
                if (cache.TryGetValue(url, out hit) && DateTime.UtcNow - hit.Key < TimeSpan.FromMinutes(2))
                    return hit.Value;
            }
            var doc = Fetch(url);
            lock (cache) cache[url] = new KeyValuePair<DateTime, Dictionary<string, object>>(DateTime.UtcNow, doc);
            return doc;
        }

        // Right before we fetch, because the key might have been pulled since the user read it.
        // If the catalog is unreachable we let it through: GitHub down shouldn't block a download
        // that the signatures already check.
        public static void Guard(Job j)
        {
            Dictionary<string, object> g;
            // Parse and size failures pass the download through too, not only network failures.
            try { g = FetchCached(j.Catalog); }
            catch { return; }
            object m;
            // Only a JSON true pauses downloads; the string "true" or the number 1 does not.
            if (g.TryGetValue("maintenance", out m) && m is bool && (bool)m)
                throw new Exception("The publisher paused downloads for now (maintenance). Try again later.");
            // Everything at once after a leak, before any one game ID is known to be involved.
            long before = Long(g, "revokedBefore");
            // With revokedBefore 1700, a key issued at 1699 is refused but one issued at 1700 is
            // not; a missing field reads as 0 and disables the cutoff.
            if (before > 0 && j.IssuedAt < before)
                throw new Exception("The publisher replaced this key. Get a fresh one from the site.");
            foreach (var r in List(g, "revoked"))
                if (Str(r, "id") == j.Id)
                {
                    long epoch = Long(r, "before");
                    // A matching entry without a positive "before" withdraws every key for that
                    // id.
                    if (epoch <= 0 || j.IssuedAt < epoch)
                        throw new Exception("The publisher withdrew this download.");
                }
        }

        static long Long(Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return 0;
            // Convert.ToInt64 rounds decimals, so 12.7 reads as 13, and a numeric string also
            // converts.
            try { return Convert.ToInt64(v, CultureInfo.InvariantCulture); } catch { return 0; }
        }

        static Dictionary<string, object> Fetch(string url)
        {
            Http.Setup();
            // Ticks divided by 600000000 change once a minute, so the t parameter gives a new URL
            // at most every 60 seconds.
            var r = Http.Create(url + (url.Contains("?") ? "&" : "?") + "t=" + (DateTime.UtcNow.Ticks / 600000000).ToString(), new CookieContainer());
            r.Timeout = 15000; r.ReadWriteTimeout = 15000;
            r.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            using (var resp = Http.Send(r))
            {
                if ((int)resp.StatusCode >= 400) throw new HttpError((int)resp.StatusCode);
                using (var s = resp.GetResponseStream())
                using (var ms = new MemoryStream())
                {
                    var buf = new byte[32768]; int n;
                    while ((n = s.Read(buf, 0, buf.Length)) > 0)
                    {
                        ms.Write(buf, 0, n);
                        // The check follows each chunk, so reading stops at most one 32 KiB buffer
                        // past 8 MiB.
                        if (ms.Length > 8 * 1024 * 1024) throw new IOException("the catalog is too big.");
                    }
                    var doc = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 }
                        .Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(ms.ToArray()).TrimStart('\uFEFF'));
                    if (doc == null) throw new FormatException("the catalog is empty.");
                    return doc;
                }
            }
        }

        // games.json is untrusted input: anything that isn't an object is skipped.
        static IEnumerable<Dictionary<string, object>> List(Dictionary<string, object> d, string k)
        {
            object v;
            // A string is itself enumerable, so it is excluded explicitly.
            if (d == null || !d.TryGetValue(k, out v) || !(v is IEnumerable) || v is string) yield break;
            foreach (var x in (IEnumerable)v)
            {
                var g = x as Dictionary<string, object>;
                if (g != null) yield return g;
            }
        }

        static string Str(Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return null;
            // Numbers are formatted invariantly, so an id of 7 compares as "7"; blank values
            // become null.
            var s = Convert.ToString(v, CultureInfo.InvariantCulture).Trim();
            return s.Length > 0 ? s : null;
        }

        // Up to six non-empty lines from the changelog entry of this version.
        static string[] NotesFor(Dictionary<string, object> g, string version)
        {
            foreach (var e in List(g, "changelog"))
            {
                // Only an exact string match counts, so "1.2" does not match "1.2.0".
                if (Str(e, "version") != version) continue;
                object n;
                if (!e.TryGetValue("notes", out n) || !(n is IEnumerable) || n is string) return null;
                // Blank notes are dropped before counting, so leading blank entries don't use up
                // the six.
                return ((IEnumerable)n).Cast<object>().Select(x => Convert.ToString(x)).Where(x => !string.IsNullOrWhiteSpace(x)).Take(6).ToArray();
            }
            return null;
        }

        // Up to four numeric parts of a version, with an optional leading "v".
        static int[] Parts(string s)
        {
            // Only the numeric prefix is read: "v2.1-beta" gives 2,1,0,0, and a fifth part is
            // ignored.
            var m = Regex.Match(s ?? "", @"^\s*v?(\d+(?:\.\d+){0,3})");
            if (!m.Success) return null;
            var r = new int[4];
            var p = m.Groups[1].Value.Split('.');
            // A part too large for int, such as 99999999999, becomes 0.
            for (int i = 0; i < p.Length; i++) { int v; r[i] = int.TryParse(p[i], out v) ? v : 0; }
            return r;
        }

        // Newer only when it really is, as numbers.
        public static bool Newer(string a, string b)
        {
            if (string.IsNullOrEmpty(a)) return false;
            if (string.IsNullOrEmpty(b)) return true;
            var A = Parts(a); var B = Parts(b);
            // Without numeric prefixes, any textual difference counts as newer, so "beta" and
            // "alpha" are each newer than the other.
            if (A == null || B == null) return !string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
            // Parts are compared in order: 1.10 beats 1.9, and 1.2 equals 1.2.0.
            for (int i = 0; i < 4; i++) if (A[i] != B[i]) return A[i] > B[i];
            return false;
        }
    }
}
