/*
 * Serves camera pictures as JPEG and a plain-text index over a small hand-written HTTP server on a
 * TCP port. Start opens a listener and a background accept thread, and each connection is handed
 * to the thread pool. There the request line is read, Route turns path and query into a status,
 * content type and body, and Send writes the response before the connection closes. Route gets the
 * key, the index entries and the pictures from the Key, List and Resolve callbacks, so the owner
 * assigns them before requests arrive. The static helpers Slug, KeyLooksUsable and NewKey shape
 * picture addresses and keys.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace HSPI_IxneTec
{
    // A minimal HTTP server that hands out camera pictures at fixed addresses,
    // guarded by a shared key that must be given on every request.
    internal sealed class ImageServer
    {
        private TcpListener _listener;
        private Thread _accept;
        /// <summary>
        /// Written by Start and Stop on the caller's thread and read by the accept thread, so
        /// volatile lets the loop see Stop's false.
        /// </summary>
        private volatile bool _running;

        /// <summary>
        /// Route serves the picture only when this returns true with a non-empty jpeg; otherwise it
        /// answers 404, using error as the body when it is not empty.
        /// </summary>
        internal delegate bool Resolver(string slug, bool forceFresh, out byte[] jpeg, out string error);
        internal delegate List<KeyValuePair<string, string>> Lister(); // slug -> what to show beside it

        internal Resolver Resolve;
        internal Lister List;
        /// <summary>
        /// Called on every request, so a changed key applies to the next request without a restart;
        /// a null callback or an empty key turns the check off.
        /// </summary>
        internal Func<string> Key;                 // the shared key, required on every address
        /// <summary>
        /// Reached only through Note, which swallows anything the handler throws.
        /// </summary>
        internal Action<string, bool> Log;

        /// <summary>
        /// Starts empty so callers never read a null message.
        /// </summary>
        internal ImageServer() { LastError = string.Empty; }

        internal int Port { get; private set; }
        internal string LastError { get; private set; }
        internal bool IsRunning { get { return _running; } }

        // ---------------------------------------------------------------- lifecycle

        internal bool Start(int port)
        {
            // Stopping first means a second Start, even on another port, releases the earlier
            // listener and thread.
            Stop();
            Port = port;
            try
            {
                _listener = new TcpListener(IPAddress.Any, port);
                _listener.Start();
                // Must be set before the thread starts, or AcceptLoop would see false and exit at
                // once.
                _running = true;
                _accept = new Thread(AcceptLoop) { IsBackground = true, Name = "IxneTec-images" };
                _accept.Start();
                LastError = string.Empty;
                Note("Picture URLs are being served on port " + port + ".", false);
                return true;
            }
            catch (Exception ex)
            {
                // IsRunning then reports false and LastError keeps the exception message, for
                // example when the port is already taken.
                _running = false;
                LastError = ex.Message;
                Note("Could not serve picture URLs on port " + port + ": " + ex.Message, true);
                return false;
            }
        }

        internal void Stop()
        {
            // Cleared before the listener stops, so the exception this causes in AcceptLoop is
            // read as shutdown, not retried.
            _running = false;
            try { if (_listener != null) _listener.Stop(); } catch { }
            _listener = null;
            // Waits at most 500 ms; a thread still blocked is a background thread and does not
            // keep the process alive.
            try { if (_accept != null && _accept.IsAlive) _accept.Join(500); } catch { }
            _accept = null;
        }

        // ---------------------------------------------------------------- the wire

        private void AcceptLoop()
        {
            while (_running)
            {
                TcpClient client = null;
                // Blocks until a client connects; a failure while running is skipped and the loop
                // accepts again.
                try { client = _listener.AcceptTcpClient(); }
                catch { if (!_running) break; continue; }

                // Each client runs on the pool so a slow picture does not hold up accepting;
                // client is declared inside the loop, so each closure gets its own.
                ThreadPool.QueueUserWorkItem(_ => Handle(client));
            }
        }

        private void Handle(TcpClient client)
        {
            try
            {
                // 5 s to receive the request, 15 s to send a picture.
                client.ReceiveTimeout = 5000;
                client.SendTimeout = 15000;
                using (NetworkStream stream = client.GetStream())
                {
                    string path;
                    Dictionary<string, string> query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // An empty read, a malformed line or a method other than GET or HEAD gets 400
                    // without reaching Route.
                    if (!ReadRequestLine(stream, out path, query))
                    {
                        Send(stream, 400, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Bad request."));
                        return;
                    }
                    int status; string contentType; byte[] body;
                    Route(path, query, out status, out contentType, out body);
                    Send(stream, status, contentType, body);
                }
            }
            catch { } // a dead connection is not the plugin's problem
            finally { try { client.Close(); } catch { } }
        }

        // One request, no keep-alive, no chunked encoding: this serves GETs for a
        // couple of pictures and an index page, which is the whole job.
        internal void Route(string path, Dictionary<string, string> query,
            out int status, out string contentType, out byte[] body)
        {
            // Defaults that each branch below overrides as needed.
            status = 200;
            contentType = "text/plain; charset=utf-8";
            body = new byte[0];

            // Trailing slashes are dropped, so "/image/cam/" becomes "/image/cam" and "/" becomes
            // "" and is then restored to "/".
            path = (path ?? "/").TrimEnd('/');
            if (path.Length == 0) path = "/";

            // One key, on every address, index included.
            string want = Key == null ? string.Empty : (Key() ?? string.Empty);
            if (want.Length > 0)
            {
                string given;
                // The query dictionary ignores case, so "KEY=" also counts; a missing or different
                // value gives 403 before any path is looked at.
                if (!query.TryGetValue("key", out given) || !FixedEquals(given ?? string.Empty, want))
                {
                    status = 403;
                    body = Encoding.UTF8.GetBytes("Forbidden: add ?key= to the address.");
                    return;
                }
            }

            // "/list/" also lands here because of the trimming above.
            if (path == "/" || path.Equals("/list", StringComparison.OrdinalIgnoreCase))
            {
                body = Encoding.UTF8.GetBytes(Index());
                return;
            }

            // /image/{slug}[.jpg] is the only picture address.
            if (path.StartsWith("/image/", StringComparison.OrdinalIgnoreCase))
            {
                // For "/image/Front%20Door.jpg", rest is "Front%20Door.jpg", loses ".jpg",
                // unescapes to "Front Door" and slugs to "front-door".
                string rest = path.Substring("/image/".Length);
                if (rest.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)) rest = rest.Substring(0, rest.Length - 4);
                else if (rest.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)) rest = rest.Substring(0, rest.Length - 5);
                rest = Slug(Unescape(rest));
                // A name with no letters or digits, such as "---", slugs to empty.
                if (rest.Length == 0) { status = 404; body = Encoding.UTF8.GetBytes("No picture named in the address."); return; }

                // "fresh", "fresh=1" or "fresh=yes" all force a rebuild; only the exact value "0"
                // does not.
                bool forceFresh = query.ContainsKey("fresh") && !string.Equals(Get(query, "fresh"), "0", StringComparison.Ordinal);
                byte[] jpeg = null;
                string error = string.Empty;
                // A true result with a null or empty picture still falls through to 404.
                if (Resolve != null && Resolve(rest, forceFresh, out jpeg, out error) && jpeg != null && jpeg.Length > 0)
                {
                    contentType = "image/jpeg";
                    body = jpeg;
                    return;
                }
                status = 404;
                body = Encoding.UTF8.GetBytes(string.IsNullOrEmpty(error)
                    ? "No picture called \"" + rest + "\". Try /list." : error);
                return;
            }

            // Any other path.
            status = 404;
            body = Encoding.UTF8.GetBytes("Not found. Try /list.");
        }

        private string Index()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("IxneTec picture URLs\r\n========================\r\n\r\n");
            // A null callback or an empty list gives the short "nothing configured" page.
            List<KeyValuePair<string, string>> items = List == null ? null : List();
            if (items == null || items.Count == 0)
            {
                sb.Append("No cameras or stitch groups are configured yet.\r\n");
                return sb.ToString();
            }
            // Only a placeholder is printed, so the real key never appears in the page.
            string kq = Key != null && !string.IsNullOrEmpty(Key()) ? "?key=<your key>" : string.Empty;
            foreach (KeyValuePair<string, string> it in items)
                sb.Append("/image/").Append(it.Key).Append(kq).Append("    ").Append(it.Value).Append("\r\n");
            sb.Append("\r\nAdd &fresh=1 to rebuild before answering. That can take tens of seconds\r\n");
            sb.Append("for a group of web-page captures, so it is for testing, not for a display.\r\n");
            return sb.ToString();
        }

        // The address a camera answers to. Lower-case ASCII letters, digits and
        // dashes only, at most 80 characters.
        internal static string Slug(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            StringBuilder sb = new StringBuilder(name.Length);
            // Starts true so leading separators are dropped; each run of other characters becomes
            // one dash. "  Back Yard #2 " gives "back-yard-2", and non-ASCII letters count as
            // separators.
            bool dash = true;
            foreach (char ch in name.Trim())
            {
                char c = char.ToLowerInvariant(ch);
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) { sb.Append(c); dash = false; }
                else if (!dash) { sb.Append('-'); dash = true; }
            }
            string s = sb.ToString().TrimEnd('-');
            // Cutting at 80 can end on a dash, so the end is trimmed again.
            return s.Length > 80 ? s.Substring(0, 80).TrimEnd('-') : s;
        }

        // ---------------------------------------------------------------- the key

        internal static string Unescape(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // '+' is read as a space first, as in form encoding; if unescaping throws, the input
            // is returned unchanged.
            try { return Uri.UnescapeDataString(s.Replace('+', ' ')); }
            catch { return s; }
        }

        // Compares every character regardless of where a mismatch is, so a key
        // cannot be probed letter by letter off how long a mismatch takes.
        internal static bool FixedEquals(string a, string b)
        {
            if (a == null || b == null) return false;
            // Strings of different length are rejected at once; only equal lengths reach the loop.
            if (a.Length != b.Length) return false;
            int diff = 0;
            // Each pair's XOR is OR'ed into diff, so one differing character leaves a bit set,
            // e.g. 'a'^'b' is 3.
            for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }

        // A key must be 8 to 128 characters and fit in a web address unescaped.
        internal static bool KeyLooksUsable(string key, out string why)
        {
            why = string.Empty;
            // Trimming only affects the local copy, so surrounding spaces are ignored but the
            // caller's string is not changed.
            key = (key ?? string.Empty).Trim();
            // Checks run in this order and stop at the first failure, whose message is left in
            // why.
            if (key.Length == 0) { why = "Type a key, or have one made up for you."; return false; }
            if (key.Length < 8) { why = "That key is too short - use at least 8 characters."; return false; }
            if (key.Length > 128) { why = "That key is too long - 128 characters at most."; return false; }
            foreach (char c in key)
            {
                bool ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                          || c == '-' || c == '_';
                if (!ok) { why = "A key may only contain letters, digits, - and _ . It has to survive being put in a web address."; return false; }
            }
            return true;
        }

        // A key from a cryptographic generator.
        internal static string NewKey()
        {
            // 24 random bytes give a 24-character key of lower-case letters and digits, which
            // always passes KeyLooksUsable.
            byte[] b = new byte[24];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
                rng.GetBytes(b);
            // Lower-case letters and digits without i, l, o, 0 and 1, so the key
            // can be written down and read back without confusion.
            const string alpha = "abcdefghjkmnpqrstuvwxyz23456789";
            StringBuilder sb = new StringBuilder(b.Length);
            // Each byte picks a character by remainder over the 31-character alphabet, e.g. byte
            // 200 gives index 14, 'r'.
            foreach (byte x in b) sb.Append(alpha[x % alpha.Length]);
            return sb.ToString();
        }

        // ---------------------------------------------------------------- http

        private static bool ReadRequestLine(NetworkStream stream, out string path, IDictionary<string, string> query)
        {
            path = "/";
            // A request line and headers in 4 KB is more than a browser sends, and a
            // client that sends more than that is not one we owe anything to.
            byte[] buf = new byte[4096];
            int len = 0;
            // Stops at the first CRLF, a full buffer, the end of the stream or a read error;
            // headers after the request line are never parsed.
            while (len < buf.Length)
            {
                int n;
                try { n = stream.Read(buf, len, buf.Length - len); }
                catch { break; }
                if (n <= 0) break;
                len += n;
                string sofar = Encoding.ASCII.GetString(buf, 0, len);
                if (sofar.IndexOf("\r\n", StringComparison.Ordinal) >= 0) break;
            }
            // Nothing received means no request, reported as false and answered with 400.
            if (len == 0) return false;

            string req = Encoding.ASCII.GetString(buf, 0, len);
            int nl = req.IndexOf("\r\n", StringComparison.Ordinal);
            string line = nl >= 0 ? req.Substring(0, nl) : req;
            // "GET /image/x?key=abc HTTP/1.1" splits into method, target and version; fewer than
            // two parts is rejected.
            string[] parts = line.Split(' ');
            if (parts.Length < 2) return false;
            if (!parts[0].Equals("GET", StringComparison.OrdinalIgnoreCase)
                && !parts[0].Equals("HEAD", StringComparison.OrdinalIgnoreCase)) return false;

            string target = parts[1];
            // Only the first '?' splits; the path itself is left escaped, and Route unescapes just
            // the picture name.
            int q = target.IndexOf('?');
            if (q >= 0)
            {
                path = target.Substring(0, q);
                ParseQuery(target.Substring(q + 1), query);
            }
            else path = target;
            return true;
        }

        private static void ParseQuery(string qs, IDictionary<string, string> into)
        {
            foreach (string pair in (qs ?? string.Empty).Split('&'))
            {
                if (pair.Length == 0) continue;
                int eq = pair.IndexOf('=');
                // A bare name such as "fresh" is stored with an empty value.
                if (eq < 0) { into[Unescape(pair)] = string.Empty; continue; }
                string k = Unescape(pair.Substring(0, eq));
                // A repeated name overwrites the earlier value, and pairs with an empty name are
                // dropped.
                if (k.Length > 0) into[k] = Unescape(pair.Substring(eq + 1));
            }
        }

        private static void Send(NetworkStream stream, int status, string contentType, byte[] body)
        {
            // Only the four codes Route and Handle use have their own reason phrase.
            string reason = status == 200 ? "OK" : status == 403 ? "Forbidden" : status == 404 ? "Not Found" : status == 400 ? "Bad Request" : "Error";
            // Never cached, so every fetch gets a current picture.
            string header = "HTTP/1.1 " + status + " " + reason + "\r\n" +
                            "Content-Type: " + contentType + "\r\n" +
                            "Content-Length: " + body.Length + "\r\n" +
                            "Cache-Control: no-store, no-cache, must-revalidate\r\nPragma: no-cache\r\n" +
                            "Connection: close\r\n\r\n";
            byte[] h = Encoding.ASCII.GetBytes(header);
            stream.Write(h, 0, h.Length);
            // An empty body writes the header only.
            if (body.Length > 0) stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        /// <summary>
        /// A missing entry or a stored null both come back as an empty string.
        /// </summary>
        private static string Get(IDictionary<string, string> d, string k) { string v; return d != null && d.TryGetValue(k, out v) ? (v ?? string.Empty) : string.Empty; }

        /// <summary>
        /// Log is copied to a local so a concurrent reset to null between check and call cannot
        /// throw, and errors from the handler are swallowed.
        /// </summary>
        private void Note(string msg, bool isError) { Action<string, bool> l = Log; if (l != null) { try { l(msg, isError); } catch { } } }
    }
}
