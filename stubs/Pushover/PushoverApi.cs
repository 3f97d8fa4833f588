// A stand-in for Pushover's API, for trying the plug-in where Pushover cannot be reached: a small
// working server on 127.0.0.1 with the app tokens and user keys (and their devices) it is given.
// It checks and keeps what it is sent, follows emergency receipts, and beside the API lets a
// person read what arrived (GET /received.json) and acknowledge an emergency as a named user on a
// named device (POST /acknowledge). It is not Pushover.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace Pushover.StandIn
{
    public class PushoverApi
    {
        public const int MonthlyLimit = 10000;

        // One accepted message, with every field it came with.
        public class Message
        {
            public DateTime ReceivedUtc;
            public Dictionary<string, string> Fields = new Dictionary<string, string>();
            public int AttachmentBytes;
            public string AttachmentType = string.Empty;
            [JsonIgnore] public byte[] Attachment;
            public string Receipt = string.Empty;
        }

        public class Receipt
        {
            public string Id = string.Empty;
            public string Token = string.Empty;
            public string User = string.Empty;
            public DateTime SentUtc;
            public DateTime ExpiresUtc;
            public bool Acknowledged;
            public DateTime AcknowledgedUtc;
            public string AcknowledgedBy = string.Empty;
            public string AcknowledgedByDevice = string.Empty;
            public bool Cancelled;
        }

        /// <summary>
        /// Pushover's own sound list also has long sounds that are missing here, such as climb,
        /// persistent and updown, so a message naming one of them is refused as an invalid sound by
        /// this stub but accepted by Pushover.
        /// </summary>
        private static readonly string[][] Sounds =
        {
            new[] { "pushover", "Pushover (default)" }, new[] { "bike", "Bike" }, new[] { "bugle", "Bugle" },
            new[] { "cashregister", "Cash Register" }, new[] { "classical", "Classical" }, new[] { "cosmic", "Cosmic" },
            new[] { "falling", "Falling" }, new[] { "gamelan", "Gamelan" }, new[] { "incoming", "Incoming" },
            new[] { "magic", "Magic" }, new[] { "siren", "Siren" }, new[] { "spacealarm", "Space Alarm" },
            new[] { "tugboat", "Tug Boat" }, new[] { "alien", "Alien Alarm (long)" }, new[] { "echo", "Pushover Echo (long)" },
            new[] { "vibrate", "Vibrate Only" }, new[] { "none", "None (silent)" }
        };

        private readonly object _lock = new object();
        private readonly HttpListener _listener = new HttpListener();
        private readonly HashSet<string> _tokens;
        private readonly Dictionary<string, List<string>> _users;
        private readonly List<Message> _messages = new List<Message>();
        private readonly Dictionary<string, Receipt> _receipts = new Dictionary<string, Receipt>();
        private readonly Dictionary<string, Dictionary<string, string>> _glances = new Dictionary<string, Dictionary<string, string>>();

        // How far the stand-in's clock runs ahead of the real one, so a test can let an emergency
        // expire without waiting for it.
        public TimeSpan ClockAhead { get; set; }

        public int Port { get; }

        public PushoverApi(int port, IEnumerable<string> tokens, IDictionary<string, List<string>> users)
        {
            Port = port;
            _tokens = new HashSet<string>(tokens);
            _users = new Dictionary<string, List<string>>(users);
            // The stub serves plain HTTP on the loopback address only, while Pushover's API is
            // reached over HTTPS.
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            new Thread(Loop) { IsBackground = true, Name = "Pushover stand-in" }.Start();
        }

        public void Stop()
        {
            try { _listener.Stop(); } catch { }
        }

        private DateTime Now { get { return DateTime.UtcNow + ClockAhead; } }

        public List<Message> Messages
        {
            get { lock (_lock) return new List<Message>(_messages); }
        }

        public Dictionary<string, string> GlanceOf(string user)
        {
            lock (_lock)
            {
                Dictionary<string, string> g;
                return _glances.TryGetValue(user, out g) ? new Dictionary<string, string>(g) : null;
            }
        }

        public Receipt ReceiptOf(string id)
        {
            lock (_lock)
            {
                Receipt r;
                return id != null && _receipts.TryGetValue(id, out r) ? r : null;
            }
        }

        // A person pressing Acknowledge on a phone: the user and device are theirs.
        public bool Acknowledge(string receipt, string user, string device, out string error)
        {
            error = string.Empty;
            lock (_lock)
            {
                Receipt r = ReceiptOf(receipt);
                if (r == null) { error = "receipt not found"; return false; }
                if (r.Cancelled || r.Acknowledged || Now > r.ExpiresUtc) { error = "this emergency is no longer retrying"; return false; }
                r.Acknowledged = true;
                r.AcknowledgedUtc = Now;
                r.AcknowledgedBy = user ?? string.Empty;
                r.AcknowledgedByDevice = device ?? string.Empty;
                return true;
            }
        }

        // ---------------------------------------------------------------- the wire

        private void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch { return; }
                ThreadPool.QueueUserWorkItem(delegate { Handle(ctx); });
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            int status = 200;
            object answer;
            try
            {
                Dictionary<string, string> fields = Query(ctx.Request.Url.Query.TrimStart('?'));
                byte[] attachment = null;
                string attachmentType = string.Empty;
                if (ctx.Request.HttpMethod == "POST")
                {
                    byte[] body;
                    using (var ms = new MemoryStream()) { ctx.Request.InputStream.CopyTo(ms); body = ms.ToArray(); }
                    string type = ctx.Request.ContentType ?? string.Empty;
                    if (type.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase))
                        Multipart(body, type, fields, out attachment, out attachmentType);
                    else
                        foreach (var kv in Query(Encoding.UTF8.GetString(body))) fields[kv.Key] = kv.Value;
                }
                answer = Route(ctx.Request.HttpMethod, ctx.Request.Url.AbsolutePath, fields, attachment, attachmentType, out status);
            }
            catch (Exception ex)
            {
                status = 500;
                answer = Refuse(ex.Message);
            }
            try
            {
                byte[] b = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer, Formatting.Indented));
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = b.Length;
                ctx.Response.OutputStream.Write(b, 0, b.Length);
                ctx.Response.Close();
            }
            catch { }
        }

        private object Route(string method, string path, Dictionary<string, string> f, byte[] attachment, string attachmentType, out int status)
        {
            status = 200;
            if (path == "/received.json")
                lock (_lock) return new { messages = _messages, glances = _glances, receipts = _receipts.Values };
            if (path == "/acknowledge" && method == "POST")
            {
                string why;
                if (Acknowledge(Get(f, "receipt"), Get(f, "user"), Get(f, "device"), out why)) return Ok(null);
                status = 400;
                return Refuse(why);
            }
            if (!path.StartsWith("/1/", StringComparison.Ordinal)) { status = 404; return Refuse("not found"); }
            path = path.Substring(3);

            if (!_tokens.Contains(Get(f, "token"))) { status = 400; return Refuse("application token is invalid"); }
            if (path == "sounds.json" && method == "GET")
            {
                var sounds = new Dictionary<string, string>();
                foreach (string[] s in Sounds) sounds[s[0]] = s[1];
                return Ok(new { sounds = sounds });
            }
            if (path == "apps/limits.json" && method == "GET")
            {
                DateTime now = Now;
                DateTime month = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
                int used = 0;
                lock (_lock)
                    foreach (Message m in _messages)
                        if (m.ReceivedUtc >= month && Get(m.Fields, "token") == Get(f, "token")) used++;
                return Ok(new { limit = MonthlyLimit, remaining = MonthlyLimit - used, reset = Unix(month.AddMonths(1)) });
            }
            if (path.StartsWith("receipts/", StringComparison.Ordinal))
                return ReceiptCall(method, path.Substring(9), f, out status);

            // The rest are about one user.
            List<string> devices;
            if (!_users.TryGetValue(Get(f, "user"), out devices)) { status = 400; return Refuse("user identifier is not a valid user, group, or subscribed user key"); }
            foreach (string d in Get(f, "device").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                if (!devices.Contains(d.Trim())) { status = 400; return Refuse("device name is not valid for user: " + d.Trim()); }

            // Pushover's validate answer also carries a licenses list for the user, which this
            // stub leaves out.
            if (path == "users/validate.json" && method == "POST") return Ok(new { group = 0, devices = devices });
            if (path == "glances.json" && method == "POST")
            {
                var glance = new Dictionary<string, string>();
                foreach (string k in new[] { "title", "text", "subtext", "count", "percent" })
                    if (f.ContainsKey(k)) glance[k] = f[k];
                lock (_lock) _glances[Get(f, "user")] = glance;
                return Ok(null);
            }
            if (path == "messages.json" && method == "POST") return Accept(f, attachment, attachmentType, out status);
            status = 404;
            return Refuse("not found");
        }

        private object Accept(Dictionary<string, string> f, byte[] attachment, string attachmentType, out int status)
        {
            status = 400;
            // Only the message text is length-checked here; Pushover also refuses a title over 250
            // characters, a URL over 512 and a URL title over 100, all of which this stub accepts.
            if (Get(f, "message").Trim().Length == 0) return Refuse("message cannot be blank");
            if (Get(f, "message").Length > 1024) return Refuse("message is too long");
            if (f.ContainsKey("sound") && Array.Find(Sounds, s => s[0] == f["sound"]) == null) return Refuse("sound is invalid");
            if (attachment != null && attachment.Length > 5 * 1024 * 1024) return Refuse("attachment is too large");
            int priority = 0;
            if (f.ContainsKey("priority") && (!int.TryParse(f["priority"], out priority) || priority < -2 || priority > 2)) return Refuse("priority is invalid");
            var m = new Message
            {
                ReceivedUtc = Now,
                Fields = new Dictionary<string, string>(f),
                Attachment = attachment,
                AttachmentBytes = attachment == null ? 0 : attachment.Length,
                AttachmentType = attachment == null ? string.Empty : attachmentType
            };
            if (priority == 2)
            {
                int retry, expire;
                if (!int.TryParse(Get(f, "retry"), out retry) || retry < 30) return Refuse("retry is required for emergency priority and must be at least 30");
                if (!int.TryParse(Get(f, "expire"), out expire) || expire > 10800) return Refuse("expire is required for emergency priority and may be at most 10800");
                // The stub only stores the receipt and never delivers the message again every
                // retry seconds as Pushover does, so last_delivered_at below always stays at the
                // first send.
                var r = new Receipt { Id = Guid.NewGuid().ToString("N").Substring(0, 30), Token = Get(f, "token"), User = Get(f, "user"), SentUtc = m.ReceivedUtc, ExpiresUtc = m.ReceivedUtc.AddSeconds(expire) };
                m.Receipt = r.Id;
                lock (_lock) _receipts[r.Id] = r;
            }
            lock (_lock) _messages.Add(m);
            status = 200;
            return m.Receipt.Length > 0 ? Ok(new { receipt = m.Receipt }) : Ok(null);
        }

        private object ReceiptCall(string method, string rest, Dictionary<string, string> f, out int status)
        {
            status = 404;
            bool cancel = rest.EndsWith("/cancel.json", StringComparison.Ordinal);
            string id = cancel ? rest.Substring(0, rest.Length - 12) : rest.EndsWith(".json", StringComparison.Ordinal) ? rest.Substring(0, rest.Length - 5) : rest;
            Receipt r = ReceiptOf(id);
            if (r == null || r.Token != Get(f, "token")) return Refuse("receipt not found; may be invalid or expired");
            status = 200;
            lock (_lock)
            {
                if (cancel && method == "POST")
                {
                    r.Cancelled = true;
                    return Ok(null);
                }
                bool expired = !r.Acknowledged && Now > r.ExpiresUtc;
                // Pushover's receipt answer also has called_back and called_back_at fields, which
                // this stub does not return.
                return Ok(new
                {
                    acknowledged = r.Acknowledged ? 1 : 0,
                    acknowledged_at = r.Acknowledged ? Unix(r.AcknowledgedUtc) : 0,
                    acknowledged_by = r.AcknowledgedBy,
                    acknowledged_by_device = r.AcknowledgedByDevice,
                    last_delivered_at = Unix(r.SentUtc),
                    expired = expired ? 1 : 0,
                    expires_at = Unix(r.ExpiresUtc)
                });
            }
        }

        // ---------------------------------------------------------------- plumbing

        private static object Ok(object extra)
        {
            var o = extra == null ? new Newtonsoft.Json.Linq.JObject() : Newtonsoft.Json.Linq.JObject.FromObject(extra);
            o["status"] = 1;
            o["request"] = Guid.NewGuid().ToString();
            return o;
        }

        private static object Refuse(string error)
        {
            return new { status = 0, errors = new[] { error }, request = Guid.NewGuid().ToString() };
        }

        private static long Unix(DateTime utc)
        {
            return (long)(utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        private static string Get(Dictionary<string, string> d, string k) { string v; return d.TryGetValue(k, out v) ? v : string.Empty; }

        private static Dictionary<string, string> Query(string text)
        {
            var d = new Dictionary<string, string>();
            foreach (string pair in (text ?? string.Empty).Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq <= 0) continue;
                d[WebUtility.UrlDecode(pair.Substring(0, eq))] = WebUtility.UrlDecode(pair.Substring(eq + 1));
            }
            return d;
        }

        // multipart/form-data: the text parts become fields, the part named "attachment" the file.
        private static void Multipart(byte[] body, string contentType, Dictionary<string, string> fields, out byte[] attachment, out string attachmentType)
        {
            attachment = null;
            attachmentType = string.Empty;
            int b = contentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            if (b < 0) return;
            byte[] marker = Encoding.ASCII.GetBytes("--" + contentType.Substring(b + 9).Trim('"', ' '));
            int at = IndexOf(body, marker, 0);
            while (at >= 0)
            {
                int start = at + marker.Length + 2;
                int next = IndexOf(body, marker, start);
                if (next < 0 || start >= body.Length) break;
                int headEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
                if (headEnd < 0 || headEnd > next) break;
                string head = Encoding.UTF8.GetString(body, start, headEnd - start);
                int dataStart = headEnd + 4, dataLen = next - 2 - dataStart;
                string name = HeaderPart(head, "name=\"");
                if (name == "attachment")
                {
                    attachment = new byte[Math.Max(0, dataLen)];
                    Array.Copy(body, dataStart, attachment, 0, attachment.Length);
                    int ct = head.IndexOf("Content-Type:", StringComparison.OrdinalIgnoreCase);
                    attachmentType = ct < 0 ? string.Empty : head.Substring(ct + 13).Split('\r')[0].Trim();
                }
                else if (name.Length > 0)
                {
                    fields[name] = Encoding.UTF8.GetString(body, dataStart, Math.Max(0, dataLen));
                }
                at = next;
            }
        }

        private static string HeaderPart(string head, string key)
        {
            int i = head.IndexOf(key, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return string.Empty;
            int end = head.IndexOf('"', i + key.Length);
            return end < 0 ? string.Empty : head.Substring(i + key.Length, end - i - key.Length);
        }

        private static int IndexOf(byte[] hay, byte[] needle, int from)
        {
            for (int i = Math.Max(0, from); i <= hay.Length - needle.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && hay[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }
    }
}
