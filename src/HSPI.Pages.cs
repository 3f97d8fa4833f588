/*
 * Answers the JSON commands that the plug-in's pages post. PostBackProc parses the body, Command
 * dispatches on its "cmd" field to a handler, and every result or exception goes back as
 * serialised JSON with an ok flag. Handlers that change settings build a new PluginConfig and pass
 * it through Commit, which saves it, makes it the live _config and then reapplies the browser
 * path, emergency watching and the picture server. Test captures and the browser self-test run as
 * CaptureJobs that the page polls through "progress", which reads the shared _progress. The
 * picture server calls back into ListPictures and ResolvePicture, and ResolvePicture caches the
 * JPEGs it builds in _pictures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HSPI_IxneTec
{
    // The Config, Images and Help pages post JSON commands here; each is a thin call into the parts
    // that do the work. Also the picture server, which the Images page switches on.
    public partial class HSPI
    {
        /// <summary>
        /// Background capture jobs. Start's reply is JSON text that is parsed before it goes to the
        /// page, and later "progress" polls pass a token that IsDone and Result use to look the job
        /// up.
        /// </summary>
        private readonly CaptureJobs _jobs = new CaptureJobs();
        /// <summary>
        /// Progress of whichever job last set it. It is volatile because a job's thread writes it
        /// while the "progress" poll reads it. The self-test resets it to Idle because it reports
        /// no per-source steps.
        /// </summary>
        private volatile CaptureProgress _progress = CaptureProgress.Idle;

        /// <summary>
        /// Null while the picture server is off. Only ApplyImageServer creates, starts or stops it.
        /// </summary>
        private ImageServer _server;
        /// <summary>
        /// The last JPEG built for each slug, paired with its UTC build time. It is only read or
        /// written while the dictionary itself is locked.
        /// </summary>
        private readonly Dictionary<string, KeyValuePair<DateTime, byte[]>> _pictures = new Dictionary<string, KeyValuePair<DateTime, byte[]>>();

        /// <summary>
        /// Blank data becomes an empty request, so cmd stays empty and Command answers "Unknown
        /// command: ". Any exception, including a JSON parse error, is logged with the page and
        /// command and returned as { ok = false, error }, so the page always gets JSON back.
        /// </summary>
        public override string PostBackProc(string page, string data, string user, int userRights)
        {
            // Declared outside the try so the catch can name the command. It is still empty if
            // parsing failed.
            string cmd = string.Empty;
            try
            {
                JObject req = string.IsNullOrWhiteSpace(data) ? new JObject() : JObject.Parse(data);
                cmd = (string)req["cmd"] ?? string.Empty;
                return JsonConvert.SerializeObject(Command(cmd, req));
            }
            catch (Exception ex)
            {
                Log("The " + page + " page's \"" + cmd + "\" failed: " + ex.Message);
                return JsonConvert.SerializeObject(new { ok = false, error = ex.Message });
            }
        }

        /// <summary>
        /// Each case returns an anonymous object that PostBackProc serialises, and failures go
        /// through Failed so every reply has the same ok/error shape. cfg is read once, so a
        /// handler works with one configuration even if a save replaces _config while it runs.
        /// </summary>
        private object Command(string cmd, JObject req)
        {
            PluginConfig cfg = _config;
            string error;
            switch (cmd)
            {
                case "config":
                    // One reply carries everything the Config page shows: the live settings, the
                    // sounds, the history newest first, the emergency being followed (null when
                    // none) and the review prompt state.
                    return new { ok = true, config = cfg, sounds = GetSoundNames(), history = History(), emergency = EmergencyNow(), review = Review(cfg), version = VersionString };
                case "save":
                    PluginConfig saved;
                    if (!SaveFromPage(req, out saved, out error)) return Failed(error);
                    return new { ok = true, config = saved };
                case "checkKey":
                    return CheckKey(cfg, req);
                case "limits":
                    int limit, remaining;
                    string reset;
                    // The limits are asked for with the app token alone; no user key is involved.
                    if (!PushoverClient.GetLimits(cfg.AppToken, out limit, out remaining, out reset, out error)) return Failed(error);
                    return new { ok = true, limit = limit, remaining = remaining, reset = reset };
                case "test":
                    return TestSend(cfg, req);
                case "cancelEmergency":
                    return CancelEmergency(cfg);
                case "reviewSnooze":
                case "reviewDismiss":
                    // Both answers share one handler, and the flag picks dismiss over snooze.
                    return ReviewAnswer(cmd == "reviewDismiss");
                case "images":
                    return ImagesPage(cfg);
                case "testSource":
                case "testGroup":
                    // The command name decides whether the id is looked up as a stitch group or as
                    // a single image source.
                    return StartTest(cfg, cmd == "testGroup", (string)req["id"]);
                case "progress":
                    string token = (string)req["token"] ?? string.Empty;
                    // The shared _progress is shown only while a job is busy or this token's job
                    // is done; otherwise the poll sees Idle, so steps from an old run do not
                    // appear.
                    bool done = _jobs.IsDone(token);
                    // When the job is done, its stored JSON text is parsed back into a token so it
                    // nests in the reply instead of arriving as a string; otherwise result is
                    // null.
                    return new { ok = true, progress = (done || _jobs.Busy ? _progress : CaptureProgress.Idle).Snapshot(), done = done, result = done ? JToken.Parse(_jobs.Result(token)) : null };
                case "selfTest":
                    // Runs as a job like a test capture. It has no per-source steps, so it sets
                    // _progress to Idle, and its result is the message the self-test returns.
                    return JToken.Parse(_jobs.Start("browser self-test", delegate
                    {
                        _progress = CaptureProgress.Idle;
                        return JsonConvert.SerializeObject(new { ok = true, message = CdpCapture.SelfTest(PageCapture.BrowserPath) });
                    }));
                case "blueIris":
                    return BlueIris(cfg);
                case "blueIrisAdd":
                    return BlueIrisAdd(cfg, (string)req["shortName"], (string)req["server"]);
                case "newKey":
                    // The new key only goes back to the page. Nothing is stored until the page
                    // sends "save".
                    return new { ok = true, key = ImageServer.NewKey() };
                case "tokens":
                    return Tokens();
                case "expand":
                    return Expand((string)req["text"], (string)req["event"]);
                default:
                    return Failed("Unknown command: " + cmd);
            }
        }

        private static object Failed(string error)
        {
            return new { ok = false, error = error };
        }

        // The page's edited configuration merged over the live one, normalised and saved; the saved
        // copy becomes the live one and what it switches takes effect.
        private bool SaveFromPage(JObject req, out PluginConfig saved, out string error)
        {
            saved = null;
            error = string.Empty;
            JToken payload = req["config"];
            if (payload == null) { error = "Nothing to save."; return false; }
            // The page's config object is passed on as JSON text for MergeFromPage to lay over the
            // live settings.
            PluginConfig next = _config.MergeFromPage(payload.ToString());
            // Each membership entry is applied by its key with the listed names before Normalize
            // runs, so normalising sees the final memberships.
            if (req["membership"] is JObject membership)
                foreach (var kv in membership)
                    next.SetGroupMembership(kv.Key, kv.Value.ToObject<List<string>>());
            next.Normalize();
            string why;
            // This check comes after Normalize, so the key is tested as it will be saved. An
            // enabled picture server with an unusable key stops the save before anything is
            // written.
            if (next.ImageServer && !ImageServer.KeyLooksUsable(next.ImageServerKey, out why)) { error = "The picture server needs a key: " + why; return false; }
            return Commit(next, out saved, out error);
        }

        /// <summary>
        /// The order matters. The file is written first, and only on success does next become
        /// _config. The appliers run after the swap because ApplyEmergency and ApplyImageServer
        /// read _config rather than taking next. A failed save leaves the live settings and the
        /// running parts as they were.
        /// </summary>
        private bool Commit(PluginConfig next, out PluginConfig saved, out string error)
        {
            saved = null;
            error = string.Empty;
            try { next.Save(); }
            catch (Exception ex) { error = "Could not save: " + ex.Message; return false; }
            _config = next;
            saved = next;
            PageCapture.SetBrowserOverride(next.BrowserPath);
            ApplyEmergency();
            ApplyImageServer();
            return true;
        }

        // ---------------------------------------------------------------- Config page

        private object CheckKey(PluginConfig cfg, JObject req)
        {
            // A blank appToken in the request falls back to the saved one, so the page can check a
            // user key against the current app token.
            string token = (string)req["appToken"];
            List<string> devices;
            string error;
            if (!PushoverClient.ValidateUser(string.IsNullOrWhiteSpace(token) ? cfg.AppToken : token, (string)req["userKey"], out devices, out error))
                return Failed(error);
            // A recipient that is already saved keeps its devices at once; a new one keeps them when
            // the page is saved.
            PluginConfig next = cfg.Clone();
            Recipient r = next.Find((string)req["recipient"]);
            if (r != null)
            {
                r.KnownDevices = devices;
                PluginConfig saved;
                if (!Commit(next, out saved, out error)) return Failed(error);
            }
            return new { ok = true, devices = devices };
        }

        private object TestSend(PluginConfig cfg, JObject req)
        {
            string who = (string)req["recipient"];
            // With no recipient named, the test goes to cfg.Default(). A named recipient that is
            // not found gets a message that names it.
            Recipient r = string.IsNullOrWhiteSpace(who) ? cfg.Default() : cfg.Find(who);
            if (r == null) return Failed(string.IsNullOrWhiteSpace(who) ? "Add a recipient first." : "There is no recipient called \"" + who + "\".");
            var host = new HsTokenHost(HomeSeerSystem);
            DateTime now = DateTime.Now;
            string title = (string)req["title"];
            string message = (string)req["message"];
            // Tokens are expanded with event ref 0, since a test belongs to no event. Blank fields
            // fall back to the default title and a built-in test message.
            title = MessageTokens.Expand(string.IsNullOrWhiteSpace(title) ? cfg.DefaultTitle : title, 0, host, now);
            message = MessageTokens.Expand(string.IsNullOrWhiteSpace(message) ? "A test from IxneTec on %host% at %time%." : message, 0, host, now);
            string error;
            // The test goes through SendTo like an action's send, so it is logged, kept in the
            // history and followed when the recipient's own priority is 2 or more. A new
            // ActionRequest is passed because SendTo reads the event ref and follow-up events from
            // one.
            if (!SendTo(cfg, r, title, message, r.Priority, r.Sound, null, new ActionRequest(), out error)) return Failed(error);
            return new { ok = true, message = "Sent to " + r.Name + "." };
        }

        private object EmergencyNow()
        {
            // _watcher is copied to a local because ApplyEmergency can set the field to null. With
            // no watcher or no current tracker, the page gets null and shows no emergency.
            EmergencyWatcher watcher = _watcher;
            EmergencyTracker t = watcher == null ? null : watcher.Current;
            if (t == null) return null;
            return new
            {
                state = EmergencyTracker.Describe(t.State), finished = t.Finished, title = t.Title, who = t.AcknowledgedBy,
                sentBy = t.SourceEventName, polls = t.Polls, lastError = t.LastError
            };
        }

        private object CancelEmergency(PluginConfig cfg)
        {
            EmergencyWatcher watcher = _watcher;
            EmergencyTracker t = watcher == null ? null : watcher.Current;
            // A finished tracker is refused too, so only a receipt still being followed is
            // cancelled. Pushover is told first, and the watcher hears of the cancel only when
            // that call succeeds.
            if (t == null || t.Finished) return Failed("No emergency is being followed.");
            string error;
            if (!PushoverClient.CancelEmergency(cfg.AppToken, t.Receipt, out error)) return Failed(error);
            watcher.Cancelled();
            Log("Emergency \"" + t.Title + "\" cancelled from the Config page.");
            return new { ok = true };
        }

        private object Review(PluginConfig cfg)
        {
            int delivered = 0;
            // Only delivered sends among the kept history are counted, so this number can fall
            // when HistoryKeep trims old records.
            foreach (SendRecord s in History()) if (s.Delivered) delivered++;
            // due and explain get the same inputs and the same now, so the flag and its
            // explanation agree.
            DateTime now = DateTime.UtcNow;
            return new
            {
                due = ReviewPrompt.IsDue(cfg.InstalledUtc, cfg.ReviewDismissed, cfg.ReviewSnoozeUntilUtc, delivered, now),
                explain = ReviewPrompt.Explain(cfg.InstalledUtc, cfg.ReviewDismissed, cfg.ReviewSnoozeUntilUtc, delivered, now),
                storePage = ReviewPrompt.StorePage
            };
        }

        private object ReviewAnswer(bool dismiss)
        {
            // The change is made on next, then committed at once, and the fresh review state is
            // returned from the saved copy.
            PluginConfig next = _config.Clone();
            if (dismiss) next.ReviewDismissed = true;
            else next.ReviewSnoozeUntilUtc = ReviewPrompt.Stamp(DateTime.UtcNow.AddDays(ReviewPrompt.SnoozeDays));
            PluginConfig saved;
            string error;
            if (!Commit(next, out saved, out error)) return Failed(error);
            return new { ok = true, review = Review(saved) };
        }

        // ---------------------------------------------------------------- Images page

        private object ImagesPage(PluginConfig cfg)
        {
            var browsers = new List<object>();
            // Each installed browser is sent as its path and the label shown for it.
            foreach (var b in PageCapture.InstalledBrowsers()) browsers.Add(new { path = b.Key, label = b.Value });
            // _server is read once, so running, port and lastError all come from the same
            // instance. With no server, port is 0 and lastError is empty.
            ImageServer server = _server;
            return new
            {
                ok = true, config = cfg, browsers = browsers,
                browserPath = PageCapture.BrowserPath, browserAvailable = PageCapture.Available, browserReason = PageCapture.UnavailableReason,
                stitchAvailable = ImageStitcher.Available, stitchReason = ImageStitcher.UnavailableReason,
                server = new { running = server != null && server.IsRunning, port = server == null ? 0 : server.Port, lastError = server == null ? string.Empty : server.LastError },
                pictures = ListPictures()
            };
        }

        // A test capture of one source or one group, as a capture job the page polls.
        private object StartTest(PluginConfig cfg, bool group, string id)
        {
            // Only one of g and s is looked up, chosen by the command's kind. Ids are looked up in
            // the saved cfg, so an id that exists only on the unsaved page finds neither.
            StitchGroup g = group ? cfg.FindGroup(id) : null;
            ImageSource s = group ? null : cfg.FindImage(id);
            if (g == null && s == null) return Failed("Save the page first: there is no " + (group ? "stitch group" : "image source") + " \"" + id + "\".");
            // One name per source, in capture order, so the progress has a row for each index that
            // Begin and End address.
            var names = new List<string>();
            if (g != null) foreach (ImageSource each in cfg.SourcesInGroup(g)) names.Add(each.Name);
            else names.Add(s.Name);
            string title = "Test of " + (g != null ? g.Name : s.Name);
            var progress = new CaptureProgress(title, names);
            return JToken.Parse(_jobs.Start(title, delegate
            {
                // The job makes its own progress object the shared one when it starts running, not
                // when it is queued.
                _progress = progress;
                string path = string.Empty, error;
                try
                {
                    bool ok;
                    if (g != null) ok = StitchGroupPicture(cfg, g, progress, out path, out error);
                    else
                    {
                        byte[] data;
                        progress.Begin(0, s.Url);
                        ok = CaptureSource(cfg, s, out data, out error);
                        // The size is shown in whole kilobytes, for example 153,600 bytes / 1024 =
                        // 150 KB. On failure the capture's error is shown instead.
                        progress.End(0, ok, ok ? (data.Length / 1024) + " KB" : error);
                        // The && keeps SaveSingle from running after a failed capture, so the
                        // capture's error is the one reported.
                        ok = ok && ImageStitcher.SaveSingle(data, out path, out error);
                    }
                    byte[] preview;
                    // The saved picture becomes a preview sized by 800 and goes back inline as a
                    // base64 data URL, so nothing needs to be served. Any failure returns the last
                    // error set.
                    if (ok && ImageStitcher.MakePreview(path, 800, out preview, out error))
                        return JsonConvert.SerializeObject(new { ok = true, preview = "data:image/jpeg;base64," + Convert.ToBase64String(preview) });
                    return JsonConvert.SerializeObject(new { ok = false, message = error });
                }
                finally
                {
                    // This runs on every path. Finishing the progress lets polls see the end, and
                    // the temporary picture is removed; RemoveFile returns at once on the empty
                    // path left when nothing was saved.
                    progress.Finish();
                    RemoveFile(path);
                }
            }));
        }

        private object BlueIris(PluginConfig cfg)
        {
            // The peer is scanned through HomeSeer on every call. have marks cameras whose short
            // name already matches an image source, and only whether a password exists is reported
            // to the page.
            BlueIrisLink.Report r = BlueIrisLink.Scan(new HsPeerHost(HomeSeerSystem));
            var cameras = new List<object>();
            foreach (BlueIrisLink.Camera c in r.Cameras)
                cameras.Add(new { shortName = c.ShortName, label = c.Label, url = c.Url, have = BlueIrisLink.AlreadyHave(cfg.ImageSources, c.ShortName) });
            return new
            {
                ok = true, installed = r.Installed, version = r.Version, server = r.BaseUrl, user = r.Username,
                hasPassword = r.HasPassword, note = r.Note, cameras = cameras
            };
        }

        // A CC-BlueIris camera added as an image source, with CC-BlueIris's log-in. The password is
        // read here and never sent to the page.
        private object BlueIrisAdd(PluginConfig cfg, string shortName, string server)
        {
            var host = new HsPeerHost(HomeSeerSystem);
            // The camera is found again by a fresh scan rather than taken from the page, so the
            // URL, user name and password come from the peer's current settings.
            BlueIrisLink.Report r = BlueIrisLink.Scan(host);
            BlueIrisLink.Camera camera = r.Cameras.Find(delegate (BlueIrisLink.Camera c) { return c.ShortName == shortName; });
            if (camera == null) return Failed("CC-BlueIris has no camera called \"" + shortName + "\".");
            if (BlueIrisLink.AlreadyHave(cfg.ImageSources, camera.ShortName)) return Failed(camera.Label + " is already an image source.");
            // A URL reported by the scan is preferred. Otherwise one is built from the server
            // address the page sent, and an empty result means that address was still needed.
            string url = camera.Url.Length > 0 ? camera.Url : BlueIrisLink.SnapshotUrl(server, camera.ShortName);
            if (url.Length == 0) return Failed("Type the Blue Iris server's address first.");
            PluginConfig next = cfg.Clone();
            next.ImageSources.Add(new ImageSource
            {
                Name = camera.Label, Url = url, Username = r.Username, Order = next.ImageSources.Count,
                Password = host.IniSetting(BlueIrisLink.IniSection, BlueIrisLink.KeyPass, string.Empty, BlueIrisLink.IniFile)
            });
            // The new source is normalised and committed at once, and the saved copy goes back so
            // the page shows it.
            next.Normalize();
            PluginConfig saved;
            string error;
            if (!Commit(next, out saved, out error)) return Failed(error);
            return new { ok = true, config = saved };
        }

        // ---------------------------------------------------------------- Help page

        private object Tokens()
        {
            var host = new HsTokenHost(HomeSeerSystem);
            DateTime now = DateTime.Now;
            var rows = new List<object>();
            // Each reference row is [token, description, sample token name, note], and an empty
            // description marks a heading. When the third cell names a token, the sample shows
            // what that token gives right now, expanded with event ref 0.
            foreach (string[] row in MessageTokens.Reference())
            {
                bool heading = row[1].Length == 0;
                string sample = row[2].Length == 0 ? string.Empty : MessageTokens.Expand("%" + row[2] + "%", 0, host, now);
                rows.Add(new { heading = heading, token = row[0], description = row[1], note = row[3], sample = sample });
            }
            return new { ok = true, rows = rows, events = EventList() };
        }

        private object Expand(string text, string eventName)
        {
            // The event is looked up by name so that event tokens can be previewed. A lookup that
            // throws is logged, and then the text is expanded with ref 0, as it is for any ref of
            // 0 or below.
            int eventRef = 0;
            if (!string.IsNullOrWhiteSpace(eventName))
            {
                try { eventRef = HomeSeerSystem.GetEventRefByName(eventName); }
                catch (Exception ex) { Log("Could not find the event \"" + eventName + "\": " + ex.Message); }
            }
            return new { ok = true, text = MessageTokens.Expand(text, eventRef > 0 ? eventRef : 0, new HsTokenHost(HomeSeerSystem), DateTime.Now) };
        }

        // ---------------------------------------------------------------- the picture server

        private void ApplyImageServer()
        {
            // When switched off, the server is stopped and dropped. When switched on, nothing
            // happens if the running server already uses the configured port; otherwise the
            // existing instance is started on that port, or one is created first.
            PluginConfig cfg = _config;
            if (!cfg.ImageServer)
            {
                if (_server != null) { _server.Stop(); _server = null; Log("The picture server is switched off."); }
                return;
            }
            if (_server != null && _server.IsRunning && _server.Port == cfg.ImageServerPort) return;
            if (_server == null)
                _server = new ImageServer { Resolve = ResolvePicture, List = ListPictures, Key = () => _config.ImageServerKey, Log = delegate (string m, bool isError) { Log(m); } };
            _server.Start(cfg.ImageServerPort);
        }

        private List<KeyValuePair<string, string>> ListPictures()
        {
            // Enabled stitch groups are listed first, then enabled sources, matching the lookup
            // order in ResolvePicture, so a group and a source whose names give the same slug both
            // resolve to the group.
            PluginConfig cfg = _config;
            var list = new List<KeyValuePair<string, string>>();
            foreach (StitchGroup g in cfg.StitchGroups)
                if (g.Enabled) list.Add(new KeyValuePair<string, string>(ImageServer.Slug(g.Name), "stitch group \"" + g.Name + "\" (" + cfg.SourcesInGroup(g).Count + " sources)"));
            foreach (ImageSource s in cfg.EnabledImages())
                list.Add(new KeyValuePair<string, string>(ImageServer.Slug(s.Name), "image source \"" + s.Name + "\""));
            return list;
        }

        // The group or source named by the slug as a JPEG; one built less than ImageMaxAgeSeconds ago
        // is served again unless a fresh one is asked for.
        private bool ResolvePicture(string slug, bool forceFresh, out byte[] jpeg, out string error)
        {
            jpeg = null;
            error = string.Empty;
            PluginConfig cfg = _config;
            // Groups are searched before sources, and disabled entries never match, so an unknown
            // or disabled slug returns false with an empty error.
            StitchGroup group = cfg.StitchGroups.Find(delegate (StitchGroup g) { return g.Enabled && ImageServer.Slug(g.Name) == slug; });
            ImageSource source = group != null ? null : cfg.EnabledImages().Find(delegate (ImageSource s) { return ImageServer.Slug(s.Name) == slug; });
            if (group == null && source == null) return false;
            lock (_pictures)
            {
                KeyValuePair<DateTime, byte[]> kept;
                // A cached picture younger than ImageMaxAgeSeconds is reused. For example, with
                // 30, one built 12 seconds ago is served again and one built 31 seconds ago is
                // rebuilt. The lock is released before building, so a slow capture does not hold
                // it.
                if (!forceFresh && _pictures.TryGetValue(slug, out kept) && DateTime.UtcNow - kept.Key < TimeSpan.FromSeconds(cfg.ImageMaxAgeSeconds))
                {
                    jpeg = kept.Value;
                    return true;
                }
            }
            string path = string.Empty;
            try
            {
                byte[] data;
                // A single source still goes through Stitch as one tile in one column with no
                // label, so it comes out as a JPEG at the configured cell width and quality, like
                // a group.
                bool ok = group != null
                    ? StitchGroupPicture(cfg, group, null, out path, out error)
                    : CaptureSource(cfg, source, out data, out error)
                      && ImageStitcher.Stitch(new List<ImageStitcher.Tile> { new ImageStitcher.Tile { Label = source.Name, Data = data } },
                             1, cfg.StitchCellWidth, false, cfg.StitchQuality, out path, out error);
                if (!ok) return false;
                // The file is read into memory and then always deleted; the bytes are what gets
                // cached and returned.
                jpeg = File.ReadAllBytes(path);
            }
            finally { RemoveFile(path); }
            // The entry is stored with the time the build finished, replacing any older picture
            // for the slug.
            lock (_pictures) _pictures[slug] = new KeyValuePair<DateTime, byte[]>(DateTime.UtcNow, jpeg);
            return true;
        }
    }
}
