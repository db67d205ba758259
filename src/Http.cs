/*
 * Handles the network and key side of downloads. Http applies process-wide connection settings
 * once, builds requests that share a cookie container, and returns error responses instead of
 * throwing. Links rewrites share links, derives safe file names from headers and URLs, and parses
 * key text into a Job. FromKey uses Publisher's base64url decoder, and under Strict mode its ECDSA
 * P-256 check. Config stores the save folder and connection count in an ini file and writes
 * unfinished jobs to a tab-separated file for resume. LoadJobs falls back to Config.Folder, so
 * Load should run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Keyport
{
    /// <summary>
    /// ServicePointManager settings affect ServicePoint objects created afterwards, so Setup is
    /// meant to run before the first Create or Send.
    /// </summary>
    internal static class Http
    {
        /// <summary>
        /// Not locked. The body only assigns fixed values, so two first calls racing each other end
        /// in the same state.
        /// </summary>
        private static bool ready;

        public static void Setup()
        {
            if (ready) return;
            ready = true;

            // The defaults are what burn time on big downloads.
            ServicePointManager.DefaultConnectionLimit = 64;

            // 100-continue adds a round trip before every request body we never send.
            ServicePointManager.Expect100Continue = false;

            // Only our own tiny writes (resume offsets, cookie replay) flow this way.
            // The payload is streamed, so disabling Nagle can't throttle a transfer.
            ServicePointManager.UseNagleAlgorithm = false;

            // SecurityProtocol can throw when a flag is unsupported, and the empty catch lets
            // Setup finish regardless. A value of 0 (SystemDefault) is left alone, because OR-ing
            // in Tls12 would swap the OS-chosen set for an explicit list.
            try
            {
                // Add rather than overwrite, keeping whatever the OS already allows.
                if (ServicePointManager.SecurityProtocol != 0)
                    ServicePointManager.SecurityProtocol = ServicePointManager.SecurityProtocol | SecurityProtocolType.Tls12;
            }
            catch { }
        }

        /// <summary>
        /// Passing the same CookieContainer to every request of one download lets a later request
        /// see cookies set by an earlier response, such as a confirmation page.
        /// </summary>
        public static HttpWebRequest Create(string url, CookieContainer cookies)
        {
            var r = (HttpWebRequest)WebRequest.Create(url);
            r.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) Keyport/1.0";
            r.AllowAutoRedirect = true;
            r.MaximumAutomaticRedirections = 10;
            // Both values are in milliseconds. Timeout bounds getting the response, and
            // ReadWriteTimeout bounds each read or write on its stream.
            r.Timeout = 30000;
            r.ReadWriteTimeout = 30000;  // 30s of silence is a stall, not a download
            // With decompression off, Content-Length and Range offsets refer to the same bytes
            // that are read from the stream.
            r.AutomaticDecompression = DecompressionMethods.None;
            r.CookieContainer = cookies;
            r.KeepAlive = true;          // one connection, many requests
            return r;
        }

        /// <summary>
        /// Callers must check StatusCode, because a 404 comes back like a 200. Only failures that
        /// have no response, such as DNS errors, timeouts or resets, are rethrown, and the bare
        /// throw keeps the stack trace.
        /// </summary>
        public static HttpWebResponse Send(HttpWebRequest r)
        {
            try
            {
                return (HttpWebResponse)r.GetResponse();
            }
            catch (WebException we)
            {
                // 4xx/5xx throw, but the body and the headers are still valid.
                var er = we.Response as HttpWebResponse;
                if (er != null) return er;
                throw;
            }
        }

        public static long TotalFromContentRange(string cr)
        {
            if (cr == null) return -1;
            int slash = cr.LastIndexOf('/');
            long n;
            if (slash < 0 || !long.TryParse(cr.Substring(slash + 1).Trim(), out n)) return -1;
            return n;
        }

        /// <summary>
        /// "bytes 100-199/5000" gives 100. Null becomes "" so the match fails. The pattern is
        /// case-sensitive, so "Bytes 100-" also gives -1, as does a first offset too large for a
        /// long.
        /// </summary>
        public static long FirstFromContentRange(string cr)
        {
            Match m = Regex.Match(cr ?? "", @"bytes\s+(\d+)-");
            long n;
            return m.Success && long.TryParse(m.Groups[1].Value, out n) ? n : -1;
        }
    }

    internal static class Links
    {
        public static bool IsHttp(string s)
        {
            Uri u;
            return !string.IsNullOrEmpty(s) && Uri.TryCreate(s.Trim(), UriKind.Absolute, out u) &&
                   (u.Scheme == "http" || u.Scheme == "https");
        }

        public const string KeyPrefix = "keyport:1:";

        /// <summary>
        /// Accepts any key version after leading whitespace. Unlike FromKey, it rejects loose JSON
        /// and rejects text placed before the marker.
        /// </summary>
        public static bool LooksLikeKey(string s)
        {
            return s != null && s.TrimStart().StartsWith("keyport:", StringComparison.OrdinalIgnoreCase);
        }

        public static string Normalize(string url)
        {
            url = url.Trim();

            // Google Drive share links aren't downloadable: the page is an HTML
            // interstitial, and following it saves a useless page. Here the id is
            // IN the URL, so it can go straight to the download endpoint.
            Match m = Regex.Match(url,
                @"^https?://(?:drive|docs)\.google\.com/(?:file/d/|open\?id=|uc\?(?:[^#]*&)?id=)([\w-]{10,})",
                RegexOptions.IgnoreCase);
            if (m.Success)
                return "https://drive.usercontent.google.com/download?id=" + m.Groups[1].Value +
                       "&export=download&confirm=t";

            // Dropbox share links save an HTML preview unless forced. ?dl=1 wants the
            // raw file.
            Uri u;
            if (Uri.TryCreate(url, UriKind.Absolute, out u) && u.Host.EndsWith("dropbox.com", StringComparison.OrdinalIgnoreCase))
            {
                // Every dl=0 occurrence is replaced, and ${1} keeps its own "?" or "&" separator.
                if (Regex.IsMatch(url, @"[?&]dl=0"))
                    return Regex.Replace(url, @"([?&])dl=0", "${1}dl=1");
                if (!Regex.IsMatch(url, @"[?&]dl=1"))
                    return url + (url.Contains("?") ? "&" : "?") + "dl=1";
            }

            return url;
        }

        /// <summary>
        /// Matches hosts ending in either suffix. A null Uri gives false.
        /// </summary>
        public static bool IsGoogle(Uri u)
        {
            return u != null && (u.Host.EndsWith("google.com", StringComparison.OrdinalIgnoreCase) || u.Host.EndsWith("googleusercontent.com", StringComparison.OrdinalIgnoreCase));
        }

        // Google Drive's "can't scan for viruses" page: rebuild the URL its
        // download form would submit to.
        public static string DriveConfirm(string html, Uri baseUri)
        {
            // The regex reads attributes left to right, so both attribute orders are tried. No
            // download-form means null.
            Match f = Regex.Match(html, "<form[^>]*id=\"download-form\"[^>]*action=\"([^\"]+)\"", RegexOptions.IgnoreCase);
            if (!f.Success)
                f = Regex.Match(html, "<form[^>]*action=\"([^\"]+)\"[^>]*id=\"download-form\"", RegexOptions.IgnoreCase);
            if (!f.Success) return null;

            // Attribute values arrive HTML-encoded, so "&amp;" in the action becomes "&" before
            // resolving.
            string action = WebUtility.HtmlDecode(f.Groups[1].Value);

            var q = new StringBuilder();
            // Each hidden input anywhere in the page becomes one query parameter, in document
            // order. Names and values are HTML-decoded, then percent-encoded, so value="a&amp;b"
            // yields "a%26b". An input without a name is skipped, and one without a value sends an
            // empty string.
            foreach (Match m in Regex.Matches(html, @"<input[^>]*type=""hidden""[^>]*>", RegexOptions.IgnoreCase))
            {
                Match nm = Regex.Match(m.Value, @"name=""([^""]+)""");
                Match vm = Regex.Match(m.Value, @"value=""([^""]*)""");
                if (!nm.Success) continue;
                q.Append(q.Length == 0 ? "?" : "&");
                q.Append(Uri.EscapeDataString(WebUtility.HtmlDecode(nm.Groups[1].Value)));
                q.Append("=");
                q.Append(Uri.EscapeDataString(vm.Success ? WebUtility.HtmlDecode(vm.Groups[1].Value) : ""));
            }

            Uri target;
            if (!Uri.TryCreate(baseUri, action, out target)) return null;
            return target.GetLeftPart(UriPartial.Path) + q;
        }

        // file.bin from Content-Disposition. RFC 5987 (filename*) wins over filename.
        public static string FileNameFromDisposition(string cd)
        {
            if (string.IsNullOrEmpty(cd)) return null;

            // The charset and language parts are matched but not used. UnescapeDataString decodes
            // as UTF-8, so "filename*=UTF-8''na%C3%AFve.txt" gives "naïve.txt". The value ends at
            // the next semicolon.
            Match m = Regex.Match(cd, @"filename\*\s*=\s*(?:[\w-]+)?'[^']*'([^;]+)", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                try { return Uri.UnescapeDataString(m.Groups[1].Value.Trim().Trim('"')); }
                catch { /* fall through to the plain form */ }
            }
            // The quoted form is tried first so a quoted name may contain ";". The unquoted form
            // stops at ";". "filename*=" never matches here, because "*" is neither whitespace nor
            // "=".
            m = Regex.Match(cd, @"filename\s*=\s*""([^""]+)""", RegexOptions.IgnoreCase);
            if (!m.Success) m = Regex.Match(cd, @"filename\s*=\s*([^;]+)", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }

        // Last path segment of a URL, decoded. Only when it looks like a file name:
        // no extension means it's a route ("/download"), not a payload name.
        public static string FileNameFromUrl(Uri u)
        {
            // A trailing slash is trimmed first, so "/files/a.zip/" gives "a.zip". "/download" has
            // no 1–6 character alphanumeric extension and gives null, while "/v1.2" passes. If
            // decoding throws, the result is null.
            if (u == null) return null;
            string path;
            try { path = Uri.UnescapeDataString(u.AbsolutePath.TrimEnd('/')); }
            catch { return null; }

            int slash = path.LastIndexOf('/');
            if (slash >= 0) path = path.Substring(slash + 1);
            if (!Regex.IsMatch(path, @"\.[A-Za-z0-9]{1,6}$")) return null;
            return path;
        }

        // One path component, stripped of everything a Windows filesystem refuses.
        public static string Safe(string name)
        {
            if (string.IsNullOrEmpty(name)) return "download";

            // Both separators become backslashes so only the text after the last one survives:
            // "a/b\c.txt" gives "c.txt".
            name = name.Replace('/', '\\');
            int slash = name.LastIndexOf('\\');
            if (slash >= 0) name = name.Substring(slash + 1);

            // Each invalid character becomes "_". Trailing dots and spaces are then removed, since
            // Windows drops them silently and the name on disk would differ.
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            name = name.Trim().TrimEnd('.', ' ');

            // Keep well under MAX_PATH, keeping a short extension.
            if (name.Length > 150)
            {
                string ext = Path.GetExtension(name);
                if (ext.Length > 12) ext = "";
                name = name.Substring(0, 150 - ext.Length) + ext;
            }
            // Reserved device names are checked without extension and case-insensitively:
            // "con.txt" becomes "_con.txt" and "COM1" becomes "_COM1".
            if (Regex.IsMatch(Path.GetFileNameWithoutExtension(name).ToUpperInvariant(),
                              "^(CON|PRN|AUX|NUL|COM\\d|LPT\\d)$")) name = "_" + name;

            // A name made only of dots and spaces ends up empty and falls back to "download".
            return name.Length > 0 ? name : "download";
        }

        // ---- .keyport jobs ----

        // A key file is tiny; refuse anything over 256 KB.
        public static Job FromKeyFile(string path)
        {
            // 262144 is 256 × 1024. The length is checked before the text is read, so an oversized
            // file is never loaded. A missing file throws from FileInfo.Length.
            if (new FileInfo(path).Length > 262144) throw new FormatException("That file isn't a valid key.");
            return FromKey(File.ReadAllText(path, Encoding.UTF8));
        }

        // Three forms: the loose JSON you write by hand, an (unsigned) payload, or a
        // signed "keyport:2:<payload>.<signature>".
        //
        // Whitespace is stripped FIRST, all of it, so a wrapped payload still reads.
        // Text before the marker is ignored, so "Install: keyport:2:..." works.
        public static Job FromKey(string text)
        {
            // Null becomes "" and a leading BOM is removed. Every whitespace character is then
            // deleted, including spaces inside loose-JSON string values, so "My Game" is parsed as
            // "MyGame".
            text = Regex.Replace((text ?? "").Trim().TrimStart('\uFEFF'), @"\s", "");

            string json;
            bool verified = false;
            if (text.StartsWith("{"))
            {
                if (Publisher.Strict) throw new FormatException("Unsigned key: Keyport only accepts keys signed by the publisher.");
                json = text;   // loose JSON for your own testing
            }
            else
            {
                // The marker is found case-insensitively, and everything before it is discarded.
                int kp = text.IndexOf("keyport:", StringComparison.OrdinalIgnoreCase);
                if (kp < 0) throw new FormatException("That isn't a valid key.");
                string rest = text.Substring(kp);

                // Only "keyport:2:" (signed) and "keyport:1:" (unsigned) continue. "keyport:3:" or
                // any other text after "keyport:" gets the update message.
                bool signed = rest.StartsWith("keyport:2:", StringComparison.OrdinalIgnoreCase);
                if (!signed && !rest.StartsWith(KeyPrefix, StringComparison.OrdinalIgnoreCase))
                    throw new FormatException("That key is from a newer Keyport. Update the app.");

                // Strict: NEVER parse an unsigned key (keyport:1:).
                if (!signed && Publisher.Strict)
                    throw new FormatException("Unsigned key: Keyport only accepts keys signed by the publisher.");

                byte[] data;
                byte[] sig = null;
                // Any failure in this block, such as invalid base64, a signed key with no dot, or
                // a null argument, becomes the one "damaged or incomplete" error.
                try
                {
                    // Both accepted prefixes are 10 characters, so Substring(10) skips either one.
                    // A signed body splits at its first dot: payload before it, signature after
                    // it.
                    string body = rest.Substring(10);
                    int dot = body.IndexOf('.');
                    if (signed)
                    {
                        if (dot < 0) throw new FormatException();
                        sig = Publisher.B64u(body.Substring(dot + 1));
                        body = body.Substring(0, dot);
                    }
                    // Byte i is XORed with KeyPad[i % KeyPad.Length], which is self-inverse. The
                    // signature is later checked against these XORed bytes, not the base64 text.
                    data = Publisher.B64u(body);
                    // Obfuscation only: it stops casual tampering/peeking, it is NOT
                    // the security model. Authenticity is what the signature is for.
                    for (int i = 0; i < data.Length; i++) data[i] ^= KeyPad[i % KeyPad.Length];
                }
                catch { throw new FormatException("That key is damaged or incomplete."); }

                // Verification runs only under Strict. Otherwise a keyport:2 key is parsed without
                // checking its signature, and Signed stays false.
                if (signed && Publisher.Strict)
                {
                    // Verify before the payload is parsed.
                    verified = Publisher.Verify(data, sig);
                    if (!verified)
                        throw new FormatException("This key isn't signed by the publisher (or was altered). Blocked.");
                }

                // Here, BEFORE the url is used anywhere.
                json = Encoding.UTF8.GetString(data);
            }

            Dictionary<string, object> d;
            // JavaScriptSerializer returns JSON numbers as int, long or decimal and arrays as
            // object lists. Malformed JSON, or JSON that isn't an object, fails here. The literal
            // "null" yields null and is caught below.
            try { d = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json); }
            catch { throw new FormatException("That key is damaged or incomplete."); }
            if (d == null) throw new FormatException("That isn't a valid key.");

            // url is the only required field. Everything after it is optional.
            string url = Str(d, "url");
            if (!IsHttp(url)) throw new FormatException("That key has no valid link.");

            var j = new Job();
            j.Signed = verified;
            // Optional catalog fields: keys without them behave exactly as before.
            j.Id = Str(d, "id");
            j.Version = Str(d, "ver");
            j.Kind = Str(d, "kind");
            // A missing, unconvertible or non-positive iat leaves IssuedAt at its default.
            long iat = Long(d, "iat");
            if (iat > 0) j.IssuedAt = iat;
            object mv;
            // The string check excludes a plain string, which is itself an IEnumerable of
            // characters. Each entry is kept if it is http(s) and not already present after
            // trimming, and order is preserved. If none survive, Mirrors stays unset.
            if (d.TryGetValue("mirrors", out mv) && mv is System.Collections.IEnumerable && !(mv is string))
            {
                var ms = new List<string>();
                foreach (object o in (System.Collections.IEnumerable)mv)
                {
                    string m = Convert.ToString(o, En);
                    if (IsHttp(m) && !ms.Contains(m.Trim())) ms.Add(m.Trim());
                }
                if (ms.Count > 0) j.Mirrors = ms.ToArray();
            }
            string cat = Str(d, "cat");
            if (IsHttp(cat)) j.Catalog = cat.Trim();
            j.Url = url.Trim();
            // The file name goes through Safe. Name falls back to the sanitized file name, then to
            // "download".
            j.FileName = Str(d, "file");
            if (j.FileName != null) j.FileName = Safe(j.FileName);

            j.Name = Str(d, "name") ?? j.FileName ?? "download";

            // A missing, invalid, zero or negative size becomes -1, the value for an unknown size.
            j.Size = Long(d, "size");
            if (j.Size <= 0) j.Size = -1;

            string sha = Str(d, "sha256");
            // Only exactly 64 hex digits are kept, lowercased so they compare equal to lowercase
            // digests. Anything else is dropped silently, leaving Sha256 unset.
            if (sha != null && Regex.IsMatch(sha, "^[0-9a-fA-F]{64}$")) j.Sha256 = sha.ToLowerInvariant();

            return j;
        }

        /// <summary>
        /// Missing, null or whitespace-only values give null. Numbers are converted with the
        /// invariant culture, so 1.5 becomes "1.5" in any locale.
        /// </summary>
        private static string Str(Dictionary<string, object> d, string k)
        {
            object v;
            if (!d.TryGetValue(k, out v) || v == null) return null;
            string s = Convert.ToString(v, En).Trim();
            return s.Length > 0 ? s : null;
        }

        /// <summary>
        /// Numeric strings like "123" also convert. A decimal rounds to even, so 2.5 gives 2.
        /// Overflow or non-numeric input gives -1.
        /// </summary>
        private static long Long(Dictionary<string, object> d, string k)
        {
            object v;
            if (!d.TryGetValue(k, out v) || v == null) return -1;
            try { return Convert.ToInt64(v, En); } catch { return -1; }
        }

        // ---- formatting ----

        public static string Size(long b)
        {
            // -1, the unknown size, shows as "?".
            if (b < 0) return "?";
            string[] u = { "B", "KB", "MB", "GB", "TB" };
            double v = b;
            int i = 0;
            while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
            // 500 gives "500 B", and 1536 gives "1.5 KB". 153600 is 150 KB; since 100 or more
            // drops the decimal, it gives "150 KB".
            string n = (i == 0 || v >= 100) ? Math.Round(v).ToString("0", En) : v.ToString("0.0", En);
            return n + " " + u[i];
        }

        public static string Time(double seconds)
        {
            // NaN, infinity and negative values give an empty string rather than a bogus time.
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0) return "";
            // Rounding up means 0.2 s shows as "0:01". 65 gives "1:05" and 3725 gives "1:02:05".
            // TotalHours is not wrapped into days, so 25 hours shows "25:00:00".
            var t = TimeSpan.FromSeconds(Math.Ceiling(seconds));
            return t.TotalHours >= 1
                ? string.Format("{0}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes, t.Seconds)
                : string.Format("{0}:{1:00}", t.Minutes, t.Seconds);
        }

        private static readonly byte[] KeyPad = Encoding.ASCII.GetBytes("keyport");

        /// <summary>
        /// Used by the number conversions and formats above so output and parsing don't depend on
        /// the user's locale.
        /// </summary>
        private static readonly System.Globalization.CultureInfo En = System.Globalization.CultureInfo.InvariantCulture;
    }

    internal static class Publisher
    {
        // Empty: no publisher key in this build.
        public const string PublicKeyHex = "";

        // A build with a key here refuses anything it can't verify. Without one,
        // nothing is verified and unsigned keys are accepted.
        public static bool Strict { get { return PublicKeyHex.Length > 0; } }

        // The first eight bytes of the key's SHA-256, as grouped hex.
        public static string Fingerprint
        {
            get
            {
                // PublicKeyHex holds two base64url parts separated by a dot, the X and Y
                // coordinates. Their concatenation is hashed, and a non-Strict build returns "".
                if (!Strict) return "";
                string[] parts = PublicKeyHex.Split('.');
                byte[] x = B64u(parts[0]);
                byte[] y = B64u(parts[1]);
                byte[] all = new byte[x.Length + y.Length];
                Buffer.BlockCopy(x, 0, all, 0, x.Length);
                Buffer.BlockCopy(y, 0, all, x.Length, y.Length);
                byte[] h;
                using (SHA256 sha = SHA256.Create()) h = sha.ComputeHash(all);

                var sb = new StringBuilder();
                for (int i = 0; i < 8; i++)
                {
                    // Spaces go before bytes 2, 4 and 6, giving four groups of four hex digits.
                    if (i > 0 && i % 2 == 0) sb.Append(' ');
                    sb.Append(h[i].ToString("X2"));
                }
                return sb.ToString();
            }
        }

        public static bool Verify(byte[] data, byte[] signature)
        {
            // 64 bytes is the raw r‖s form for P-256, 32 bytes each, which VerifyData expects by
            // default. A bad key point or base64 error throws and becomes false.
            if (!Strict || data == null || signature == null || signature.Length != 64) return false;
            try
            {
                string[] p = PublicKeyHex.Split('.');
                var ecp = new ECParameters { Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint { X = B64u(p[0]), Y = B64u(p[1]) } };
                using (var ec = ECDsa.Create(ecp))
                    return ec.VerifyData(data, signature, HashAlgorithmName.SHA256);
            }
            catch { return false; }
        }

        // Base64url, padding optional.
        public static byte[] B64u(string s)
        {
            // Length 3 gets one "=" and length 2 gets two. Length 1 gets three, which
            // FromBase64String rejects with a FormatException. Null throws on Trim.
            s = s.Trim().Replace('-', '+').Replace('_', '/');
            s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
            return Convert.FromBase64String(s);
        }
    }

    internal static class Config
    {
        /// <summary>
        /// Lives under the per-user ApplicationData folder and holds config.ini and pending.txt.
        /// </summary>
        public static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Keyport");

        public static string Folder;        // default save folder
        /// <summary>
        /// Load clamps this to 1–32.
        /// </summary>
        public static int    Connections = 16;

        private static string IniPath  { get { return Path.Combine(Dir, "config.ini"); } }
        private static string JobsPath { get { return Path.Combine(Dir, "pending.txt"); } }

        public static void Load()
        {
            // Set before reading the file, so a missing or unreadable ini still leaves a usable
            // folder.
            Folder = Path.Combine(Native.DownloadsFolder(), "Keyport");
            try
            {
                if (!File.Exists(IniPath)) return;
                foreach (string raw in File.ReadAllLines(IniPath, Encoding.UTF8))
                {
                    // Lines without "=" or starting with it are skipped, and keys are
                    // case-insensitive. Later lines override earlier ones. "Connections = 50"
                    // gives 32, "0" gives 1, and a non-number keeps the default. An I/O error
                    // stops reading but keeps what was already parsed.
                    int eq = raw.IndexOf('=');
                    if (eq <= 0) continue;
                    string k = raw.Substring(0, eq).Trim().ToLowerInvariant();
                    string v = raw.Substring(eq + 1).Trim();
                    if (k == "folder"  && v.Length > 0) Folder = v;
                    else if (k == "connections" && int.TryParse(v, out int n)) Connections = Math.Max(1, Math.Min(32, n));
                }
            }
            catch { /* defaults are fine */ }
        }

        public static void Save()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                // Rewrites the whole file with both keys. Failures are ignored, so the settings
                // just aren't persisted.
                File.WriteAllText(IniPath, "folder=" + Folder + "\r\nconnections=" + Connections + "\r\n", Encoding.UTF8);
            }
            catch { }
        }

        // --- restart/resume: what was in the queue when the app closed ---

        // One job per line, tab-separated. Tabs and newlines in fields are replaced
        // rather than escaped: this is recovery data, not an interchange format.
        public static void SaveJobs(IEnumerable<Job> jobs)
        {
            try
            {
                var sb = new StringBuilder();
                foreach (Job j in jobs)
                {
                    // Finished, failed and offered jobs stay out of the queue.
                    if (j.State == JobState.Done || j.State == JobState.Failed || j.State == JobState.Offer) continue;
                    // The column order must match LoadJobs: name, url, file, size, sha256, folder,
                    // signed, id, version, catalog, kind, space-joined mirrors, issued-at.
                    sb.Append(string.Join("\t", new[]
                    {
                        Clean(j.Name), Clean(j.Url), Clean(j.FileName),
                        j.Size.ToString(), Clean(j.Sha256), Clean(j.Folder),
                        j.Signed ? "1" : "0",
                        Clean(j.Id), Clean(j.Version), Clean(j.Catalog), Clean(j.Kind),
                        Clean(j.Mirrors == null ? "" : string.Join(" ", j.Mirrors)),
                        j.IssuedAt.ToString(),
                    }));
                    sb.Append("\r\n");
                }
                Directory.CreateDirectory(Dir);
                // With nothing left to resume, the file is deleted so the next start restores no
                // stale queue.
                if (sb.Length == 0) { if (File.Exists(JobsPath)) File.Delete(JobsPath); }
                else File.WriteAllText(JobsPath, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        public static List<Job> LoadJobs()
        {
            var list = new List<Job>();
            try
            {
                if (!File.Exists(JobsPath)) return list;
                foreach (string line in File.ReadAllLines(JobsPath, Encoding.UTF8))
                {
                    string[] f = line.Split('\t');
                    // Lines with fewer than six fields or a non-http URL are skipped. Columns 7–10
                    // load only when the line has at least 11 fields, and mirrors and issued-at
                    // only when it has all 13. Shorter lines keep defaults for those.
                    if (f.Length < 6 || !Links.IsHttp(f[1])) continue;
                    var j = new Job();
                    j.Name = Empty(f[0]);
                    j.Url = f[1];
                    j.FileName = Empty(f[2]);
                    // An unparseable size becomes -1, the unknown size.
                    long sz; j.Size = long.TryParse(f[3], out sz) ? sz : -1;
                    j.Sha256 = Empty(f[4]);
                    // An empty stored folder uses the current Config.Folder.
                    j.Folder = Empty(f[5]) ?? Folder;
                    j.Signed = f.Length > 6 && f[6] == "1";
                    if (f.Length > 10) { j.Id = Empty(f[7]); j.Version = Empty(f[8]); j.Catalog = Empty(f[9]); j.Kind = Empty(f[10]); }
                    if (f.Length > 12)
                    {
                        string[] ms = f[11].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        var fresh = new List<string>();
                        // Mirrors are re-checked with IsHttp, as FromKey does.
                        foreach (string m in ms) if (Links.IsHttp(m)) fresh.Add(m);
                        if (fresh.Count > 0) j.Mirrors = fresh.ToArray();
                        long iat; if (long.TryParse(f[12], out iat)) j.IssuedAt = iat;
                    }
                    // Name falls back to the file name, then to the URL.
                    if (j.Name == null) j.Name = j.FileName ?? j.Url;
                    j.MarkPausedFromDisk();
                    list.Add(j);
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Tabs and line breaks become spaces so each job stays on one line with stable columns.
        /// Null becomes "".
        /// </summary>
        private static string Clean(string s) { return (s ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " "); }
        /// <summary>
        /// The reverse of Clean's null-to-"", so absent fields load back as null.
        /// </summary>
        private static string Empty(string s) { return string.IsNullOrEmpty(s) ? null : s; }
    }
}
