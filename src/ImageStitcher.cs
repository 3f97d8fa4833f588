/*
 * Downloads pictures over HTTP, checks that the returned bytes really are a decodable image, and
 * combines several pictures into one JPEG grid that fits the 5 MB attachment limit. Fetch reads
 * the response and validates it with UnsupportedReason. When validation fails, Fetch may call
 * itself again with URLs from TryCredsInUrl and TryPlainerUrl, and two flags make sure each
 * rewrite is used at most once. Stitch decodes the Tile bytes, sizes the grid from the median
 * aspect ratio, and calls Render repeatedly at lower quality or scale until the JPEG fits, then
 * writes it to the temp folder. Every GDI+ path first checks Available, which probes once and
 * caches the answer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text;

namespace HSPI_IxneTec
{
    /// <summary>
    /// Downloads images from camera-style URLs and stitches several of them into one grid.
    ///
    /// This exists because Pushover allows exactly ONE image per message. A single camera still shot is
    /// easy; a multi-camera snapshot is not.
    /// The GDI+ types are resolved lazily, the first time a stitch is actually requested.
    /// Plain .NET Framework, no PInvoke - on HomeSeer for Linux, System.Drawing comes from the libgdiplus
    /// package.
    /// </summary>
    internal static class ImageStitcher
    {
        /// <summary>
        /// 5 * 1024 * 1024 = 5,242,880 bytes. Stitch and SaveSingle compare the encoded output
        /// against this value, and anything equal or smaller is accepted.
        /// </summary>
        public const int MaxAttachmentBytes = 5 * 1024 * 1024; // Pushover's per-message limit.
        /// <summary>
        /// Enforced while the response is still being read, so an oversized body is dropped before
        /// it is fully buffered in memory.
        /// </summary>
        private const int MaxDownloadBytes = 25 * 1024 * 1024; // Sanity cap on a single camera still.
        // Room for a caption bar under each picture when labels are wanted.
        private const int LabelBarHeight = 30;

        /// <summary>
        /// One input picture. Data is the raw encoded file as downloaded and is decoded only inside
        /// Stitch. Label is the caption drawn in the bar under the cell when labels are turned on.
        /// </summary>
        public class Tile
        {
            public string Label = string.Empty;
            public byte[] Data;
        }

        /// <summary>
        /// Tri-state cache: null means not probed yet. Once it is set, later reads return the
        /// stored answer without probing again, so a failure stays reported for the rest of the
        /// process.
        /// </summary>
        private static bool? _available;
        private static string _unavailableReason = string.Empty;

        /// <summary>
        /// Whether System.Drawing is functional on this system. The DLL *loads* fine without GDI+ - the type is
        /// only fully resolved the first time something touches it - so the plugin still starts, and this
        /// reports why it cannot actually stitch (typically libgdiplus missing on Linux).
        /// </summary>
        public static bool Available
        {
            get
            {
                if (_available != null) return _available.Value;
                try
                {
                    // Creating a 1x1 bitmap and clearing it through a Graphics object forces the
                    // native drawing library to load. Any exception from that is what marks
                    // stitching as unavailable.
                    using (Bitmap b = new Bitmap(1, 1))
                    {
                        using (Graphics g = Graphics.FromImage(b)) g.Clear(Color.Black);
                    }
                    _available = true;
                }
                catch (Exception ex)
                {
                    _available = false;
                    // Root unwraps the exception chain, so the reported text is the innermost
                    // cause rather than an outer wrapper.
                    _unavailableReason = "Image stitching is not available on this system: " + Root(ex).Message +
                        "  (On HomeSeer for Linux this means the native GDI+ library is missing. Run: " +
                        "sudo apt-get install libgdiplus   then restart HomeSeer. Everything else in IxneTec works normally without it.)";
                }
                return _available.Value;
            }
        }

        /// <summary>
        /// Reading this property runs the probe if needed. The result is therefore empty only when
        /// drawing works, and it always holds a reason when Available is false.
        /// </summary>
        public static string UnavailableReason { get { return Available ? string.Empty : _unavailableReason; } }

        /// <summary>
        /// Follows InnerException down to the deepest exception. The argument must not be null.
        /// </summary>
        private static Exception Root(Exception ex) { while (ex.InnerException != null) ex = ex.InnerException; return ex; }

        // ---------------------------------------------------------------- downloading

        /// <summary>
        /// Fetches one image. Sends HTTP Basic auth pre-emptively when a user name is given, also offers
        /// Digest and NTLM, and sends the usual browser-style headers because a lot of camera firmware
        /// refuses requests without them.
        /// </summary>
        public static bool Fetch(string url, string user, string pass, int timeoutMs, bool allowInsecureCert,
            out byte[] data, out string error)
        {
            // The public form turns on both fallbacks. Each recursive call turns off the fallback
            // it is currently using.
            return Fetch(url, user, pass, timeoutMs, allowInsecureCert, out data, out error, true, true);
        }

        /// <summary>
        /// Internal form. allowRewrite is the URL rewrite; allowCredRewrite is the ?user=&amp;pw= rewrite - two
        /// independent fallbacks, each allowed to retry at most once and the pair able to COMBINE.
        /// </summary>
        private static bool Fetch(string url, string user, string pass, int timeoutMs, bool allowInsecureCert,
            out byte[] data, out string error, bool allowRewrite, bool allowCredRewrite)
        {
            data = null;
            error = string.Empty;
            // These checks fail before any network activity. Only absolute http and https URLs are
            // accepted, after surrounding whitespace is trimmed.
            if (string.IsNullOrWhiteSpace(url)) { error = "No URL."; return false; }
            url = url.Trim();
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            { error = "Only http:// and https:// URLs can be fetched."; return false; }

            try
            {
                // HWR's security protocol can start out SystemDefault and refuse modern HTTPS.
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
                catch { }

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                // This callback affects only this request. When it is set, every server
                // certificate is accepted.
                if (allowInsecureCert)
                    req.ServerCertificateValidationCallback = delegate { return true; };
                // A timeout of zero or less becomes 15000 ms. ReadWriteTimeout gets the same
                // value, so a stream that stalls part-way also ends.
                req.Timeout = timeoutMs > 0 ? timeoutMs : 15000;
                req.ReadWriteTimeout = req.Timeout;
                req.UserAgent = "IxneTec/" + HSPI.VersionString;
                req.AllowAutoRedirect = true;
                // A new cookie container for each call lets cookies set by a redirect be sent on
                // the following hops. No cookies are kept from one Fetch to the next.
                req.CookieContainer = new CookieContainer();
                // Tell the server what this program can actually decode, so image CDNs that negotiate the
                // output format do not hand back AVIF or WebP.
                req.Accept = "image/jpeg,image/png,image/gif,image/bmp;q=0.9,image/*;q=0.5,*/*;q=0.1";

                // The Basic header is written directly, so it goes out on the first request
                // without waiting for a 401 challenge. An empty user name sends no authentication,
                // and a null password is sent as empty.
                if (!string.IsNullOrEmpty(user))
                {
                    byte[] raw = Encoding.UTF8.GetBytes(user + ":" + (pass ?? string.Empty));
                    req.Headers["Authorization"] = "Basic " + Convert.ToBase64String(raw);
                    // Also offer Digest and NTLM, so servers that challenge with those can negotiate.
                    try
                    {
                        // The Digest and NTLM credentials are registered for this URL as a prefix.
                        // If building the Uri or the cache throws, the request still goes out with
                        // only the Basic header.
                        CredentialCache cc = new CredentialCache();
                        Uri hostUri = new Uri(url);
                        cc.Add(hostUri, "Digest", new NetworkCredential(user, pass ?? string.Empty));
                        cc.Add(hostUri, "NTLM", new NetworkCredential(user, pass ?? string.Empty));
                        req.Credentials = cc;
                    }
                    catch { }
                }

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream stream = resp.GetResponseStream())
                using (MemoryStream ms = new MemoryStream())
                {
                    // The running total is checked before each write, so reading stops as soon as
                    // the cap is passed. In that case the partial body is thrown away and data
                    // stays null.
                    byte[] buf = new byte[81920];
                    int n, total = 0;
                    while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                    {
                        total += n;
                        if (total > MaxDownloadBytes) { error = "The image is larger than 25 MB."; return false; }
                        ms.Write(buf, 0, n);
                    }
                    data = ms.ToArray();
                }
                // An empty body is reported here with its own message, rather than as a too-short
                // image.
                if (data.Length == 0) { error = "The server returned an empty response."; return false; }

                // A 200 is not an image: several camera APIs answer a bad password or a bad snapshot path with
                // a sign-in page or an error document at the very same status code. Catch that here.
                string bad = UnsupportedReason(data);
                // Example with both flags on and an HTML reply. The request with credentials added
                // (flags on, off) is tried first. If it also fails, that call tries its own
                // plainer URL (off, off). Then this call tries the plainer URL (off, on), which
                // may in turn add credentials (off, off). That makes at most five requests in
                // total.
                if (bad.Length > 0)
                {
                    // Some cameras' APIs ignore plain HTTP Basic and only accept the user name and password
                    // as parameters of the request itself. Retry once in that form before giving up.
                    string withCreds;
                    byte[] withCredsData; string withCredsError;
                    // The credential retry happens only when a user name was given and the reply
                    // is HTML, because only a page suggests a sign-in form. Errors from the inner
                    // attempts are discarded.
                    if (allowCredRewrite && !string.IsNullOrEmpty(user) && IsHtml(data) &&
                        TryCredsInUrl(url, user, pass, out withCreds) &&
                        Fetch(withCreds, user, pass, timeoutMs, allowInsecureCert, out withCredsData, out withCredsError, allowRewrite, false))
                    { data = withCredsData; return true; }
                    // Retry once without the CDN's format-optimization parts (see TryPlainerUrl).
                    string plainer;
                    byte[] plainerData; string plainerError;
                    if (allowRewrite && TryPlainerUrl(url, out plainer) &&
                        Fetch(plainer, user, pass, timeoutMs, allowInsecureCert, out plainerData, out plainerError, false, allowCredRewrite))
                    { data = plainerData; return true; }
                    // The error always describes the first response, not any of the retries.
                    error = bad + ".";
                    data = null;
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // On an HTTP error status, GetResponse throws a WebException that still holds the
                // response. Disposing it releases the connection.
                WebException wex = ex as WebException;
                if (wex != null && wex.Response != null)
                {
                    try { wex.Response.Dispose(); } catch { }
                }
                // The innermost exception message is passed through PushoverClient.Explain before
                // it becomes the error text.
                error = PushoverClient.Explain(Root(ex).Message);
                return false;
            }
        }

        /// <summary>
        /// Image CDNs switch a picture's OUTPUT format with a path segment of their own (enc_avif, f_auto, ...)
        /// or with a query part such as ?fm=webp. avif/webp are exactly what this program cannot decode, so
        /// this produces the same URL without those format switches so Fetch() can retry before reporting
        /// failure. Returns false when nothing in the URL was changed.
        /// </summary>
        public static bool TryPlainerUrl(string url, out string plainer)
        {
            plainer = string.Empty;
            if (string.IsNullOrWhiteSpace(url)) return false;
            // The original URL is kept so the method can tell whether any rewrite changed it.
            string before = url;

            // Thumbnailers that switch the output format with a path segment: drop the segment.
            foreach (string seg in new string[] { "enc_avif", "enc_webp", "enc_auto" })
            {
                // These are plain substring replacements, applied anywhere in the URL. The four
                // forms cover the segment between commas, first after a slash, last before a
                // slash, and standing alone. For example, ".../w_600,enc_avif,q_80/x.jpg" becomes
                // ".../w_600,q_80/x.jpg".
                url = url.Replace("," + seg + ",", ",");
                url = url.Replace("/" + seg + ",", "/");
                url = url.Replace("," + seg + "/", "/");
                url = url.Replace("/" + seg + "/", "/");
            }

            // Automatic format (almost always webp or avif) is replaced by an explicit JPEG.
            url = url.Replace("f_auto,", "f_jpg,").Replace(",f_auto", ",f_jpg").Replace("/f_auto/", "/f_jpg/");

            // Query-string format switches: drop whatever names a format, and ?auto=format likewise.
            // Everything else in the query string is left alone on purpose.
            int qIdx = url.IndexOf('?');
            // A URL that ends in a bare '?' is left as it is. For example,
            // "a.jpg?w=800&fm=webp&auto=compress,format" becomes "a.jpg?w=800": fm=webp is
            // dropped, auto is dropped because its value contains "format", and w=800 is kept.
            if (qIdx >= 0 && qIdx < url.Length - 1)
            {
                string path = url.Substring(0, qIdx);
                string[] parts = url.Substring(qIdx + 1).Split('&');
                List<string> kept = new List<string>();
                foreach (string p in parts)
                {
                    int eq = p.IndexOf('=');
                    // Keys and values are compared trimmed and lowercased, but the original text
                    // of each kept pair is what is re-joined. A pair with no '=' (or one that
                    // starts with '=') has an empty value, so it is never dropped.
                    string k = (eq > 0 ? p.Substring(0, eq) : p).Trim().ToLowerInvariant();
                    string v = (eq > 0 ? p.Substring(eq + 1) : string.Empty).Trim().ToLowerInvariant();
                    bool dropFormat = (k == "fm" || k == "format" || k == "output" || k == "f") &&
                                      (v == "webp" || v == "avif" || v == "auto");
                    bool dropAuto = k == "auto" && v.IndexOf("format", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (dropFormat || dropAuto) continue;
                    kept.Add(p);
                }
                // When every pair is dropped, the '?' goes as well and only the path remains.
                url = kept.Count > 0 ? path + "?" + string.Join("&", kept.ToArray()) : path;
            }

            // Returning false when nothing changed stops Fetch from sending the identical request
            // a second time.
            if (url == before) return false;
            plainer = url;
            return true;
        }

        /// <summary>
        /// Why this response cannot be handed to the image library, or string.Empty if it looks like an image.
        /// Spelled out because the image library's own failure messages (such as "Parameter is not valid")
        /// are unhelpful.
        /// </summary>
        public static string UnsupportedReason(byte[] b)
        {
            // Anything shorter than 12 bytes is rejected up front. This also guarantees that the
            // fixed offsets read below, up to index 11, are in range.
            if (b == null || b.Length < 12) return "the response was too short to be an image";
            // Only leading signature bytes are checked. A body that passes here can still fail to
            // decode later, and Stitch catches that case per tile. TIFF is accepted in both byte
            // orders.
            if (b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return string.Empty; // JPEG
            if (b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return string.Empty; // PNG
            if (b[0] == 'G' && b[1] == 'I' && b[2] == 'F') return string.Empty; // GIF
            if (b[0] == 'B' && b[1] == 'M') return string.Empty; // BMP
            if (b[0] == 'I' && b[1] == 'I') return string.Empty; // TIFF
            if (b[0] == 'M' && b[1] == 'M') return string.Empty; // TIFF

            // ISO base media files carry "ftyp" at offset 4 and a four-character brand at offset
            // 8. The brand is mapped to AVIF or HEIC where it matches; otherwise it is shown
            // uppercased as it is.
            if (b[4] == 'f' && b[5] == 't' && b[6] == 'y' && b[7] == 'p')
            {
                string brand = Ascii(b, 8, 4).ToLowerInvariant();
                string what = brand.StartsWith("avi") ? "AVIF" :
                              (brand.StartsWith("hei") || brand.StartsWith("mif")) ? "HEIC" : brand.ToUpperInvariant();
                return "the server returned " + what + ", which this plugin cannot decode even though the URL ends in .jpg. " +
                    "Ask the site for a real JPEG - on image CDNs that usually means removing the format option from the URL " +
                    "(for example the 'enc_avif' part) or using the original image address";
            }
            // A RIFF container whose form type at offset 8 is WEBP.
            if (b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F' && b[8] == 'W' && b[9] == 'E' && b[10] == 'B' && b[11] == 'P')
                return "the server returned WebP, which this plugin cannot decode. Use a JPEG or PNG URL";

            // Only the first 400 bytes are examined. Ascii turns non-printable bytes, including
            // any byte-order mark, into spaces, and TrimStart then removes them, so a page that
            // starts with a BOM is still recognised.
            string head = Ascii(b, 0, Math.Min(400, b.Length)).TrimStart();
            string low = head.ToLowerInvariant();
            // An XML prolog counts as a page here, whereas IsHtml does not. An XML error document
            // therefore gets the page message but never triggers the credential retry.
            if (low.StartsWith("<!doctype") || low.StartsWith("<html") || low.StartsWith("<?xml"))
            {
                string title = HtmlTitle(b);
                string what = title.Length > 0 ? " (the page is titled \"" + title + "\")" : string.Empty;
                string pageType = "that URL returned a web PAGE, not an image file" + what;
                // A sign-in page means the server did not accept the request's credentials; say so plainly,
                // and say where the credentials belong.
                if (LooksLikeLogin(b, title))
                    return pageType + ". That looks like a sign-in page, so the server did not accept the credentials " +
                        "on this source. Some NVRs - BlueIris among them - ignore the Username and Password boxes because they do not use HTTP authentication; " +
                        "they want the login in the address instead, as ?user=NAME&pw=SECRET. " +
                        "It works in your browser because your browser is already signed in";
                return pageType +
                    ". Open the image on its own and copy the direct address - a gallery or article link is still a page " +
                    "(on Wikipedia the '#/media/...' link is the article, so use the upload.wikimedia.org address instead)";
            }
            // JSON is recognised only by its first non-blank character.
            if (low.StartsWith("{") || low.StartsWith("[")) return "the server returned JSON, not an image";
            return "the response was not an image format this plugin can read";
        }

        private static bool IsHtml(byte[] b)
        {
            // A narrower test than UnsupportedReason. Only doctype and html openings count, which
            // gates the credential retry in Fetch.
            if (b == null || b.Length < 6) return false;
            string low = Ascii(b, 0, Math.Min(400, b.Length)).TrimStart().ToLowerInvariant();
            return low.StartsWith("<!doctype") || low.StartsWith("<html");
        }

        /// <summary>
        /// Cameras whose HTTP Basic is not their real login get a username and password as extra
        /// query parameters instead (user=NAME&amp;pw=SECRET). Only offered when the URL's query string
        /// does not already carry one of those names.
        /// The parameters go BEFORE any '#' fragment, because everything after it is never sent to the
        /// server at all.
        /// </summary>
        public static bool TryCredsInUrl(string url, string user, string pass, out string withCreds)
        {
            withCreds = string.Empty;
            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrEmpty(user)) return false;
            // The lowercased query is searched by substring, so "username=" also contains "user="
            // and blocks the rewrite. Example: "snap.cgi?username=x" returns false.
            string q = url.IndexOf('?') >= 0 ? url.Substring(url.IndexOf('?') + 1).ToLowerInvariant() : string.Empty;
            if (q.Contains("user=") || q.Contains("pw=") || q.Contains("usr=")) return false;
            string frag = string.Empty;
            int hash = url.IndexOf('#');
            if (hash >= 0) { frag = url.Substring(hash); url = url.Substring(0, hash); }
            withCreds = url + (url.IndexOf('?') >= 0 ? "&" : "?") +
                "user=" + Uri.EscapeDataString(user) + "&pw=" + Uri.EscapeDataString(pass ?? string.Empty) + frag;
            return true;
        }

        private static string HtmlTitle(byte[] b)
        {
            // The search covers only the first 4096 bytes. Ascii keeps one character per byte, so
            // string indexes line up with byte positions, and non-ASCII characters in the title
            // become spaces.
            string s = Ascii(b, 0, Math.Min(4096, b.Length));
            int a = s.IndexOf("<title", StringComparison.OrdinalIgnoreCase);
            if (a < 0) return string.Empty;
            int gt = s.IndexOf('>', a);
            if (gt < 0) return string.Empty;
            int end = s.IndexOf("</title", gt, StringComparison.OrdinalIgnoreCase);
            if (end < 0) return string.Empty;
            string t = s.Substring(gt + 1, end - gt - 1).Trim();
            while (t.Contains("  ")) t = t.Replace("  ", " ");
            return t.Length > 60 ? t.Substring(0, 57) + "..." : t;
        }

        /// <summary>Heuristic - said out loud, because a wrong guess becomes the error the user sees.</summary>
        private static bool LooksLikeLogin(byte[] b, string title)
        {
            // A password input field in the first 8000 bytes decides the question on its own.
            // Three attribute quoting styles are checked.
            string doc = Ascii(b, 0, Math.Min(8000, b.Length)).ToLowerInvariant();
            if (doc.Contains("type=\"password\"") || doc.Contains("type='password'") || doc.Contains("type=password")) return true;
            string[] words = { "login", "log in", "sign in", "signin", "unauthorized", "not authorized",
                "authorization required", "session key" };
            string t = (title ?? string.Empty).ToLowerInvariant();
            // A match in the title always counts. A match in the body text counts only when the
            // whole response is 4096 bytes or less.
            foreach (string w in words) if (t.Contains(w)) return true;
            // Only trust body text on a page SHORT enough to be a login page, not a news article mentioning one.
            if (b.Length <= 4096)
                foreach (string w in words) if (doc.Contains(w)) return true;
            return false;
        }

        /// <summary>
        /// Maps bytes 32 to 126 to the same characters and every other byte to a space. The output
        /// length therefore equals the number of bytes read.
        /// </summary>
        private static string Ascii(byte[] b, int start, int len)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = start; i < start + len && i < b.Length; i++)
                sb.Append(b[i] >= 32 && b[i] < 127 ? (char)b[i] : ' ');
            return sb.ToString();
        }

        // ---------------------------------------------------------------- stitching

        /// <summary>
        /// Lays the tiles out into a grid and writes one JPEG to the temp folder.
        /// columns    : how many cameras across (1-3)
        /// cellWidth  : pixel width of each camera's cell (160-1920); each source keeps its true aspect.
        /// quality    : JPEG quality 30-95. The output is shrunk further, stepwise, if it is still over 5 MB.
        /// </summary>
        public static bool Stitch(List<Tile> tiles, int columns, int cellWidth, bool drawLabels, int quality,
            out string outPath, out string error)
        {
            List<string> unused;
            return Stitch(tiles, columns, cellWidth, drawLabels, quality, out outPath, out error, out unused);
        }

        public static bool Stitch(List<Tile> tiles, int columns, int cellWidth, bool drawLabels, int quality,
            out string outPath, out string error, out List<string> skippedTiles)
        {
            outPath = string.Empty; error = string.Empty;
            skippedTiles = new List<string>();
            // Available is checked before any drawing type is touched, so a missing native library
            // gives the explained reason instead of an exception.
            if (!Available) { error = UnavailableReason; return false; }
            if (tiles == null || tiles.Count == 0) { error = "No images to stitch."; return false; }
            // Out-of-range arguments are clamped, not rejected. For example, columns 5 becomes 3
            // and quality 20 becomes 30.
            if (columns < 1) columns = 1; if (columns > 3) columns = 3;
            if (cellWidth < 160) cellWidth = 160; if (cellWidth > 1920) cellWidth = 1920;
            if (quality < 30) quality = 30; if (quality > 95) quality = 95;

            List<Image> images = new List<Image>();
            List<string> labels = new List<string>();
            try
            {
                foreach (Tile t in tiles)
                {
                    // Null or empty tiles are skipped silently and are not listed in skippedTiles.
                    if (t == null || t.Data == null || t.Data.Length == 0) continue;
                    try
                    {
                        // The MemoryStream is deliberately left open, because an image created
                        // with Image.FromStream needs its stream for as long as the image exists.
                        Image img = Image.FromStream(new MemoryStream(t.Data), false, true);
                        images.Add(img);
                        labels.Add(t.Label ?? string.Empty);
                    }
                    catch (Exception ex)
                    {
                        // The signature-based explanation is preferred. If the signature looked
                        // valid, the decoder's own innermost message is used instead. A tile with
                        // a null label is listed as "?".
                        string reason = UnsupportedReason(t.Data);
                        skippedTiles.Add((t.Label ?? "?") + " (" + (reason.Length > 0 ? reason : Root(ex).Message) + ")");
                    }
                }
                if (images.Count == 0)
                {
                    error = "None of the images could be read." +
                        (skippedTiles.Count > 0 ? "  " + string.Join("; ", skippedTiles.ToArray()) : string.Empty);
                    return false;
                }
                // Fewer images than columns: narrow the grid so no column stays empty.
                if (images.Count < columns) columns = images.Count;
                // Ceiling division. For example, 5 images in 3 columns gives (5 + 2) / 3 = 2 rows.
                int rows = (images.Count + columns - 1) / columns;

                // Cell height follows the median source aspect, clamped to [0.4, 3.0] - an
                // extreme panoramic or very tall source would otherwise distort the whole grid.
                List<double> aspects = new List<double>();
                // Images with zero height are left out of the median. For an even count, the upper
                // middle value is taken: aspects 1.33 and 1.78 give 1.78, so a 640-pixel cell is
                // Round(640 / 1.78) = 360 pixels tall. If no aspect is usable, 4:3 is assumed.
                foreach (Image img in images) if (img.Height > 0) aspects.Add((double)img.Width / img.Height);
                aspects.Sort();
                double medianAspect = aspects.Count > 0 ? aspects[aspects.Count / 2] : 4.0 / 3.0;
                if (medianAspect < 0.4) medianAspect = 0.4;
                if (medianAspect > 3.0) medianAspect = 3.0;
                int cellH = (int)Math.Round(cellWidth / medianAspect);
                if (cellH < 90) cellH = 90;

                int labelH = drawLabels ? LabelBarHeight : 0;
                // Example: 3 columns of 640 pixels with 2 rows of 360 plus a 30-pixel bar gives a
                // 1920x780 canvas.
                int canvasW = cellWidth * columns;
                int canvasH = (cellH + labelH) * rows;

                // Render, then step further down if the JPEG came out over Pushover's 5 MB ceiling rather than
                // failing the send - a Pushover rejection is far harder to explain than a slightly smaller picture.
                string lastErr = string.Empty;
                double scale = 1.0;
                // Up to 8 renders. Quality drops by 12 while it is above 45, then the scale is
                // multiplied by 0.8 each time. Starting at 82, the attempts are q82, 70, 58, 46,
                // 34, then q34 at scale 0.8, 0.64 and 0.512.
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    // Width and height are scaled and floored separately. They never go below
                    // 160x120.
                    int w = Math.Max(160, (int)(canvasW * scale));
                    int h = Math.Max(120, (int)(canvasH * scale));
                    byte[] jpeg;
                    // A render failure ends the whole stitch at once instead of trying a smaller
                    // size.
                    if (!Render(images, labels, columns, w, h, labelH > 0, quality, out jpeg, out lastErr))
                    { error = lastErr; return false; }
                    if (jpeg.Length <= MaxAttachmentBytes)
                    {
                        // The file name is TempSweep.Prefix plus "stitch-" and a GUID. This method
                        // does not delete the file; the path is handed to the caller.
                        string p = Path.Combine(Path.GetTempPath(), TempSweep.Prefix + "stitch-" + Guid.NewGuid().ToString("N") + ".jpg");
                        File.WriteAllBytes(p, jpeg);
                        outPath = p;
                        return true;
                    }
                    if (quality > 45) quality -= 12; else scale *= 0.8;
                }
                error = "The stitched image is still over Pushover's 5 MB limit after shrinking. Use fewer images, or a smaller cell width.";
                return false;
            }
            catch (Exception ex) { error = Root(ex).Message; return false; }
            finally { foreach (Image img in images) { try { img.Dispose(); } catch { } } }
        }

        private static bool Render(List<Image> images, List<string> labels, int columns, int canvasW, int canvasH,
            bool drawLabels, int quality, out byte[] jpeg, out string error)
        {
            jpeg = null; error = string.Empty;
            // The grid is recomputed from the canvas size, so scaled attempts keep the same
            // layout. Integer division can leave a few pixels of background strip at the right or
            // bottom; for example, width 1537 in 3 columns gives 512-pixel cells.
            int rows = (images.Count + columns - 1) / columns;
            int cellW = canvasW / columns;
            int cellH = canvasH / rows;
            // The bar is limited to a quarter of the cell height, so heavy shrinking cannot let
            // the caption crowd out the picture. For example, a 100-pixel cell gets a 25-pixel
            // bar.
            int labelH = drawLabels ? Math.Min(LabelBarHeight, cellH / 4) : 0;
            int imgH = cellH - labelH;
            try
            {
                using (Bitmap bmp = new Bitmap(canvasW, canvasH, PixelFormat.Format24bppRgb))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        // This colour also shows through the letterbox margins around pictures
                        // whose aspect differs from the cell.
                        g.Clear(Color.FromArgb(18, 22, 28));
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        g.SmoothingMode = SmoothingMode.AntiAlias;

                        // The bar brush is partly transparent (alpha 210). The font is 42% of the
                        // bar height with a 7-pixel minimum, and it is created even when labels
                        // are off.
                        using (SolidBrush bar = new SolidBrush(Color.FromArgb(210, 12, 16, 22)))
                        using (SolidBrush txt = new SolidBrush(Color.White))
                        using (Font font = new Font(FontFamily.GenericSansSerif, Math.Max(7f, labelH * 0.42f), FontStyle.Bold, GraphicsUnit.Pixel))
                        using (StringFormat fmt = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center,
                               Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
                        {
                            for (int i = 0; i < images.Count; i++)
                            {
                                int c = i % columns, r = i / columns;
                                int x = c * cellW, y = r * cellH;
                                Image img = images[i];

                                // Fit inside the cell without stretching - keep the camera's own aspect and
                                // centre it, rather than squashing a taller source to fit the cell box.
                                double scale = Math.Min((double)cellW / img.Width, (double)imgH / img.Height);
                                int dw = Math.Max(1, (int)(img.Width * scale)), dh = Math.Max(1, (int)(img.Height * scale));
                                int dx = x + (cellW - dw) / 2, dy = y + (imgH - dh) / 2;
                                g.DrawImage(img, new Rectangle(dx, dy, dw, dh));

                                if (labelH > 0)
                                {
                                    // The bar spans the full cell width directly below the picture
                                    // area. The text keeps 7 pixels of padding on each side, and
                                    // NoWrap with ellipsis trimming cuts long labels short.
                                    Rectangle barR = new Rectangle(x, y + imgH, cellW, labelH);
                                    g.FillRectangle(bar, barR);
                                    string label = i < labels.Count ? labels[i] : string.Empty;
                                    if (!string.IsNullOrEmpty(label))
                                    {
                                        RectangleF tr = new RectangleF(barR.X + 7, barR.Y, barR.Width - 14, barR.Height);
                                        g.DrawString(label, font, txt, tr, fmt);
                                    }
                                }
                            }
                        }
                    }

                    // When no JPEG encoder is found, the save falls back to default settings. The
                    // quality argument then has no effect, and only scaling can shrink the output.
                    ImageCodecInfo jpegCodec = JpegEncoder();
                    using (MemoryStream ms = new MemoryStream())
                    {
                        if (jpegCodec != null)
                        {
                            using (EncoderParameters ep = new EncoderParameters(1))
                            {
                                ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);
                                bmp.Save(ms, jpegCodec, ep);
                            }
                        }
                        else bmp.Save(ms, ImageFormat.Jpeg);
                        jpeg = ms.ToArray();
                    }
                }
                return true;
            }
            catch (Exception ex) { error = Root(ex).Message; return false; }
        }

        /// <summary>
        /// The flag is set before the search, so the search runs at most once. A null result is
        /// remembered as well.
        /// </summary>
        private static ImageCodecInfo _jpegEncoder;
        private static bool _jpegEncoderLooked;
        private static ImageCodecInfo JpegEncoder()
        {
            if (_jpegEncoderLooked) return _jpegEncoder;
            _jpegEncoderLooked = true;
            try
            {
                foreach (ImageCodecInfo e in ImageCodecInfo.GetImageEncoders())
                    if (e.FormatID == ImageFormat.Jpeg.Guid) { _jpegEncoder = e; break; }
            }
            catch { _jpegEncoder = null; }
            return _jpegEncoder;
        }

        // ---------------------------------------------------------------- preview

        /// <summary>
        /// Renders a small JPEG (at most maxWidth pixels wide) of one image file, for a preview.
        /// Returns false on any decode/encode problem so the caller can simply drop that thumbnail.
        /// </summary>
        public static bool MakePreview(string path, int maxWidth, out byte[] jpeg, out string error)
        {
            jpeg = null; error = string.Empty;
            if (!Available) { error = UnavailableReason; return false; }
            try
            {
                // The whole file is read into memory. The scale is below 1 only for wider images,
                // so pictures are never enlarged. Example: 4000x3000 with maxWidth 400 gives
                // 400x300, encoded at quality 72.
                using (Image src = Image.FromStream(new MemoryStream(File.ReadAllBytes(path)), false, true))
                {
                    double s = src.Width > maxWidth ? (double)maxWidth / src.Width : 1.0;
                    // Both dimensions are floored and kept at least 1, so a maxWidth of zero still
                    // produces a 1-pixel-wide image instead of throwing here.
                    int w = Math.Max(1, (int)(src.Width * s)), h = Math.Max(1, (int)(src.Height * s));
                    using (Bitmap bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb))
                    {
                        using (Graphics g = Graphics.FromImage(bmp))
                        {
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.DrawImage(src, new Rectangle(0, 0, w, h));
                        }
                        ImageCodecInfo codec = JpegEncoder();
                        using (MemoryStream ms = new MemoryStream())
                        {
                            if (codec != null)
                            {
                                using (EncoderParameters ep = new EncoderParameters(1))
                                {
                                    ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 72L);
                                    bmp.Save(ms, codec, ep);
                                }
                            }
                            else bmp.Save(ms, ImageFormat.Jpeg);
                            jpeg = ms.ToArray();
                        }
                    }
                }
                return true;
            }
            catch (Exception ex) { error = Root(ex).Message; return false; }
        }

        /// <summary>
        /// Single image, no stitching: an image within Pushover's attachment limit is written to the temp
        /// folder as it is; a larger one is re-encoded through Stitch with a single cell, which shrinks it
        /// until it fits.
        /// </summary>
        public static bool SaveSingle(byte[] data, out string outPath, out string error)
        {
            outPath = string.Empty; error = string.Empty;
            if (data == null || data.Length == 0) { error = "The image was empty."; return false; }
            try
            {
                // Bytes within the limit are written as they are, without decoding or a format
                // check, under a .jpg name whatever their real format.
                if (data.Length <= MaxAttachmentBytes)
                {
                    string p = Path.Combine(Path.GetTempPath(), TempSweep.Prefix + "img-" + Guid.NewGuid().ToString("N") + ".jpg");
                    File.WriteAllBytes(p, data);
                    outPath = p;
                    return true;
                }
                // Only the re-encode path needs the drawing library, so small images still save
                // when it is missing.
                if (!Available) { error = UnavailableReason; return false; }
                List<Tile> one = new List<Tile> { new Tile { Label = string.Empty, Data = data } };
                // The image is re-encoded as a single cell, 1280 pixels wide, with no label and
                // quality 82. Stitch's shrink loop then reduces it until it fits under the limit
                // or gives up.
                return Stitch(one, 1, 1280, false, 82, out outPath, out error);
            }
            catch (Exception ex) { error = Root(ex).Message; return false; }
        }
    }
}
