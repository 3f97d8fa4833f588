using System;
using System.Collections.Generic;
using System.IO;
using HomeSeer.PluginSdk;
using HomeSeer.PluginSdk.Events;

namespace HSPI_IxneTec
{
    // The plug-in HomeSeer loads: it holds the live configuration, registers the actions and pages,
    // and joins the parts in src/ to HomeSeer.
    public partial class HSPI : AbstractPlugin
    {
        internal const string PluginId = "IxneTec";

        public override string Id => PluginId;
        public override string Name => PluginId;

        // The running plug-in, for the action types HomeSeer creates on its own.
        internal static HSPI Instance { get; private set; }

        internal static string VersionString => typeof(HSPI).Assembly.GetName().Version.ToString();

        // The live configuration. A save replaces it whole, so readers take the reference once.
        private volatile PluginConfig _config = new PluginConfig();

        // What an event action hands over to be sent.
        internal class ActionRequest
        {
            public int EventRef;
            public string Title = string.Empty;
            public string Message = string.Empty;
            public string AckEvent = string.Empty;
            public string ExpireEvent = string.Empty;
            // Set when the action is not to be sent; the reason is logged.
            public string Skip;
            public List<KeyValuePair<string, string>> Profiles = new List<KeyValuePair<string, string>>();
            public SendOptions Options = new SendOptions();
            public string ImageMode = string.Empty;
            public string ImageUrl = string.Empty;
            public string ImageSourceKey = string.Empty;
        }

        // The event's own overrides: int.MinValue and null mean "the profile's".
        internal class SendOptions
        {
            public string Attachment = string.Empty;
            public int Priority = int.MinValue;
            public string Sound;
        }

        protected override void Initialize()
        {
            Instance = this;
            string path = Path.Combine(Directory.GetCurrentDirectory(), "Data", PluginId, PluginId + ".json");
            PluginConfig cfg = PluginConfig.Load(path, Log);
            if (string.IsNullOrEmpty(cfg.InstalledUtc))
            {
                cfg.InstalledUtc = ReviewPrompt.Stamp(DateTime.UtcNow);
                try { cfg.Save(); }
                catch (Exception ex) { Log("Could not save the configuration: " + ex.Message); }
            }
            _config = cfg;
            int swept = TempSweep.SweepOld();
            if (swept > 0) Log("Removed " + swept + " old temporary folders.");

            PageCapture.SetBrowserOverride(cfg.BrowserPath);

            ActionTypes.AddActionType(typeof(SendPushActionType));
            ActionTypes.AddActionType(typeof(SendGlanceActionType));
            try
            {
                HomeSeerSystem.RegisterFeaturePage(Id, "config.html", "Config");
                HomeSeerSystem.RegisterFeaturePage(Id, "images.html", "Images");
                HomeSeerSystem.RegisterFeaturePage(Id, "help.html", "Help");
            }
            catch (Exception ex) { Log("Could not register the pages: " + ex.Message); }
            ApplyEmergency();
            ApplyImageServer();
            Log("IxneTec " + VersionString + " started.");
        }

        protected override void OnShutdown()
        {
            _queue.CompleteAdding();
            if (_watcher != null) _watcher.Stop();
            if (_server != null) _server.Stop();
            Log("IxneTec stopped.");
        }

        internal void Log(string message)
        {
            try { HomeSeerSystem.WriteLog(ELogType.Info, message, Name); }
            catch { }
        }

        // ---------------------------------------------------------------- lists the actions offer

        internal List<KeyValuePair<string, string>> GetRecipientKeys()
        {
            var list = new List<KeyValuePair<string, string>>();
            foreach (Recipient r in _config.Recipients)
                if (r != null && r.Enabled) list.Add(new KeyValuePair<string, string>(r.Id, r.Name));
            return list;
        }

        internal List<KeyValuePair<string, string>> GetImageSourceKeys()
        {
            var list = new List<KeyValuePair<string, string>>();
            foreach (ImageSource s in _config.EnabledImages()) list.Add(new KeyValuePair<string, string>(s.Id, s.Name));
            return list;
        }

        internal List<KeyValuePair<string, string>> GetStitchGroupKeys()
        {
            var list = new List<KeyValuePair<string, string>>();
            foreach (StitchGroup g in _config.StitchGroups)
                if (g != null && g.Enabled) list.Add(new KeyValuePair<string, string>(g.Id, g.Name));
            return list;
        }

        internal List<string> EventList()
        {
            var list = new List<string>();
            try
            {
                foreach (EventData e in HomeSeerSystem.GetAllEvents())
                    if (e != null && !string.IsNullOrEmpty(e.Event_Name)) list.Add(e.Event_Name);
            }
            catch (Exception ex) { Log("Could not read HomeSeer's events: " + ex.Message); }
            return list;
        }

        internal List<string> GetSoundNames()
        {
            var list = new List<string>();
            foreach (var kv in PushoverClient.GetSounds(_config.AppToken)) list.Add(kv.Key);
            return list;
        }
    }
}
