// A stand-in for HomeSeer itself: a plain in-memory HomeSeer read from house.json (devices and their
// features, events, global variables, installed plug-ins and ini files), with a small web front on
// 127.0.0.1 for what a HomeSeer user would click. It is not HomeSeer and is written from the
// plug-in's calls alone.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using HomeSeer.Jui.Views;
using HomeSeer.PluginSdk.Devices;
using HomeSeer.PluginSdk.Events;
using Newtonsoft.Json;

namespace HomeSeer.PluginSdk
{
    public class House : IHsController
    {
        // The house file's shape.
        internal class DeviceRecord
        {
            public int Ref;
            public int Parent;                 // 0 for a device, the device's ref for a feature
            public string Name = string.Empty;
            public string Location = string.Empty;
            public string Location2 = string.Empty;
            public string Address = string.Empty;
            public string Interface = string.Empty;
            public double Value;
            public string Status = string.Empty;
            [JsonIgnore] internal List<StatusGraphic> Graphics = new List<StatusGraphic>();
            [JsonIgnore] internal List<Button> Buttons = new List<Button>();
        }

        internal class EventRecord
        {
            public int Ref { get; set; }
            public string Name = string.Empty;
            public string Group = string.Empty;
            public DateTime LastRun;
            [JsonIgnore] internal List<AbstractActionType> Actions = new List<AbstractActionType>();
        }

        internal class HouseFile
        {
            public List<DeviceRecord> Devices = new List<DeviceRecord>();
            public List<EventRecord> Events = new List<EventRecord>();
            public Dictionary<string, string> Globals = new Dictionary<string, string>();
            public Dictionary<string, string> Plugins = new Dictionary<string, string>();
            public Dictionary<string, Dictionary<string, Dictionary<string, string>>> Ini =
                new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();
        }

        private readonly object _lock = new object();
        private readonly HouseFile _house;
        private readonly TextWriter _console;
        private int _nextActionId = 1;
        private WebFront _web;

        internal readonly AbstractPlugin Plugin;
        internal readonly List<KeyValuePair<string, string>> Pages = new List<KeyValuePair<string, string>>();

        // Every line the plug-in wrote to the log, oldest first.
        public List<string> LogLines { get; } = new List<string>();

        public int Port { get { return _web == null ? 0 : _web.Port; } }

        private House(AbstractPlugin plugin, HouseFile house, TextWriter console)
        {
            Plugin = plugin;
            _house = house;
            _console = console;
        }

        // Loads the house file (house=PATH, default stubs/HomeSeer/house.json), hands the plug-in
        // this controller, calls its Initialize and opens the web front on 127.0.0.1 (port=N,
        // default 8090; port=0 opens none). Returns at once.
        public static House Start(AbstractPlugin plugin, string[] args, TextWriter console)
        {
            string housePath = Path.Combine("stubs", "HomeSeer", "house.json");
            int port = 8090;
            foreach (string a in args ?? new string[0])
            {
                if (a.StartsWith("house=", StringComparison.OrdinalIgnoreCase)) housePath = a.Substring(6);
                else if (a.StartsWith("port=", StringComparison.OrdinalIgnoreCase)) int.TryParse(a.Substring(5), out port);
            }
            HouseFile file = JsonConvert.DeserializeObject<HouseFile>(File.ReadAllText(housePath)) ?? new HouseFile();
            var house = new House(plugin, file, console);
            plugin.HomeSeerSystem = house;
            house.Say("HomeSeer stand-in: " + file.Devices.Count + " devices and " + file.Events.Count + " events from " + housePath + ".");
            plugin.RunInitialize();
            if (port > 0)
            {
                house._web = new WebFront(house, port);
                house.Say("HomeSeer stand-in: open http://127.0.0.1:" + port + "/ in a browser.");
            }
            return house;
        }

        public void Stop()
        {
            if (_web != null) _web.Stop();
            Plugin.RunShutdown();
        }

        private void Say(string line)
        {
            lock (LogLines) LogLines.Add(line);
            if (_console != null) { try { _console.WriteLine(line); } catch { } }
        }

        // ---------------------------------------------------------------- events and actions

        internal List<EventRecord> Events { get { return _house.Events; } }
        internal List<DeviceRecord> Devices { get { return _house.Devices; } }

        private EventRecord Event(int eventRef)
        {
            foreach (EventRecord e in _house.Events) if (e.Ref == eventRef) return e;
            return null;
        }

        private DeviceRecord Device(int devRef)
        {
            lock (_lock) foreach (DeviceRecord d in _house.Devices) if (d.Ref == devRef) return d;
            return null;
        }

        internal List<AbstractActionType> ActionsOf(int eventRef)
        {
            EventRecord e = Event(eventRef);
            return e == null ? new List<AbstractActionType>() : e.Actions;
        }

        // Names of the plug-in's action types, in the order they were added.
        public List<string> ActionTypeNames()
        {
            var names = new List<string>();
            foreach (Type t in Plugin.ActionTypes.Types)
                names.Add(((AbstractActionType)Activator.CreateInstance(t, true)).Name);
            return names;
        }

        // Adds a new action of the plug-in's action type (by its index) to an event: created with
        // empty data, so it draws its own page.
        public AbstractActionType AddAction(int eventRef, int typeIndex)
        {
            EventRecord e = Event(eventRef);
            if (e == null || typeIndex < 0 || typeIndex >= Plugin.ActionTypes.Types.Count) return null;
            var action = (AbstractActionType)Activator.CreateInstance(Plugin.ActionTypes.Types[typeIndex],
                _nextActionId++, eventRef, new byte[0], null, false);
            lock (_lock) e.Actions.Add(action);
            return action;
        }

        // Saves an action's page from form values (view id to value; a toggle is on when its id is
        // present, a list holds its option index): each changed view goes to the action, and is kept
        // where the action accepts it.
        public void SaveAction(AbstractActionType action, IDictionary<string, string> form)
        {
            if (action == null || action.ConfigPage == null) return;
            foreach (AbstractView v in action.ConfigPage.Views)
            {
                string given;
                bool has = form.TryGetValue(v.Id, out given);
                if (v is ToggleView t)
                {
                    if (t.IsEnabled == has) continue;
                    if (action.Update(new ToggleView(t.Id, t.Name, has))) t.IsEnabled = has;
                }
                else if (v is InputView i)
                {
                    if (!has || i.Value == given) continue;
                    if (action.Update(new InputView(i.Id, i.Name, given, Jui.Types.EInputType.Text))) i.Value = given;
                }
                else if (v is SelectListView s)
                {
                    int pick;
                    if (!has || !int.TryParse(given, out pick) || pick == s.Selection) continue;
                    if (action.Update(new SelectListView(s.Id, s.Name, s.Options, pick))) s.Selection = pick;
                }
            }
        }

        // A button pressed on a feature: the owning plug-in gets the control, as HomeSeer hands it.
        public void PressButton(int featRef, double value)
        {
            DeviceRecord d = Device(featRef);
            if (d == null || d.Interface != Plugin.Id) return;
            Plugin.SetIOMulti(new List<ControlEvent> { new ControlEvent { TargetRef = featRef, ControlValue = value } });
        }

        // What the devices page shows as a feature's status: its graphic's text for the value, or
        // the status string.
        internal string StatusOf(DeviceRecord d)
        {
            foreach (StatusGraphic g in d.Graphics)
                if (g.Value == d.Value) return string.IsNullOrEmpty(d.Status) ? g.StatusText : g.StatusText + " - " + d.Status;
            return d.Status;
        }

        // ---------------------------------------------------------------- IHsController

        public string GetEventNameByRef(int eventRef)
        {
            EventRecord e = Event(eventRef);
            return e == null ? string.Empty : e.Name;
        }

        public EventData GetEventByRef(int eventRef)
        {
            EventRecord e = Event(eventRef);
            return e == null ? null : new EventData { Event_Ref = e.Ref, Event_Name = e.Name, GroupName = e.Group, Last_Triggered = e.LastRun };
        }

        public List<EventData> GetAllEvents()
        {
            var list = new List<EventData>();
            foreach (EventRecord e in _house.Events) list.Add(GetEventByRef(e.Ref));
            return list;
        }

        public int GetEventRefByName(string name)
        {
            foreach (EventRecord e in _house.Events)
                if (string.Equals(e.Name, (name ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)) return e.Ref;
            return -1;
        }

        // Runs an event as HomeSeer would: each of its actions runs, and its last run time moves on.
        public void TriggerEventByRef(int eventRef)
        {
            EventRecord e = Event(eventRef);
            if (e == null) return;
            Say("HomeSeer stand-in: running event \"" + e.Name + "\".");
            List<AbstractActionType> actions;
            lock (_lock)
            {
                e.LastRun = DateTime.Now;
                actions = new List<AbstractActionType>(e.Actions);
            }
            foreach (AbstractActionType a in actions)
            {
                try { a.OnRunAction(); }
                catch (Exception ex) { Say("HomeSeer stand-in: an action of \"" + e.Name + "\" failed: " + ex.Message); }
            }
        }

        public List<int> GetAllRefs()
        {
            var refs = new List<int>();
            lock (_lock) foreach (DeviceRecord d in _house.Devices) refs.Add(d.Ref);
            return refs;
        }

        public string GetNameByRef(int devOrFeatRef)
        {
            DeviceRecord d = Device(devOrFeatRef);
            return d == null ? string.Empty : d.Name;
        }

        public object GetPropertyByRef(int devOrFeatRef, EProperty property)
        {
            DeviceRecord d = Device(devOrFeatRef);
            if (d == null) throw new KeyNotFoundException("No device or feature with ref " + devOrFeatRef + ".");
            switch (property)
            {
                case EProperty.Address: return d.Address;
                case EProperty.Name: return d.Name;
                case EProperty.Location: return d.Location;
                case EProperty.Location2: return d.Location2;
                case EProperty.StatusString: return d.Status;
                case EProperty.StatusText: return StatusOf(d);
                default: return d.Value;
            }
        }

        public object GetVar(string name)
        {
            string v;
            return name != null && _house.Globals.TryGetValue(name, out v) ? v : null;
        }

        private static readonly Regex Replacement = new Regex(@"\$\$(DSR|DVR):(\d+):", RegexOptions.IgnoreCase);

        // HomeSeer's own replacement variables: $$DSR:ref: is a device's status, $$DVR:ref: its value.
        public string ReplaceVariables(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            return Replacement.Replace(text, delegate (Match m)
            {
                DeviceRecord d = Device(int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
                if (d == null) return string.Empty;
                return m.Groups[1].Value.ToUpperInvariant() == "DSR" ? StatusOf(d) : d.Value.ToString(CultureInfo.InvariantCulture);
            });
        }

        public string GetPluginVersionById(string pluginId)
        {
            string v;
            return pluginId != null && _house.Plugins.TryGetValue(pluginId, out v) ? v : string.Empty;
        }

        public string GetINISetting(string section, string key, string defaultValue, string fileName)
        {
            Dictionary<string, Dictionary<string, string>> file;
            Dictionary<string, string> sec;
            string v;
            if (fileName != null && _house.Ini.TryGetValue(fileName, out file)
                && section != null && file.TryGetValue(section, out sec)
                && key != null && sec.TryGetValue(key, out v)) return v;
            return defaultValue;
        }

        public List<int> GetRefsByInterface(string interfaceName, bool deviceOnly)
        {
            var refs = new List<int>();
            lock (_lock)
                foreach (DeviceRecord d in _house.Devices)
                    if (string.Equals(d.Interface, interfaceName, StringComparison.OrdinalIgnoreCase) && (!deviceOnly || d.Parent == 0))
                        refs.Add(d.Ref);
            return refs;
        }

        public HsFeature GetFeatureByAddress(string address)
        {
            lock (_lock)
                foreach (DeviceRecord d in _house.Devices)
                    if (d.Parent != 0 && string.Equals(d.Address, address, StringComparison.OrdinalIgnoreCase))
                        return new HsFeature { Ref = d.Ref };
            return null;
        }

        public int CreateDevice(NewDeviceData data)
        {
            return Add(data, 0);
        }

        public int CreateFeatureForDevice(NewFeatureData data)
        {
            if (Device(data.DeviceRef) == null) return -1;
            return Add(data, data.DeviceRef);
        }

        private int Add(NewDeviceData data, int parent)
        {
            lock (_lock)
            {
                int next = 1;
                foreach (DeviceRecord d in _house.Devices) if (d.Ref >= next) next = d.Ref + 1;
                _house.Devices.Add(new DeviceRecord
                {
                    Ref = next, Parent = parent, Name = data.Name, Address = data.Address, Location = data.Location,
                    Interface = data.PluginId, Value = data.Value, Graphics = data.Graphics, Buttons = data.Buttons
                });
                return next;
            }
        }

        public void UpdateFeatureValueStringByRef(int featRef, string value)
        {
            DeviceRecord d = Device(featRef);
            if (d != null) d.Status = value ?? string.Empty;
        }

        public void UpdateFeatureValueByRef(int featRef, double value)
        {
            DeviceRecord d = Device(featRef);
            if (d != null) d.Value = value;
        }

        public void WriteLog(ELogType logType, string message, string pluginName)
        {
            Say(DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " " + pluginName
                + (logType == ELogType.Info ? string.Empty : " " + logType) + ": " + message);
        }

        public void RegisterFeaturePage(string pluginId, string pageFilename, string linkText)
        {
            lock (_lock) Pages.Add(new KeyValuePair<string, string>(pluginId + "/" + pageFilename, linkText));
        }
    }
}
