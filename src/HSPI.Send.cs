/*
 * Delivers the notifications and glances that event actions queue, one at a time on a single
 * background sender thread that Enqueue starts on first use. Deliver resolves the recipients,
 * expands message tokens, makes at most one picture for the request and calls SendTo for each
 * recipient. SendTo sends through PushoverClient, records the result in the send history and hands
 * a delivered priority-2 receipt to the EmergencyWatcher. The history is loaded from disk on first
 * use, trimmed to HistoryKeep and rewritten after each send under _historyLock. ApplyEmergency
 * creates or drops the watcher and device that SetIOMulti answers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using HomeSeer.PluginSdk;
using Newtonsoft.Json;

namespace HSPI_IxneTec
{
    // Sending: what the event actions queue, the pictures that go with it, the send history and the
    // emergency that a priority-2 send starts.
    public partial class HSPI
    {
        // One send, as the Config page's history shows it.
        internal class SendRecord
        {
            /// <summary>
            /// Time holds ReviewPrompt's stamp of the UTC send time. The text fields start out
            /// empty rather than null.
            /// </summary>
            public string Time = string.Empty;
            public string Recipient = string.Empty;
            public string Title = string.Empty;
            public bool Delivered;
            public string Error = string.Empty;
            /// <summary>
            /// Whatever receipt Send returned is kept, even for a failed send.
            /// </summary>
            public string Receipt = string.Empty;
        }

        // Sends go out in order on one background thread, so an event is never held up by Pushover.
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        /// <summary>
        /// Created and started once, under lock(_queue), by the first Enqueue. As a background
        /// thread it does not keep the process alive.
        /// </summary>
        private Thread _sender;

        private readonly object _historyLock = new object();
        /// <summary>
        /// Null until the first read. HistoryLocked fills it, and it is only used while
        /// _historyLock is held.
        /// </summary>
        private List<SendRecord> _history;

        private EmergencyDevice _device;
        /// <summary>
        /// Non-null only while emergency acknowledgement is on. Readers copy it to a local first,
        /// because ApplyEmergency can clear it.
        /// </summary>
        private EmergencyWatcher _watcher;

        private void Enqueue(Action work)
        {
            // The lock ensures only one sender thread is ever created, even when two actions queue
            // at the same moment. Each action's exception is logged and the loop goes on, so one
            // failed send does not stop later ones.
            lock (_queue)
            {
                if (_sender == null)
                {
                    _sender = new Thread(delegate ()
                    {
                        foreach (Action a in _queue.GetConsumingEnumerable())
                        {
                            try { a(); }
                            catch (Exception ex) { Log("Sending failed: " + ex.Message); }
                        }
                    }) { IsBackground = true, Name = "IxneTec sender" };
                    _sender.Start();
                }
            }
            // Add throws InvalidOperationException once the collection is marked complete for
            // adding, and that case is logged as a shutdown.
            try { _queue.Add(work); }
            catch (InvalidOperationException) { Log("IxneTec is shutting down; nothing more is sent."); }
        }

        internal void QueueFromAction(ActionRequest req)
        {
            if (req == null) return;
            // A request carrying a Skip reason is only logged. The others are delivered later on
            // the sender thread, so the calling event returns straight away.
            if (!string.IsNullOrEmpty(req.Skip)) { Log(req.Skip); return; }
            Enqueue(delegate { Deliver(req); });
        }

        internal void QueueGlanceFromAction(ActionRequest req, string text, string subtext, string count, string percent)
        {
            if (req == null) return;
            if (!string.IsNullOrEmpty(req.Skip)) { Log(req.Skip); return; }
            // The glance fields are captured as given and expanded only when the glance is
            // actually sent.
            Enqueue(delegate { DeliverGlance(req, text, subtext, count, percent); });
        }

        // The recipients an action ticked: an empty key means every enabled one; one that is gone or
        // switched off is logged and skipped.
        private List<Recipient> RecipientsFor(PluginConfig cfg, List<KeyValuePair<string, string>> profiles, string what)
        {
            var list = new List<Recipient>();
            // A null profile list is treated as empty, which ends in the "nobody to send it to"
            // log line.
            foreach (KeyValuePair<string, string> p in profiles ?? new List<KeyValuePair<string, string>>())
            {
                if (string.IsNullOrEmpty(p.Key))
                {
                    foreach (Recipient each in cfg.Recipients)
                        if (each != null && each.Enabled && !list.Contains(each)) list.Add(each);
                    continue;
                }
                Recipient r = cfg.Find(p.Key);
                // A recipient who is gone is named by the label saved with the action (p.Value),
                // or by the key when there is no label.
                if (r == null) Log(what + " skipped for \"" + (string.IsNullOrEmpty(p.Value) ? p.Key : p.Value) + "\": there is no such recipient any more.");
                else if (!r.Enabled) Log(what + " skipped for " + r.Name + ": that recipient is switched off.");
                else if (!list.Contains(r)) list.Add(r);
            }
            if (list.Count == 0) Log(what + " not sent: there is nobody to send it to.");
            return list;
        }

        private void Deliver(ActionRequest req)
        {
            // _config is read once, so the whole request uses one configuration even if a save
            // lands while it is sending.
            PluginConfig cfg = _config;
            List<Recipient> targets = RecipientsFor(cfg, req.Profiles, "Notification");
            if (targets.Count == 0) return;
            SendOptions options = req.Options ?? new SendOptions();
            var host = new HsTokenHost(HomeSeerSystem);
            DateTime now = DateTime.Now;
            // A blank title falls back to DefaultTitle. Title and message are expanded once, with
            // the request's event ref and one time, and shared by every recipient.
            string title = MessageTokens.Expand(string.IsNullOrWhiteSpace(req.Title) ? cfg.DefaultTitle : req.Title, req.EventRef, host, now);
            string message = MessageTokens.Expand(req.Message, req.EventRef, host, now);

            // The picture is made once for every recipient of this request.
            bool madeHere;
            string picture = Picture(cfg, req, out madeHere);
            try
            {
                foreach (Recipient r in targets)
                {
                    // int.MinValue in the options means no override, so each recipient's own
                    // priority is used. A null sound likewise falls back to the recipient's sound.
                    int priority = options.Priority != int.MinValue ? options.Priority : r.Priority;
                    string error;
                    // SendTo logs and records each result, so a failure for one recipient does not
                    // stop the rest.
                    SendTo(cfg, r, title, message, priority, options.Sound ?? r.Sound, picture, req, out error);
                }
            }
            finally
            {
                // Only temporary pictures are removed. A "file" mode attachment is the user's own
                // file, and madeHere stays false for it.
                if (madeHere) RemoveFile(picture);
            }
        }

        // One notification to one recipient: logged, kept in the history, and followed when it is a
        // delivered emergency.
        private bool SendTo(PluginConfig cfg, Recipient r, string title, string message, int priority, string sound,
            string picture, ActionRequest req, out string error)
        {
            var host = new HsTokenHost(HomeSeerSystem);
            DateTime now = DateTime.Now;
            // The recipient's link and link title may hold tokens, so they are expanded here for
            // each recipient with the request's event ref.
            string url = MessageTokens.Expand(r.Url, req.EventRef, host, now);
            string urlTitle = MessageTokens.Expand(r.UrlTitle, req.EventRef, host, now);
            string receipt;
            bool ok = PushoverClient.Send(cfg.AppToken, r.UserKey, title, message, priority, sound, r.Device, r.Html, r.Monospace,
                url, urlTitle, r.Retry, r.Expire, r.Ttl, picture, out receipt, out error);
            // Every attempt is recorded, delivered or not, and the error is kept only for
            // failures.
            Remember(cfg, new SendRecord
            {
                Time = ReviewPrompt.Stamp(DateTime.UtcNow), Recipient = r.Name, Title = title,
                Delivered = ok, Error = ok ? string.Empty : error, Receipt = receipt
            });
            if (!ok) Log("Could not send \"" + title + "\" to " + r.Name + ": " + error);
            else if (cfg.LogSends) Log("Sent \"" + title + "\" to " + r.Name + ".");
            if (cfg.VerboseLog)
                Log("  priority " + priority + ", sound " + (string.IsNullOrEmpty(sound) ? "(default)" : sound)
                    + ", device " + (string.IsNullOrEmpty(r.Device) ? "(all)" : r.Device)
                    + ", picture " + (string.IsNullOrEmpty(picture) ? "(none)" : picture)
                    + (string.IsNullOrEmpty(receipt) ? string.Empty : ", receipt " + receipt) + ", message: " + message);

            // Only a delivered send of priority 2 or more that came back with a receipt is
            // followed. host.EventName supplies the sending event's name, and AckEvent and
            // ExpireEvent are the follow-up events handed to the watcher.
            if (ok && priority >= 2 && !string.IsNullOrEmpty(receipt))
            {
                EmergencyWatcher watcher = _watcher;
                if (watcher == null) Log("Emergency receipt " + receipt + " is not followed: Emergency acknowledgement is switched off.");
                else watcher.Track(receipt, title, req.EventRef, host.EventName(req.EventRef), req.AckEvent, req.ExpireEvent);
            }
            return ok;
        }

        private void DeliverGlance(ActionRequest req, string text, string subtext, string count, string percent)
        {
            PluginConfig cfg = _config;
            List<Recipient> targets = RecipientsFor(cfg, req.Profiles, "Glance");
            if (targets.Count == 0) return;
            var host = new HsTokenHost(HomeSeerSystem);
            DateTime now = DateTime.Now;
            string title = MessageTokens.Expand(req.Title, req.EventRef, host, now);
            string main = MessageTokens.Expand(text, req.EventRef, host, now);
            string second = MessageTokens.Expand(subtext, req.EventRef, host, now);
            // Count and percent are parsed once for all recipients, so a bad value is logged once
            // rather than once per recipient.
            int countValue = WholeNumber(count, "count");
            int percentValue = WholeNumber(percent, "percent");
            foreach (Recipient r in targets)
            {
                string error;
                bool ok = PushoverClient.SendGlance(cfg.AppToken, r.UserKey, r.Device, title, main, second, countValue, percentValue, out error);
                if (!ok) Log("Could not update the glance for " + r.Name + ": " + error);
                else if (cfg.LogSends) Log("Updated the glance for " + r.Name + ".");
                // The verbose line shows the count and percent text as given, not the parsed
                // values.
                if (cfg.VerboseLog) Log("  glance title \"" + title + "\", text \"" + main + "\", subtext \"" + second + "\", count " + count + ", percent " + percent);
            }
        }

        // A glance's count or percent: blank is int.MinValue (not given), and so is anything that is
        // not a whole number, which is logged.
        private int WholeNumber(string text, string what)
        {
            if (string.IsNullOrWhiteSpace(text)) return int.MinValue;
            int n;
            // NumberStyles.Integer allows a sign and surrounding spaces. For example, " 42 " gives
            // 42, while "4.5" or "50%" gives int.MinValue and a log line.
            if (int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return n;
            Log("Glance " + what + " \"" + text.Trim() + "\" is not a whole number, so it is left out.");
            return int.MinValue;
        }

        // ---------------------------------------------------------------- pictures

        // The request's picture as a file, or null for none. One that cannot be made is logged and the
        // message goes without it. madeHere says the file is a temporary one to remove after sending.
        private string Picture(PluginConfig cfg, ActionRequest req, out bool madeHere)
        {
            madeHere = false;
            // A null or blank mode means no picture, and nothing is logged.
            string mode = (req.ImageMode ?? string.Empty).Trim();
            if (mode.Length == 0) return null;
            string path = string.Empty, error = string.Empty;
            byte[] data;
            switch (mode)
            {
                case "file":
                    // In file mode the path comes from the options' Attachment. A missing file
                    // clears the path, so the send goes without it.
                    path = ((req.Options ?? new SendOptions()).Attachment ?? string.Empty).Trim();
                    if (!File.Exists(path)) { error = "the file " + path + " does not exist"; path = string.Empty; }
                    break;
                case "url":
                    // madeHere is set before the attempt. If nothing gets saved the path stays
                    // empty, and removing an empty path later does nothing.
                    madeHere = true;
                    // A URL picture is fetched with no user name or password and with false for
                    // the certificate allowance, and the bytes are saved as a single picture.
                    if (ImageStitcher.Fetch(req.ImageUrl, string.Empty, string.Empty, cfg.ImageTimeoutSeconds * 1000, false, out data, out error))
                        ImageStitcher.SaveSingle(data, out path, out error);
                    break;
                case "single":
                    madeHere = true;
                    ImageSource s = cfg.FindImage(req.ImageSourceKey);
                    if (s == null) error = "there is no image source called \"" + req.ImageSourceKey + "\"";
                    else if (CaptureSource(cfg, s, out data, out error)) ImageStitcher.SaveSingle(data, out path, out error);
                    break;
                case "stitched":
                    madeHere = true;
                    // An empty key stitches every enabled source, with g left null. A key that
                    // names no group is an error and does not fall back to every source.
                    StitchGroup g = string.IsNullOrWhiteSpace(req.ImageSourceKey) ? null : cfg.FindGroup(req.ImageSourceKey);
                    if (g == null && !string.IsNullOrWhiteSpace(req.ImageSourceKey)) error = "there is no stitch group called \"" + req.ImageSourceKey + "\"";
                    else StitchGroupPicture(cfg, g, null, out path, out error);
                    break;
                default:
                    error = "the picture mode \"" + mode + "\" is not known";
                    break;
            }
            // Every failure leaves path empty, so one log line covers all of them, giving the
            // error from whichever step failed.
            if (string.IsNullOrEmpty(path))
            {
                Log("Sending without a picture: " + error);
                return null;
            }
            return path;
        }

        // One image source's picture: a static one fetched (and cropped when it has a crop box), a
        // page rendered in the browser and cropped.
        internal static bool CaptureSource(PluginConfig cfg, ImageSource s, out byte[] data, out string error)
        {
            // The timeout is configured in seconds and passed on in milliseconds; for example, 15
            // becomes 15000.
            int timeoutMs = cfg.ImageTimeoutSeconds * 1000;
            if (s.IsPage)
                return PageCapture.CaptureRegion(s.Url, s.ViewportWidth, s.ViewportHeight, s.WaitMs, timeoutMs,
                    s.CropX, s.CropY, s.CropW, s.CropH, out data, out error);
            // A static picture is fetched with the source's own credentials and certificate
            // setting, then cropped with the same box fields a page uses. Crop's output replaces
            // data.
            if (!ImageStitcher.Fetch(s.Url, s.Username, s.Password, timeoutMs, s.AllowInsecureCert, out data, out error)) return false;
            return PageCapture.Crop(data, s.CropX, s.CropY, s.CropW, s.CropH, out data, out error);
        }

        // The sources of a stitch group (null: every enabled source), captured one by one and
        // combined into one JPEG grid with the group's layout. Sources that fail are logged and left
        // out; progress, when given, follows each one.
        internal bool StitchGroupPicture(PluginConfig cfg, StitchGroup g, CaptureProgress progress, out string path, out string error)
        {
            var skipped = new List<string>();
            // SourcesInGroup can fill skipped with the names it left out. Failed captures are
            // added next, then the tiles Stitch could not read, so a single log line lists them
            // all. With no group, skipped stays empty until the captures run.
            List<ImageSource> sources = g == null ? cfg.EnabledImages() : cfg.SourcesInGroup(g, out skipped);
            var tiles = new List<ImageStitcher.Tile>();
            for (int i = 0; i < sources.Count; i++)
            {
                ImageSource s = sources[i];
                byte[] data;
                string why;
                // The progress index i follows the source's position in this list.
                if (progress != null) { progress.Begin(i, s.Url); progress.Stage(s.IsPage ? "Rendering the page" : "Fetching the picture"); }
                bool ok = CaptureSource(cfg, s, out data, out why);
                if (progress != null) progress.End(i, ok, ok ? (data.Length / 1024) + " KB" : why);
                if (ok) tiles.Add(new ImageStitcher.Tile { Label = s.Name, Data = data });
                else skipped.Add(s.Name + " (" + why + ")");
            }
            if (progress != null) progress.Stage("Stitching");
            List<string> unreadable;
            // A group's own columns and cell width win when they are above 0. Otherwise, or with
            // no group, the global stitch settings are used; for example, Columns 0 with
            // StitchColumns 3 gives three columns.
            int columns = g != null && g.Columns > 0 ? g.Columns : cfg.StitchColumns;
            int cellWidth = g != null && g.CellWidth > 0 ? g.CellWidth : cfg.StitchCellWidth;
            // Success is Stitch's result alone; skipped sources are only logged.
            bool done = ImageStitcher.Stitch(tiles, columns, cellWidth, cfg.StitchLabels, cfg.StitchQuality, out path, out error, out unreadable);
            skipped.AddRange(unreadable);
            if (skipped.Count > 0) Log("The stitched picture" + (g == null ? string.Empty : " \"" + g.Name + "\"") + " left out: " + string.Join("; ", skipped));
            return done;
        }

        private static void RemoveFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            // Deletion errors are swallowed so that the cleanup in finally blocks never throws.
            try { File.Delete(path); } catch { }
        }

        // ---------------------------------------------------------------- send history

        private string HistoryPath(PluginConfig cfg)
        {
            // history.json sits beside the config file. A config with no file path gives null, and
            // the history is then kept in memory only.
            return string.IsNullOrEmpty(cfg.FilePath) ? null : Path.Combine(Path.GetDirectoryName(cfg.FilePath), "history.json");
        }

        // The history as kept on disk, oldest first; read once.
        private List<SendRecord> HistoryLocked()
        {
            // Used only with _historyLock held. The file is read once; a missing file, unreadable
            // text or a null result leaves an empty list, and a read error is logged.
            if (_history != null) return _history;
            _history = new List<SendRecord>();
            string path = HistoryPath(_config);
            try
            {
                if (path != null && File.Exists(path))
                    _history = JsonConvert.DeserializeObject<List<SendRecord>>(File.ReadAllText(path)) ?? new List<SendRecord>();
            }
            catch (Exception ex) { Log("Could not read the send history: " + ex.Message); }
            return _history;
        }

        private void Remember(PluginConfig cfg, SendRecord record)
        {
            lock (_historyLock)
            {
                List<SendRecord> history = HistoryLocked();
                history.Add(record);
                while (history.Count > cfg.HistoryKeep) history.RemoveAt(0);
                string path = HistoryPath(cfg);
                if (path == null) return;
                try { File.WriteAllText(path, JsonConvert.SerializeObject(history, Formatting.Indented)); }
                catch (Exception ex) { Log("Could not write the send history: " + ex.Message); }
            }
        }

        // Newest first, for the Config page.
        internal List<SendRecord> History()
        {
            lock (_historyLock)
            {
                // A new list is returned, so the caller can use it outside the lock while sends
                // keep adding to the kept one; the records themselves are shared.
                var copy = new List<SendRecord>(HistoryLocked());
                copy.Reverse();
                return copy;
            }
        }

        // ---------------------------------------------------------------- emergencies

        // Emergency acknowledgement on: the device is ensured and one watcher follows receipts. Off:
        // neither.
        private void ApplyEmergency()
        {
            PluginConfig cfg = _config;
            // Only changes of setting act. Switching on with no watcher ensures the device and
            // then creates the watcher; switching off stops and drops both. The watcher reads the
            // token and poll interval through functions over _config, so later saves change them
            // without recreating it.
            if (cfg.EmergencyDevice && _watcher == null)
            {
                var device = new EmergencyDevice(HomeSeerSystem, Id, Log);
                device.Ensure();
                // _device is assigned before _watcher, and SetIOMulti needs both, so it never acts
                // on a device that Ensure has not yet prepared.
                _device = device;
                _watcher = new EmergencyWatcher(() => _config.AppToken, () => _config.EmergencyPollSeconds,
                    delegate (EmergencyState state, string who, string sentBy) { device.Set(state, who, sentBy); },
                    Log, RunEventByName);
            }
            else if (!cfg.EmergencyDevice && _watcher != null)
            {
                _watcher.Stop();
                _watcher = null;
                _device = null;
            }
        }

        private void RunEventByName(string name, string why)
        {
            try
            {
                int eventRef = HomeSeerSystem.GetEventRefByName(name);
                // A name with no matching event gives 0 or less, which is logged instead of
                // triggered. Any exception from HomeSeer is caught and logged here.
                if (eventRef <= 0) { Log("Could not run \"" + name + "\" " + why + ": HomeSeer has no event by that name."); return; }
                Log("Running \"" + name + "\" " + why + ".");
                HomeSeerSystem.TriggerEventByRef(eventRef);
            }
            catch (Exception ex) { Log("Could not run \"" + name + "\": " + ex.Message); }
        }

        // The Emergency device's Acknowledge button: acknowledged here, which stops Pushover's
        // retries and runs the acknowledge follow-up.
        public override void SetIOMulti(List<ControlEvent> colSend)
        {
            // Both fields are read into locals because ApplyEmergency may clear them. Without
            // both, control requests are ignored.
            EmergencyDevice device = _device;
            EmergencyWatcher watcher = _watcher;
            if (colSend == null || device == null || watcher == null) return;
            foreach (ControlEvent c in colSend)
                if (c != null && device.IsStateRef(c.TargetRef) && c.ControlValue == (double)EmergencyState.Acknowledged)
                    watcher.AcknowledgedHere("HomeSeer");
        }
    }
}
