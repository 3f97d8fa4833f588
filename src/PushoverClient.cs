/*
 * Wraps the Pushover REST API so the program can send notifications and glances, cancel and query
 * emergency receipts, validate user keys, list sounds and read the monthly message limit. Each
 * public method checks its inputs and builds an ordered list of name/value fields. It passes them
 * to one of three HTTP helpers (PostForm, PostMultipart or GetString), parses the JSON reply with
 * Json.NET and returns a bool with any message in an out string. A reply whose "status" is not 1
 * becomes text through ExtractErrors, a WebException's body is read by ReadError, and other
 * exception text goes through Explain. Endpoint addresses are fixed once from ApiBase, and the
 * static constructor enables TLS 1.2 before the class is first used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace HSPI_IxneTec
{
    /// <summary>
    /// Minimal Pushover client built directly on the REST API. All requests are synchronous.
    /// </summary>
    internal static class PushoverClient
    {
        // IXNETEC_PUSHOVER_API points the client at another Pushover API, given as its base address
        // ending in /1/; unset or empty means the real one. Read once.
        private static readonly string ApiBase = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("IXNETEC_PUSHOVER_API"))
            ? "https://api.pushover.net/1/" : Environment.GetEnvironmentVariable("IXNETEC_PUSHOVER_API");
        /// <summary>
        /// Each endpoint is ApiBase with a relative path appended as plain text, so an override
        /// base without its trailing slash would run straight into "messages.json".
        /// </summary>
        private static readonly string ApiMessages  = ApiBase + "messages.json";
        private static readonly string ApiValidate  = ApiBase + "users/validate.json";
        private static readonly string ApiSounds    = ApiBase + "sounds.json";
        private static readonly string ApiGlances   = ApiBase + "glances.json";
        private static readonly string ApiLimits    = ApiBase + "apps/limits.json";
        /// <summary>
        /// Ends in a slash because callers append the escaped receipt and then either
        /// "/cancel.json" or ".json".
        /// </summary>
        private static readonly string ApiReceipts  = ApiBase + "receipts/";

        // Pushover accepts attachments up to 5120 KB.
        public const int MaxAttachmentBytes = 5 * 1024 * 1024;

        // Message bodies are cut to 1024 characters.
        public const int MaxMessageChars = 1024;
        /// <summary>
        /// Send passes titles through Clip, so a 300-character title goes out as its first 250
        /// characters after trimming.
        /// </summary>
        public const int MaxTitleChars = 250;

        /// <summary>
        /// Runs once, before any member of the class is used, so every request goes out with TLS
        /// 1.2 available. The |= keeps protocols already enabled, and the empty catch leaves the
        /// setting as it was on a runtime that refuses the value.
        /// </summary>
        static PushoverClient()
        {
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch { }
        }

        #region Send

        /// <summary>
        /// Send one notification. Fields are POSTed form-encoded, or as multipart/form-data together
        /// with the image when an attachment is given. Returns false and fills "error" on failure.
        /// </summary>
        public static bool Send(string appToken, string userKey, string title, string message,
                                int priority, string sound, string device, bool html, bool monospace,
                                string url, string urlTitle, int retry, int expire, int ttlSeconds,
                                string attachmentPath, out string receipt, out string error)
        {
            // Both outs are set first so every early return below leaves them non-null.
            receipt = string.Empty;
            error = string.Empty;

            // Whitespace-only token or key counts as missing, and nothing is sent.
            if (string.IsNullOrWhiteSpace(appToken)) { error = "No Pushover application API token is configured (Setup tab)."; return false; }
            if (string.IsNullOrWhiteSpace(userKey)) { error = "This recipient has no Pushover user or group key."; return false; }
            // A null message is sent as an empty field, and anything over 1024 characters is cut;
            // for example, a 1500-character message keeps its first 1024.
            if (message == null) message = string.Empty;
            if (message.Length > MaxMessageChars) message = message.Substring(0, MaxMessageChars);

            // Priority is clamped into -2..2, so 5 becomes 2 (emergency) and -7 becomes -2; this
            // happens before the priority-2 test further down.
            if (priority < -2) priority = -2; if (priority > 2) priority = 2;
            if (html) monospace = false;   // Pushover: html and monospace are mutually exclusive

            // Insertion order is kept, and the same list feeds both the form-encoded and the
            // multipart encoder.
            var fields = new List<KeyValuePair<string, string>>();
            fields.Add(new KeyValuePair<string, string>("token", appToken.Trim()));
            fields.Add(new KeyValuePair<string, string>("user", userKey.Trim()));
            fields.Add(new KeyValuePair<string, string>("message", message));

            // The title is added only when it has visible text; it is trimmed and clipped to
            // MaxTitleChars.
            if (!string.IsNullOrWhiteSpace(title))
                fields.Add(new KeyValuePair<string, string>("title", Clip(title, MaxTitleChars)));
            // Priority 0 is never sent as a field.
            if (priority != 0)
                fields.Add(new KeyValuePair<string, string>("priority", priority.ToString()));
            if (!string.IsNullOrWhiteSpace(sound))
                fields.Add(new KeyValuePair<string, string>("sound", sound.Trim()));
            // NormalizeDevices returns empty for a null or blank list, so no device field is added
            // then.
            string devList = NormalizeDevices(device);
            if (!string.IsNullOrEmpty(devList))
                fields.Add(new KeyValuePair<string, string>("device", devList));
            if (html)
                fields.Add(new KeyValuePair<string, string>("html", "1"));
            if (monospace)
                fields.Add(new KeyValuePair<string, string>("monospace", "1"));
            // url_title is only considered when a url is present; a title without a url is
            // dropped.
            if (!string.IsNullOrWhiteSpace(url))
            {
                fields.Add(new KeyValuePair<string, string>("url", url.Trim()));
                if (!string.IsNullOrWhiteSpace(urlTitle))
                    fields.Add(new KeyValuePair<string, string>("url_title", urlTitle.Trim()));
            }

            // Emergency sends always carry retry and expire, both bounded to 30..10800. For
            // example, retry 10 becomes 30. An expire of 0 becomes 3600 rather than 30, and 20000
            // becomes 10800. ttl is never sent at priority 2.
            if (priority == 2)
            {
                if (retry < 30) retry = 30; if (retry > 10800) retry = 10800;
                if (expire < 30) expire = 3600; if (expire > 10800) expire = 10800;
                fields.Add(new KeyValuePair<string, string>("retry", retry.ToString()));
                fields.Add(new KeyValuePair<string, string>("expire", expire.ToString()));
            }
            else if (ttlSeconds > 0)
            {
                fields.Add(new KeyValuePair<string, string>("ttl", ttlSeconds.ToString()));
            }

            // Optional image attachment - when present the request goes out as multipart/form-data.
            string attachFile = null;
            // Attachment checks run before any network call, so a missing or oversize file fails
            // without contacting the API.
            if (!string.IsNullOrWhiteSpace(attachmentPath))
            {
                attachFile = attachmentPath.Trim();
                if (!File.Exists(attachFile)) { error = "Attachment not found: " + attachFile; return false; }
                try
                {
                    long bytes = new FileInfo(attachFile).Length;
                    // The limit is 5,242,880 bytes, exactly 5120 KB; a 6,000,000-byte file is
                    // rejected with "5859 KB" in the message.
                    if (bytes > MaxAttachmentBytes) { error = "Attachment is " + (bytes / 1024) + " KB; Pushover's limit is 5120 KB."; return false; }
                }
                catch (Exception ioex) { error = "Could not read the attachment: " + ioex.Message; return false; }
            }

            try
            {
                // A null attachFile means no attachment was given, which selects the plain form
                // post.
                string response = (attachFile == null)
                    ? PostForm(ApiMessages, fields)
                    : PostMultipart(ApiMessages, fields, attachFile);

                try
                {
                    // Reaching here means GetResponse did not throw, so the HTTP status was a
                    // success. If the body is not JSON, the inner catch swallows the parse failure
                    // and the send still returns true.
                    JObject root = JObject.Parse(response);
                    int? status = (int?)root["status"];
                    if (status != 1)
                    {
                        error = ExtractErrors(root);
                        if (string.IsNullOrEmpty(error)) error = "Pushover did not accept the message.";
                        return false;
                    }
                    // receipt stays empty unless the reply holds a non-empty one.
                    string rcpt = (string)root["receipt"];   // only present for emergency sends
                    if (!string.IsNullOrEmpty(rcpt)) receipt = rcpt;
                }
                catch
                {
                    // No/odd body but HTTP 200 - treat as success.
                }
                return true;
            }
            catch (WebException wex)
            {
                // Non-success HTTP statuses arrive here as WebException; ReadError prefers the
                // API's own error text.
                error = "Pushover API error: " + ReadError(wex);
                return false;
            }
            catch (Exception ex)
            {
                // Covers everything else, including file read failures inside PostMultipart.
                error = Explain(ex.Message);
                return false;
            }
        }

        /// <summary>Glances overwrite fixed fields on a user's widget rather than notifying.</summary>
        public static bool SendGlance(string appToken, string userKey, string device,
                                      string title, string text, string subtext,
                                      int count, int percent, out string error)
        {
            // Same token and key checks as Send, and the same empty-string defaults for error.
            error = string.Empty;
            if (string.IsNullOrWhiteSpace(appToken)) { error = "No Pushover application API token is configured (Setup tab)."; return false; }
            if (string.IsNullOrWhiteSpace(userKey)) { error = "This recipient has no Pushover user or group key."; return false; }

            var fields = new List<KeyValuePair<string, string>>();
            fields.Add(new KeyValuePair<string, string>("token", appToken.Trim()));
            fields.Add(new KeyValuePair<string, string>("user", userKey.Trim()));
            string devList = NormalizeDevices(device);
            if (!string.IsNullOrEmpty(devList)) fields.Add(new KeyValuePair<string, string>("device", devList));

            // any records whether at least one content field was supplied; token, user and device
            // do not count toward it.
            bool any = false;
            // Each text field is trimmed and clipped to 100 characters.
            if (!string.IsNullOrWhiteSpace(title))   { fields.Add(new KeyValuePair<string, string>("title", Clip(title, 100)));     any = true; }
            if (!string.IsNullOrWhiteSpace(text))    { fields.Add(new KeyValuePair<string, string>("text", Clip(text, 100)));       any = true; }
            if (!string.IsNullOrWhiteSpace(subtext)) { fields.Add(new KeyValuePair<string, string>("subtext", Clip(subtext, 100))); any = true; }
            // int.MinValue marks count and percent as not given, so a real 0 can still be sent.
            if (count != int.MinValue)   { fields.Add(new KeyValuePair<string, string>("count", count.ToString()));     any = true; }
            if (percent != int.MinValue)
            {
                // Percent is clamped to 0..100, so 150 becomes 100 and -5 becomes 0.
                if (percent < 0) percent = 0;
                if (percent > 100) percent = 100;
                fields.Add(new KeyValuePair<string, string>("percent", percent.ToString())); any = true;
            }
            if (!any) { error = "A glance needs at least a title, text, subtext, count or percent."; return false; }

            try
            {
                string response = PostForm(ApiGlances, fields);
                // As in Send, an unparsable body after a successful HTTP status counts as success.
                try
                {
                    JObject root = JObject.Parse(response);
                    int? status = (int?)root["status"];
                    if (status != 1)
                    {
                        error = ExtractErrors(root);
                        if (string.IsNullOrEmpty(error)) error = "Pushover did not accept the glance.";
                        return false;
                    }
                }
                catch { }
                return true;
            }
            catch (WebException wex) { error = "Pushover API error: " + ReadError(wex); return false; }
            catch (Exception ex) { error = Explain(ex.Message); return false; }
        }

        #endregion

        #region Emergency-send receipts

        /// <summary>Stop an emergency-priority (2) notification from repeating. Priority 2 only.</summary>
        public static bool CancelEmergency(string appToken, string receipt, out string error)
        {
            // Unlike Send, errors here carry no "Pushover API error:" prefix.
            error = string.Empty;
            if (string.IsNullOrWhiteSpace(appToken)) { error = "No Pushover application API token is configured."; return false; }
            if (string.IsNullOrWhiteSpace(receipt)) { error = "No receipt supplied."; return false; }
            try
            {
                var fields = new List<KeyValuePair<string, string>>();
                fields.Add(new KeyValuePair<string, string>("token", appToken.Trim()));
                // The receipt is escaped into the URL path and the token travels in the form body.
                string response = PostForm(ApiReceipts + Uri.EscapeDataString(receipt.Trim()) + "/cancel.json", fields);
                try
                {
                    JObject root = JObject.Parse(response);
                    int? status = (int?)root["status"];
                    if (status != 1)
                    {
                        error = ExtractErrors(root);
                        if (string.IsNullOrEmpty(error)) error = "Pushover did not accept the cancellation.";
                        return false;
                    }
                }
                catch { }
                return true;
            }
            catch (WebException wex) { error = ReadError(wex); return false; }
            catch (Exception ex) { error = Explain(ex.Message); return false; }
        }

        /// <summary>
        /// Snapshot of one emergency receipt filled by GetReceipt. Times are local and stay null
        /// when the reply lacks them or gives zero.
        /// </summary>
        public class Receipt
        {
            public bool Acknowledged;
            public bool Expired;
            public DateTime? AcknowledgedAt;
            public DateTime? ExpiresAt;
            public string By = string.Empty;        // who acknowledged
            public string ByDevice = string.Empty;
        }

        /// <summary>Query an emergency receipt's delivery status (requires the application token).</summary>
        public static bool GetReceipt(string appToken, string receipt, out Receipt status, out string error)
        {
            // status stays null on every failure path.
            status = null; error = string.Empty;
            if (string.IsNullOrWhiteSpace(appToken)) { error = "No Pushover application API token is configured."; return false; }
            if (string.IsNullOrWhiteSpace(receipt)) { error = "No receipt supplied."; return false; }
            try
            {
                // A GET has no body, so the escaped token goes in the query string.
                string url = ApiReceipts + Uri.EscapeDataString(receipt.Trim()) + ".json?token=" + Uri.EscapeDataString(appToken.Trim());
                string response = GetString(url);
                // Unlike the send methods, a reply that is not JSON throws here and is reported
                // through Explain as a failure.
                JObject root = JObject.Parse(response);
                int? answer = (int?)root["status"];
                if (answer != 1)
                {
                    error = ExtractErrors(root);
                    if (string.IsNullOrEmpty(error)) error = "Pushover did not recognise that receipt.";
                    return false;
                }
                var r = new Receipt();
                // Missing flags read as 0 and so come out false.
                r.Acknowledged = ((int?)root["acknowledged"] ?? 0) == 1;
                r.Expired = ((int?)root["expired"] ?? 0) == 1;
                r.By = (string)root["acknowledged_by"] ?? string.Empty;
                r.ByDevice = (string)root["acknowledged_by_device"] ?? string.Empty;
                // FromUnix turns epoch seconds into local time or null.
                r.AcknowledgedAt = FromUnix((long?)root["acknowledged_at"]);
                r.ExpiresAt = FromUnix((long?)root["expires_at"]);
                status = r;
                return true;
            }
            catch (WebException wex) { error = ReadError(wex); return false; }
            catch (Exception ex) { error = Explain(ex.Message); return false; }
        }

        /// <summary>
        /// Returns null for missing, zero or negative seconds. A value beyond DateTime's range
        /// makes AddSeconds throw and also yields null. For example, 86400 gives 1970-01-02 00:00
        /// UTC, then converted to local time.
        /// </summary>
        private static DateTime? FromUnix(long? secs)
        {
            if (secs == null || secs <= 0) return null;
            try
            {
                DateTime utc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(secs.Value);
                return utc.ToLocalTime();
            }
            catch { return null; }
        }

        #endregion

        #region Validate / sounds

        /// <summary>
        /// Validate a user or group key. On success returns the user's registered device names.
        /// </summary>
        public static bool ValidateUser(string appToken, string userKey, out List<string> devices, out string error)
        {
            // devices is a fresh list even on failure, so callers can always enumerate it.
            devices = new List<string>();
            error = string.Empty;
            if (string.IsNullOrWhiteSpace(appToken)) { error = "No Pushover application API token is configured (Setup tab)."; return false; }
            if (string.IsNullOrWhiteSpace(userKey)) { error = "Enter your Pushover user or group key first."; return false; }

            try
            {
                var fields = new List<KeyValuePair<string, string>>();
                fields.Add(new KeyValuePair<string, string>("token", appToken.Trim()));
                fields.Add(new KeyValuePair<string, string>("user", userKey.Trim()));

                string response = PostForm(ApiValidate, fields);
                JObject root = JObject.Parse(response);
                int? status = (int?)root["status"];
                // Device names are read only when status is 1, and empty entries are skipped.
                if (status == 1)
                {
                    JArray arr = root["devices"] as JArray;
                    if (arr != null)
                        foreach (JToken t in arr)
                        {
                            string name = (string)t;
                            if (!string.IsNullOrEmpty(name)) devices.Add(name);
                        }
                    return true;
                }

                // A non-1 status with no errors array falls back to the generic rejection text.
                error = ExtractErrors(root);
                if (string.IsNullOrEmpty(error)) error = "Pushover rejected the key.";
                return false;
            }
            catch (WebException wex)
            {
                error = ReadError(wex);
                return false;
            }
            catch (Exception ex)
            {
                error = Explain(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Fetch the sound catalogue from Pushover. Returns name/description pairs.
        /// Falls back to a small built-in list if the request fails.
        /// </summary>
        public static List<KeyValuePair<string, string>> GetSounds(string appToken)
        {
            // Never throws. A blank token skips the request entirely, and any failure or empty
            // catalogue leaves the list empty for the fallback.
            var list = new List<KeyValuePair<string, string>>();
            try
            {
                if (!string.IsNullOrWhiteSpace(appToken))
                {
                    string url = ApiSounds + "?token=" + Uri.EscapeDataString(appToken.Trim());
                    string response = GetString(url);
                    JObject root = JObject.Parse(response);
                    JObject sounds = root["sounds"] as JObject;
                    if (sounds != null)
                    {
                        // Keys are sound names and values their descriptions, in the order the
                        // JSON object lists them.
                        foreach (var kv in sounds) list.Add(new KeyValuePair<string, string>(kv.Key, (string)kv.Value));
                    }
                }
            }
            catch { }

            if (list.Count == 0)
            {
                // The fallback pairs use each name as its own description.
                string[] fallback = { "pushover", "bike", "bugle", "cashregister", "classical", "cosmic", "falling", "gamelan",
                                       "incoming", "intermission", "magic", "mechanical", "pianobar", "siren", "spacealarm",
                                       "tugboat", "alien", "climb", "persistent", "echo", "updown", "vibrate", "none" };
                foreach (string f in fallback) list.Add(new KeyValuePair<string, string>(f, f));
            }

            return list;
        }

        #endregion

        #region Monthly message budget

        /// <summary>
        /// The running monthly message count and limit for the application token.
        /// Returns false (with error) on failure.
        /// </summary>
        public static bool GetLimits(string appToken, out int limit, out int remaining, out string resetUtc, out string error)
        {
            // Every out is defaulted first so failures return zeros and empty strings.
            limit = 0; remaining = 0; resetUtc = string.Empty; error = string.Empty;
            if (string.IsNullOrWhiteSpace(appToken)) { error = "No Pushover application API token is configured (Setup tab)."; return false; }

            try
            {
                string url = ApiLimits + "?token=" + Uri.EscapeDataString(appToken.Trim());
                string response = GetString(url);
                JObject root = JObject.Parse(response);
                int? status = (int?)root["status"];
                if (status != 1)
                {
                    // Unlike the other methods, no fallback text is supplied here, so error can be
                    // empty on a rejected reply.
                    error = ExtractErrors(root);
                    return false;
                }

                limit = (int?)root["limit"] ?? 0;
                remaining = (int?)root["remaining"] ?? 0;
                // reset is epoch seconds. Despite its name, resetUtc receives local time formatted
                // "yyyy-MM-dd HH:mm", and it stays empty when reset is 0 or missing.
                long reset = (long?)root["reset"] ?? 0;
                if (reset > 0)
                {
                    DateTime utc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(reset);
                    resetUtc = utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
                }
                return true;
            }
            catch (WebException wex)
            {
                error = ReadError(wex);
                return false;
            }
            catch (Exception ex)
            {
                error = Explain(ex.Message);
                return false;
            }
        }

        #endregion

        #region HTTP

        /// <summary>
        /// Joins fields as escaped key=value pairs separated by "&amp;", so ("token","a b") becomes
        /// "token=a%20b"; a null value is sent as empty. The body is UTF-8 with a 30-second
        /// timeout, and a non-success HTTP status throws WebException for the caller to handle.
        /// </summary>
        private static string PostForm(string url, List<KeyValuePair<string, string>> fields)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var f in fields)
            {
                if (sb.Length > 0) sb.Append('&');
                sb.Append(Uri.EscapeDataString(f.Key)).Append('=').Append(Uri.EscapeDataString(f.Value ?? string.Empty));
            }
            byte[] body = Encoding.UTF8.GetBytes(sb.ToString());

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            req.Timeout = 30000;
            req.ReadWriteTimeout = 30000;
            req.UserAgent = "IxneTec/HS4";
            req.ContentLength = body.Length;

            // The request body is written and its stream closed before GetResponse, which sends
            // the request and waits for the reply.
            using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                return sr.ReadToEnd();
        }

        /// <summary>POST text fields plus one file as multipart/form-data (Pushover's image attachment).</summary>
        private static string PostMultipart(string url, List<KeyValuePair<string, string>> fields, string filePath)
        {
            // A GUID in "N" form (32 hex digits) makes the boundary unlikely to occur inside any
            // field or file content.
            string boundary = "----IxneTec" + Guid.NewGuid().ToString("N");
            string crlf = "\r\n";
            byte[] body;
            using (MemoryStream ms = new MemoryStream())
            {
                foreach (var f in fields)
                {
                    // Each field becomes its own part, with its value written as raw UTF-8 and no
                    // escaping.
                    string part = "--" + boundary + crlf +
                                  "Content-Disposition: form-data; name=\"" + f.Key + "\"" + crlf + crlf +
                                  (f.Value ?? string.Empty) + crlf;
                    byte[] pb = Encoding.UTF8.GetBytes(part);
                    ms.Write(pb, 0, pb.Length);
                }

                string fileName = Path.GetFileName(filePath);
                string head = "--" + boundary + crlf +
                              "Content-Disposition: form-data; name=\"attachment\"; filename=\"" + fileName + "\"" + crlf +
                              "Content-Type: " + GuessContentType(filePath) + crlf + crlf;
                byte[] headBytes = Encoding.UTF8.GetBytes(head);
                ms.Write(headBytes, 0, headBytes.Length);

                // The whole file is held in memory; Send has already capped its size at
                // MaxAttachmentBytes.
                byte[] fileBytes = File.ReadAllBytes(filePath);
                ms.Write(fileBytes, 0, fileBytes.Length);

                // The leading CRLF ends the file data before the closing boundary, whose trailing
                // "--" marks the last part.
                byte[] tail = Encoding.UTF8.GetBytes(crlf + "--" + boundary + "--" + crlf);
                ms.Write(tail, 0, tail.Length);

                body = ms.ToArray();
            }

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "multipart/form-data; boundary=" + boundary;
            // Timeouts are four times PostForm's to allow for uploading up to 5 MB.
            req.Timeout = 120000;
            req.ReadWriteTimeout = 120000;
            req.UserAgent = "IxneTec/HS4";
            req.ContentLength = body.Length;

            using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                return sr.ReadToEnd();
        }

        /// <summary>
        /// Used for the read-only endpoints, with a 10-second timeout; errors surface as
        /// WebException just as in the POST helpers.
        /// </summary>
        private static string GetString(string url)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.Timeout = 10000;
            req.ReadWriteTimeout = 10000;
            req.UserAgent = "IxneTec/HS4";

            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                return sr.ReadToEnd();
        }

        /// <summary>
        /// The extension is lowercased, so ".JPG" maps to image/jpeg; an unknown or missing
        /// extension falls back to application/octet-stream.
        /// </summary>
        private static string GuessContentType(string path)
        {
            string ext = (Path.GetExtension(path) ?? string.Empty).ToLowerInvariant();
            switch (ext)
            {
                case ".png": return "image/png";
                case ".gif": return "image/gif";
                case ".bmp": return "image/bmp";
                case ".webp": return "image/webp";
                case ".jpg": case ".jpeg": return "image/jpeg";
                default: return "application/octet-stream";
            }
        }

        /// <summary>Normalise a device list (comma-separated, trimmed, de-duplicated).</summary>
        private static string NormalizeDevices(string device)
        {
            // Splits on commas, trims, drops empties and removes case-insensitive duplicates,
            // keeping the first spelling. For example, " phone, Tablet,,PHONE " becomes
            // "phone,Tablet".
            if (string.IsNullOrWhiteSpace(device)) return string.Empty;
            var seen = new List<string>();
            foreach (string p in device.Split(','))
            {
                string t = p.Trim();
                if (t.Length == 0) continue;
                bool dup = false;
                foreach (string s in seen) if (string.Equals(s, t, StringComparison.OrdinalIgnoreCase)) { dup = true; break; }
                if (!dup) seen.Add(t);
            }
            return string.Join(",", seen);
        }

        /// <summary>
        /// Null or empty input is returned unchanged. Otherwise the text is trimmed before
        /// measuring, so "  abcd  " with max 2 gives "ab".
        /// </summary>
        private static string Clip(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return s;
            s = s.Trim();
            return s.Length <= max ? s : s.Substring(0, max);
        }

        /// <summary>
        /// Tries, in order, the JSON errors array in the error response, then the raw body trimmed,
        /// then Explain on the exception message. The using disposes the response, and any failure
        /// while reading it falls through to the last step.
        /// </summary>
        private static string ReadError(WebException wex)
        {
            try
            {
                if (wex.Response != null)
                {
                    using (WebResponse wr = wex.Response)
                    using (StreamReader sr = new StreamReader(wr.GetResponseStream()))
                    {
                        string body = sr.ReadToEnd();
                        try { string msg = ExtractErrors(JObject.Parse(body)); if (!string.IsNullOrEmpty(msg)) return msg; }
                        catch { }
                        if (!string.IsNullOrWhiteSpace(body)) return body.Trim();
                    }
                }
            }
            catch { }
            return Explain(wex.Message);
        }

        /// <summary>
        /// Rewrite cryptic .NET / Mono exception text into something actionable.
        /// The "TrustFailure" messages are what you see on a HomeSeer for Linux box when no
        /// certificate file is in place - it is not a Pushover problem at all.
        /// </summary>
        internal static string Explain(string message)
        {
            // Matching is case-insensitive against a lowercased copy. On a match, the original
            // message is kept and a hint about missing root certificates under Mono is appended;
            // any other message is returned unchanged.
            if (string.IsNullOrEmpty(message)) return message;
            string m = message.ToLowerInvariant();
            if (m.Contains("trustfailure") || m.Contains("trust failure") ||
                m.Contains("authentication or decryption has failed") ||
                m.Contains("remote certificate is invalid"))
            {
                return message + "  (On HomeSeer for Linux this usually means Mono has no"
                     + " root certificates. Run: sudo cert-sync /etc/ssl/certs/ca-certificates.crt"
                     + "   then restart HomeSeer.)";
            }
            return message;
        }

        /// <summary>
        /// Joins the errors array with "; ", so ["a","b"] gives "a; b". Returns empty when the
        /// array is missing or empty, which is why callers supply their own fallback text.
        /// </summary>
        private static string ExtractErrors(JObject jo)
        {
            JArray errors = jo["errors"] as JArray;
            if (errors != null && errors.Count > 0)
            {
                List<string> parts = new List<string>();
                foreach (JToken t in errors) parts.Add((string)t);
                return string.Join("; ", parts);
            }
            return string.Empty;
        }

        #endregion
    }
}
