using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace HSPI_IxneTec
{
    // A picture source that can be captured and stitched: either a static image URL or, with Kind "page",
    // a live page rendered in a virtual browser window.
    public class ImageSource
    {
        public string Id { get; set; } = string.Empty; // GUID, stable; referenced by stitch groups
        public string Name { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public bool Enabled { get; set; } = true;

        // The capture mode. "page" photographs a live page URL; empty or anything else is a static
        // image source.
        public string Kind { get; set; } = string.Empty;

        // The virtual window used for page captures.
        public int ViewportWidth { get; set; } = 1280;
        /// <summary>
        /// Normalize clamps both viewport sides to 200..3840.
        /// </summary>
        public int ViewportHeight { get; set; } = 800;
        /// <summary>
        /// Normalize clamps this to 0..60000.
        /// </summary>
        public int WaitMs { get; set; } = 1500; // extra settle time after load, for live widgets

        // Order: where this source sits in the image list / stitching order. 0..N-1.
        // AllowInsecureCert: off by default; opt in per source.
        // Crop: a box in original image pixels; all zeros means no crop.
        public int Order { get; set; }
        public bool AllowInsecureCert { get; set; }
        public int CropX { get; set; }
        public int CropY { get; set; }
        public int CropW { get; set; }
        public int CropH { get; set; }

        /// <summary>
        /// Derived from Kind and not written to the file; the match ignores case.
        /// </summary>
        [JsonIgnore]
        public bool IsPage => string.Equals(Kind, "page", StringComparison.OrdinalIgnoreCase);
    }

    // A named selection of image sources to stitch together, with the per-group layout. A group does not
    // copy its sources: it references them by Id (SourceIds), so renaming or reordering a source cannot
    // leave a group pointing at the wrong one, and removing a source simply drops it out of its groups.
    public class StitchGroup
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Entries are ImageSource.Id values; Normalize drops any that match no current source.
        /// </summary>
        public List<string> SourceIds { get; set; } = new List<string>();
        public bool Enabled { get; set; } = true;

        // Per-group layout. Columns 0 means "auto". CellWidth 0 means "use the global StitchCellWidth".
        public int Columns { get; set; }
        public int CellWidth { get; set; }
        public int Order { get; set; }
    }

    public class PluginConfig
    {
        public string AppToken { get; set; } = string.Empty;
        public string DefaultRecipient { get; set; } = string.Empty;
        public string DefaultTitle { get; set; } = "HomeSeer";
        public List<Recipient> Recipients { get; set; } = new List<Recipient>();
        public bool LogSends { get; set; } = true;
        public bool VerboseLog { get; set; } = false;
        /// <summary>
        /// Normalize clamps this to 0..5000.
        /// </summary>
        public int HistoryKeep { get; set; } = 200;

        public bool IntegrationUpdates { get; set; } = true;

        public string IntegrationFeedUrl { get; set; } = string.Empty;

        // Image sources and stitching.
        public string BrowserPath { get; set; } = string.Empty;
        public List<ImageSource> ImageSources { get; set; } = new List<ImageSource>();
        /// <summary>
        /// Normalize clamps this to 1..3.
        /// </summary>
        public int StitchColumns { get; set; } = 2;
        /// <summary>
        /// Normalize clamps this to 160..1920; a group's own CellWidth uses the same range.
        /// </summary>
        public int StitchCellWidth { get; set; } = 640;
        public bool StitchLabels { get; set; } = true;
        /// <summary>
        /// Normalize clamps this to 30..95.
        /// </summary>
        public int StitchQuality { get; set; } = 82;
        /// <summary>
        /// Normalize clamps this to 3..120.
        /// </summary>
        public int ImageTimeoutSeconds { get; set; } = 15;

        public bool EmergencyDevice { get; set; } = true;
        /// <summary>
        /// Normalize clamps this to 5..300.
        /// </summary>
        public int EmergencyPollSeconds { get; set; } = EmergencyTracker.DefaultIntervalSeconds;

        // Group stitching. Empty by default.
        public List<StitchGroup> StitchGroups { get; set; } = new List<StitchGroup>();

        // The picture server: a local listener that serves the stitched picture. Off by default.
        public bool ImageServer { get; set; }
        public int ImageServerPort { get; set; } = 8187;
        public string ImageServerKey { get; set; } = string.Empty;
        /// <summary>
        /// Normalize clamps this to 5..86400.
        /// </summary>
        public int ImageMaxAgeSeconds { get; set; } = 60;

        // The update review's install timestamp. Empty until first stamped.
        public string InstalledUtc { get; set; } = string.Empty;

        // The update review's snooze. Empty = not snoozed; otherwise a UTC timestamp.
        public string ReviewSnoozeUntilUtc { get; set; } = string.Empty;
        public bool ReviewDismissed { get; set; }

        /// <summary>
        /// Not serialised; set by Load and copied by Clone.
        /// </summary>
        [JsonIgnore]
        public string FilePath { get; set; }

        /// <summary>
        /// Static, so saves from every instance, clones included, are serialised together.
        /// </summary>
        private static readonly object SaveLock = new object();

        public static PluginConfig Load(string path, Action<string> log = null)
        {
            if (File.Exists(path))
            {
                try
                {
                    string json = File.ReadAllText(path);
                    // A file holding only JSON null deserialises to null, hence the fallback.
                    var c = JsonConvert.DeserializeObject<PluginConfig>(json) ?? new PluginConfig();
                    c.FilePath = path;
                    c.Normalize();
                    return c;
                }
                catch (Exception ex)
                {
                    if (log != null) log("Could not read " + path + ": " + ex.Message);
                    try
                    {
                        // Local time to the second; File.Move throws if that name already exists,
                        // which sends a second failure in the same second down the in-memory path
                        // below.
                        string bad = path + ".bad-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                        // Keep a copy of the unreadable file rather than overwriting it.
                        File.Move(path, bad);
                        if (log != null) log("The unreadable configuration was kept as " + bad + ". Starting with an empty configuration.");
                    }
                    catch (Exception moveEx)
                    {
                        // If we can neither parse NOR set the bad file aside, carrying its
                        // FilePath onward would overwrite it. Run with an in-memory configuration
                        // and no path, so nothing is persisted and the file is left as it is on disk.
                        if (log != null) log("Could not set the bad configuration aside (" + moveEx.Message + "). Running with an empty configuration in memory; nothing will be saved over it.");
                        // This copy has no FilePath, so Save returns at once and the unreadable
                        // file on disk is never overwritten.
                        var mem = new PluginConfig();
                        mem.Normalize();
                        return mem;
                    }
                }
            }
            // Reached when no file exists or the unreadable one was moved aside; the defaults are
            // written straight away.
            var fresh = new PluginConfig { FilePath = path };
            fresh.Normalize();
            // A failed write leaves FilePath set, so later saves try the same path again.
            try { fresh.Save(); }
            catch (Exception ex)
            {
                if (log != null) log("Could not write " + path + ": " + ex.Message + ". Running with an in-memory configuration for now.");
            }
            return fresh;
        }

        public PluginConfig Clone()
        {
            // A JSON round trip gives a deep copy of every list. FilePath is JsonIgnore, so it is
            // carried over by hand.
            PluginConfig c = JsonConvert.DeserializeObject<PluginConfig>(JsonConvert.SerializeObject(this)) ?? new PluginConfig();
            c.FilePath = FilePath;
            return c;
        }

        // Apply a page payload onto a COPY of this configuration. ObjectCreationHandling.Replace, because
        // the default merges collections over the live object instead of replacing them.
        public PluginConfig MergeFromPage(string payload)
        {
            PluginConfig c = Clone();
            // Properties absent from the payload keep the cloned values. The copy is not
            // normalised here, and the live configuration is untouched.
            JsonConvert.PopulateObject(payload, c, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
            return c;
        }

        // Keeps a source's group membership in line with `wantedGroupIds`: `sourceId` is added to or
        // removed from each real group's SourceIds to match. Returns how many groups it was added to.
        // Missing groups are ignored; no group is created from here.
        public int SetGroupMembership(string sourceId, ICollection<string> wantedGroupIds)
        {
            if (string.IsNullOrEmpty(sourceId) || StitchGroups == null) return 0;
            // Group ids match case-insensitively, while sourceId is matched in SourceIds exactly.
            // A null wantedGroupIds removes the source from every group.
            var wanted = new HashSet<string>(wantedGroupIds ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            int changed = 0;
            foreach (var g in StitchGroups)
            {
                if (g == null || string.IsNullOrEmpty(g.Id)) continue;
                if (g.SourceIds == null) g.SourceIds = new List<string>();
                bool has = g.SourceIds.Contains(sourceId);
                // Additions are counted; removals are not. The loop on removal drops every copy of
                // sourceId, not just the first.
                if (wanted.Contains(g.Id)) { if (!has) { g.SourceIds.Add(sourceId); changed++; } }
                else if (has) { while (g.SourceIds.Remove(sourceId)) { } }
            }
            return changed;
        }

        // Writes are serialised under one lock, and the previous file is copied beside it first.
        public void Save()
        {
            // A configuration without a path (in memory only) is never written.
            if (string.IsNullOrEmpty(FilePath)) return;
            lock (SaveLock)
            {
                SaveLocked();
            }
        }

        private void SaveLocked()
        {
            string dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            try
            {
                if (File.Exists(FilePath))
                {
                    string bak = FilePath + ".bak";
                    // Overwrites the previous backup, so only one generation is kept.
                    File.Copy(FilePath, bak, true);
                }
            }
            catch { /* a backup that fails must not stop the save it was meant to protect */ }
            string json = JsonConvert.SerializeObject(this, Formatting.Indented);
            // A random suffix keeps this temp from colliding with one left behind by an earlier
            // failed save.
            string tempPath = FilePath + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
            File.WriteAllText(tempPath, json);
            try
            {
                if (File.Exists(FilePath))
                {
                    // The null backup argument is deliberate; the .bak copy made above already
                    // holds the previous file.
                    File.Replace(tempPath, FilePath, null);
                }
                else
                {
                    File.Move(tempPath, FilePath);
                }
            }
            catch
            {
                // Replace/Move can be refused; fall back to copy so the save still lands, and clean up the temp.
                File.Copy(tempPath, FilePath, true);
                try { File.Delete(tempPath); } catch { }
            }
        }

        /// <summary>
        /// Repairs everything loaded: nulls become empty values, numbers are clamped, ids are
        /// filled and de-duplicated, names are made unique, and Order is renumbered. Images are
        /// handled before groups.
        /// </summary>
        public void Normalize()
        {
            if (Recipients == null) Recipients = new List<Recipient>();
            if (DefaultTitle == null) DefaultTitle = "HomeSeer";
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < Recipients.Count; i++)
            {
                Recipient r = Recipients[i];
                // RemoveAt(i--) keeps the index on the item that slid into this slot. The default
                // name below uses the position after removals.
                if (r == null) { Recipients.RemoveAt(i--); continue; }
                if (string.IsNullOrWhiteSpace(r.Id)) r.Id = Guid.NewGuid().ToString("N");
                if (string.IsNullOrWhiteSpace(r.Name)) r.Name = "Recipient " + (i + 1);
                string baseName = r.Name.Trim(), candidate = baseName; int n = 2;
                while (ids.Contains(candidate)) candidate = baseName + " (" + n++ + ")";
                r.Name = candidate;
                ids.Add(candidate);
                if (r.Priority < -2) r.Priority = -2;
                if (r.Priority > 2) r.Priority = 2;
                if (r.Retry < 30) r.Retry = 30;
                if (r.Retry > 10800) r.Retry = 10800;
                // Expire is not clamped up like Retry: anything under 30, including a missing 0,
                // resets to the 3600 default, so 10 becomes 3600, not 30.
                if (r.Expire < 30) r.Expire = 3600;
                if (r.Expire > 10800) r.Expire = 10800;
                if (r.Ttl < 0) r.Ttl = 0;
                if (r.UserKey == null) r.UserKey = string.Empty;
                if (r.Device == null) r.Device = string.Empty;
                if (r.Sound == null) r.Sound = string.Empty;
                if (r.Url == null) r.Url = string.Empty;
                if (r.UrlTitle == null) r.UrlTitle = string.Empty;
                if (r.KnownDevices == null) r.KnownDevices = new List<string>();
            }
            if (HistoryKeep < 0) HistoryKeep = 0;
            if (HistoryKeep > 5000) HistoryKeep = 5000;
            if (IntegrationFeedUrl == null) IntegrationFeedUrl = string.Empty;
            IntegrationFeedUrl = IntegrationFeedUrl.Trim();

            if (ImageSources == null) ImageSources = new List<ImageSource>();
            // Images first: the group pass below filters SourceIds against the live image set.
            var imageNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var imageIds = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < ImageSources.Count; i++)
            {
                ImageSource s = ImageSources[i];
                if (s == null) { ImageSources.RemoveAt(i--); continue; }
                if (string.IsNullOrWhiteSpace(s.Id)) s.Id = Guid.NewGuid().ToString("N");
                // The first source keeps a duplicated id; later ones get new ids, so group
                // memberships follow the first.
                if (!imageIds.Add(s.Id)) { s.Id = Guid.NewGuid().ToString("N"); imageIds.Add(s.Id); } // a duplicated id
                if (string.IsNullOrWhiteSpace(s.Name)) s.Name = "Image " + (i + 1);
                if (s.Url == null) s.Url = string.Empty;
                if (s.Username == null) s.Username = string.Empty;
                if (s.Password == null) s.Password = string.Empty;
                if (s.ViewportWidth < 200) s.ViewportWidth = 200;
                if (s.ViewportWidth > 3840) s.ViewportWidth = 3840;
                if (s.ViewportHeight < 200) s.ViewportHeight = 200;
                if (s.ViewportHeight > 3840) s.ViewportHeight = 3840;
                if (s.WaitMs < 0) s.WaitMs = 0;
                if (s.WaitMs > PageCapture.MaxWaitMs) s.WaitMs = PageCapture.MaxWaitMs;
                string baseName = s.Name.Trim(), candidate = baseName; int n = 2;
                while (imageNames.Contains(candidate)) candidate = baseName + " (" + n++ + ")";
                s.Name = candidate;
                imageNames.Add(candidate);
            }
            // Sort by Order, then renumber from list position.
            ImageSources.Sort(delegate (ImageSource a, ImageSource b) { return a.Order.CompareTo(b.Order); });
            for (int i = 0; i < ImageSources.Count; i++) ImageSources[i].Order = i;
            // Global stitch layout.
            if (StitchColumns < 1) StitchColumns = 1;
            if (StitchColumns > 3) StitchColumns = 3;
            if (StitchCellWidth < 160) StitchCellWidth = 160;
            if (StitchCellWidth > 1920) StitchCellWidth = 1920;
            if (StitchQuality < 30) StitchQuality = 30;
            if (StitchQuality > 95) StitchQuality = 95;
            if (ImageTimeoutSeconds < 3) ImageTimeoutSeconds = 3;
            if (ImageTimeoutSeconds > 120) ImageTimeoutSeconds = 120;
            if (EmergencyPollSeconds < EmergencyTracker.MinIntervalSeconds) EmergencyPollSeconds = EmergencyTracker.MinIntervalSeconds;
            if (EmergencyPollSeconds > 300) EmergencyPollSeconds = 300;
            // An out-of-range port resets to the default rather than clamping; below 1024 is never
            // kept.
            if (ImageServerPort < 1024 || ImageServerPort > 65535) ImageServerPort = 8187;
            if (ImageMaxAgeSeconds < 5) ImageMaxAgeSeconds = 5;
            if (ImageMaxAgeSeconds > 86400) ImageMaxAgeSeconds = 86400;
            if (ImageServerKey == null) ImageServerKey = string.Empty;
            ImageServerKey = ImageServerKey.Trim();
            if (InstalledUtc == null) InstalledUtc = string.Empty;
            if (ReviewSnoozeUntilUtc == null) ReviewSnoozeUntilUtc = string.Empty;

            if (StitchGroups == null) StitchGroups = new List<StitchGroup>();
            var groupNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var groupIds = new HashSet<string>(StringComparer.Ordinal);
            // Group memberships are checked against the current image ids.
            var liveImageIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (ImageSources != null)
            {
                foreach (var s in ImageSources) { if (s != null) liveImageIds.Add(s.Id); }
            }
            for (int i = 0; i < StitchGroups.Count; i++)
            {
                StitchGroup g = StitchGroups[i];
                if (g == null) { StitchGroups.RemoveAt(i--); continue; }
                if (string.IsNullOrWhiteSpace(g.Id)) g.Id = Guid.NewGuid().ToString("N");
                if (!groupIds.Add(g.Id)) { g.Id = Guid.NewGuid().ToString("N"); groupIds.Add(g.Id); } // a duplicated id
                if (string.IsNullOrWhiteSpace(g.Name)) g.Name = "Group " + (i + 1);
                if (g.SourceIds == null) g.SourceIds = new List<string>();
                // Drop membership that no longer matches a real, current image.
                g.SourceIds.RemoveAll(delegate (string id) { return string.IsNullOrWhiteSpace(id) || !liveImageIds.Contains(id); });
                string baseName = g.Name.Trim(), candidate = baseName; int n = 2;
                while (groupNames.Contains(candidate)) candidate = baseName + " (" + n++ + ")";
                g.Name = candidate;
                groupNames.Add(candidate);
                // Columns outside 0..3 fall back to 0, auto.
                if (g.Columns < 0 || g.Columns > 3) g.Columns = 0;
                // An out-of-range width falls back to 0, "use the global width".
                if (g.CellWidth != 0)
                {
                    if (g.CellWidth < 160 || g.CellWidth > 1920) g.CellWidth = 0;
                }
            }
            StitchGroups.Sort(delegate (StitchGroup a, StitchGroup b) { return a.Order.CompareTo(b.Order); });
            for (int i = 0; i < StitchGroups.Count; i++) StitchGroups[i].Order = i;
            // A default that names neither a recipient's name nor id falls to the first
            // recipient's name, or empty when there are none.
            if (string.IsNullOrWhiteSpace(DefaultRecipient) || Find(DefaultRecipient) == null)
                DefaultRecipient = Recipients.Count > 0 ? Recipients[0].Name : string.Empty;
        }

        public Recipient Find(string nameOrId)
        {
            if (string.IsNullOrWhiteSpace(nameOrId) || Recipients == null) return null;
            string needle = nameOrId.Trim();
            // Returns null for blank input. Trimmed, case-insensitive.
            foreach (Recipient r in Recipients) // name first, so a recipient never shadows another's id
                if (r != null && string.Equals(r.Name, needle, StringComparison.OrdinalIgnoreCase)) return r;
            foreach (Recipient r in Recipients)
                if (r != null && string.Equals(r.Id, needle, StringComparison.OrdinalIgnoreCase)) return r;
            return null;
        }

        public Recipient Default()
        {
            Recipient d = Find(DefaultRecipient);
            // Falls back to the first enabled recipient. If none is enabled, the named default is
            // returned even though it is switched off, or null.
            if (d != null && d.Enabled) return d;
            foreach (Recipient r in Recipients) if (r != null && r.Enabled) return r;
            return d;
        }

        // Image sources and groups resolve by name OR id, like recipients.
        public ImageSource FindImage(string nameOrId)
        {
            if (string.IsNullOrWhiteSpace(nameOrId) || ImageSources == null) return null;
            string needle = nameOrId.Trim();
            foreach (ImageSource s in ImageSources) // name first, so one never shadows another's id
                if (s != null && string.Equals(s.Name, needle, StringComparison.OrdinalIgnoreCase)) return s;
            foreach (ImageSource s in ImageSources)
                if (s != null && string.Equals(s.Id, needle, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }

        // Enabled image sources in configured order (Normalize guarantees list order == Order order).
        public List<ImageSource> EnabledImages()
        {
            var list = new List<ImageSource>();
            if (ImageSources != null)
                foreach (ImageSource s in ImageSources)
                    if (s != null && s.Enabled) list.Add(s);
            return list;
        }

        public StitchGroup FindGroup(string nameOrId)
        {
            if (string.IsNullOrWhiteSpace(nameOrId) || StitchGroups == null) return null;
            string needle = nameOrId.Trim();
            foreach (StitchGroup g in StitchGroups) // name first, so one never shadows another's id
                if (g != null && string.Equals(g.Name, needle, StringComparison.OrdinalIgnoreCase)) return g;
            foreach (StitchGroup g in StitchGroups)
                if (g != null && string.Equals(g.Id, needle, StringComparison.OrdinalIgnoreCase)) return g;
            return null;
        }

        // A group's live source list: group order, enabled only, each source at most once (a duplicated
        // SourceIds entry could otherwise stack the same picture twice). `skipped` names what was dropped,
        // for the result message.
        public List<ImageSource> SourcesInGroup(StitchGroup g)
        {
            List<string> skipped;
            return SourcesInGroup(g, out skipped);
        }

        public List<ImageSource> SourcesInGroup(StitchGroup g, out List<string> skipped)
        {
            var list = new List<ImageSource>();
            skipped = new List<string>();
            if (g == null) return list;
            // SourceIds must not be null here, which Normalize ensures.
            foreach (string id in g.SourceIds)
            {
                // Ids are resolved through FindImage, so a name match wins over an id match.
                ImageSource s = FindImage(id);
                if (s == null) { skipped.Add("(deleted source)"); continue; }
                if (!s.Enabled) { skipped.Add(s.Name + " (switched off)"); continue; }
                // Contains compares references, so two ids resolving to the same source add it
                // once.
                if (!list.Contains(s)) list.Add(s);
            }
            return list;
        }

        public List<string> EnabledNames()
        {
            var list = new List<string>();
            foreach (Recipient r in Recipients) if (r != null && r.Enabled) list.Add(r.Name);
            return list;
        }
    }
}
