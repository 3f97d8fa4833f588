// A stand-in for HomeSeer's plug-in SDK, written from the plug-in's own calls: only the types and
// members the plug-in uses, so it builds and runs where HomeSeer cannot be had. The host behind
// these types is the in-memory HomeSeer in House.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using HomeSeer.Jui.Views;
using HomeSeer.PluginSdk.Devices;
using HomeSeer.PluginSdk.Devices.Controls;
using HomeSeer.PluginSdk.Events;

namespace HomeSeer.PluginSdk
{
    public enum ELogType
    {
        Info,
        Warning,
        Error
    }

    // What the plug-in asks of HomeSeer.
    public interface IHsController
    {
        string GetEventNameByRef(int eventRef);
        EventData GetEventByRef(int eventRef);
        List<EventData> GetAllEvents();
        int GetEventRefByName(string name);
        void TriggerEventByRef(int eventRef);
        List<int> GetAllRefs();
        string GetNameByRef(int devOrFeatRef);
        object GetPropertyByRef(int devOrFeatRef, EProperty property);
        object GetVar(string name);
        string ReplaceVariables(string text);
        string GetPluginVersionById(string pluginId);
        string GetINISetting(string section, string key, string defaultValue, string fileName);
        List<int> GetRefsByInterface(string interfaceName, bool deviceOnly);
        HsFeature GetFeatureByAddress(string address);
        int CreateDevice(NewDeviceData data);
        int CreateFeatureForDevice(NewFeatureData data);
        void UpdateFeatureValueStringByRef(int featRef, string value);
        void UpdateFeatureValueByRef(int featRef, double value);
        void WriteLog(ELogType logType, string message, string pluginName);
        void RegisterFeaturePage(string pluginId, string pageFilename, string linkText);
    }

    // A control sent to the plug-in that owns a feature, as when a device's button is pressed.
    public class ControlEvent
    {
        public int TargetRef { get; set; }
        public double ControlValue { get; set; }
    }

    // The base of a plug-in. Connect starts the stand-in HomeSeer in this process instead of
    // reaching a HomeSeer server, and runs until Ctrl+C or the end of standard input.
    public abstract class AbstractPlugin
    {
        public abstract string Id { get; }
        public abstract string Name { get; }
        public IHsController HomeSeerSystem { get; internal set; }
        public ActionTypeCollection ActionTypes { get; } = new ActionTypeCollection();

        protected abstract void Initialize();
        protected abstract void OnShutdown();

        public virtual string PostBackProc(string page, string data, string user, int userRights)
        {
            return string.Empty;
        }

        public virtual void SetIOMulti(List<ControlEvent> colSend)
        {
        }

        internal void RunInitialize() { Initialize(); }
        internal void RunShutdown() { OnShutdown(); }

        public void Connect(string[] args)
        {
            House house = House.Start(this, args, Console.Out);
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += delegate (object s, ConsoleCancelEventArgs e) { e.Cancel = true; stop.Set(); };
            // Standard input reaching its end stops it too, so a script can end it by closing it.
            var reader = new Thread(delegate ()
            {
                try { while (Console.In.ReadLine() != null) { } } catch { }
                stop.Set();
            }) { IsBackground = true };
            reader.Start();
            stop.WaitOne();
            house.Stop();
        }
    }
}

namespace HomeSeer.PluginSdk.Devices
{
    public enum EProperty
    {
        Address,
        Name,
        Location,
        Location2,
        StatusString,
        StatusText,
        Value
    }

    public class HsFeature
    {
        public int Ref { get; set; }
    }

    public class StatusGraphic
    {
        public StatusGraphic(string imagePath, double value, string statusText)
        {
            ImagePath = imagePath;
            Value = value;
            StatusText = statusText;
        }

        public string ImagePath { get; }
        public double Value { get; }
        public string StatusText { get; }
    }

    // What CreateDevice and CreateFeatureForDevice are handed.
    public class NewDeviceData
    {
        internal string PluginId = string.Empty;
        internal int DeviceRef;
        internal string Name = string.Empty;
        internal string Address = string.Empty;
        internal string Location = string.Empty;
        internal double Value;
        internal List<StatusGraphic> Graphics = new List<StatusGraphic>();
        internal List<Button> Buttons = new List<Button>();
    }

    public class NewFeatureData : NewDeviceData
    {
    }

    internal class Button
    {
        public double Value;
        public string Label = string.Empty;
    }

    public class DeviceFactory
    {
        private readonly NewDeviceData _data = new NewDeviceData();

        public static DeviceFactory CreateDevice(string pluginId)
        {
            var f = new DeviceFactory();
            f._data.PluginId = pluginId ?? string.Empty;
            return f;
        }

        public DeviceFactory WithName(string name) { _data.Name = name ?? string.Empty; return this; }
        public DeviceFactory WithAddress(string address) { _data.Address = address ?? string.Empty; return this; }
        public DeviceFactory WithLocation(string location) { _data.Location = location ?? string.Empty; return this; }
        /// <summary>
        /// The type and subtype are ignored, and nothing of them reaches the device data;
        /// HomeSeer's DeviceFactory records them as the device's type information.
        /// </summary>
        public DeviceFactory AsType(Identification.EDeviceType type, int subType) { return this; }
        public NewDeviceData PrepareForHs() { return _data; }
    }

    public class FeatureFactory
    {
        private readonly NewFeatureData _data = new NewFeatureData();

        public static FeatureFactory CreateFeature(string pluginId, int deviceRef)
        {
            var f = new FeatureFactory();
            f._data.PluginId = pluginId ?? string.Empty;
            f._data.DeviceRef = deviceRef;
            return f;
        }

        public FeatureFactory WithName(string name) { _data.Name = name ?? string.Empty; return this; }
        public FeatureFactory WithAddress(string address) { _data.Address = address ?? string.Empty; return this; }
        public FeatureFactory WithDefaultValue(double value) { _data.Value = value; return this; }
        /// <summary>
        /// The type and subtype are dropped, as in DeviceFactory.AsType; HomeSeer's FeatureFactory
        /// stores them as the feature's type information.
        /// </summary>
        public FeatureFactory AsType(Identification.EFeatureType type, int subType) { return this; }
        public FeatureFactory AddGraphic(StatusGraphic graphic) { _data.Graphics.Add(graphic); return this; }

        public FeatureFactory AddButton(double value, string label, ControlLocation location)
        {
            // The location argument is not kept, so the web front lists buttons in the order they
            // were added; in HomeSeer the ControlLocation sets the control's row, column and
            // width.
            _data.Buttons.Add(new Button { Value = value, Label = label ?? string.Empty });
            return this;
        }

        public NewFeatureData PrepareForHs() { return _data; }
    }
}

namespace HomeSeer.PluginSdk.Devices.Controls
{
    public class ControlLocation
    {
        public ControlLocation(int row, int column, int width)
        {
            Row = row;
            Column = column;
            Width = width;
        }

        public int Row { get; }
        public int Column { get; }
        public int Width { get; }
    }
}

namespace HomeSeer.PluginSdk.Devices.Identification
{
    public enum EDeviceType
    {
        Generic
    }

    public enum EFeatureType
    {
        Generic
    }
}

namespace HomeSeer.PluginSdk.Events
{
    public class EventData
    {
        public int Event_Ref { get; set; }
        public string Event_Name { get; set; } = string.Empty;
        public string GroupName { get; set; } = string.Empty;
        public DateTime Last_Triggered { get; set; }
    }

    // The action types a plug-in offers; the host makes an action of one of them for an event.
    public class ActionTypeCollection
    {
        public interface IActionTypeListener
        {
        }

        internal readonly List<Type> Types = new List<Type>();

        public void AddActionType(Type actionType)
        {
            if (actionType != null && !Types.Contains(actionType)) Types.Add(actionType);
        }
    }

    // One action of an event. A new one (empty data) draws its page in OnNewAction; the host keeps
    // the action with its page.
    public abstract class AbstractActionType
    {
        protected AbstractActionType()
        {
        }

        protected AbstractActionType(int id, int eventRef, byte[] dataIn,
            ActionTypeCollection.IActionTypeListener listener, bool logDebug = false)
        {
            Id = id;
            EventRef = eventRef;
            if (dataIn == null || dataIn.Length == 0) OnNewAction();
        }

        public int Id { get; }
        public int EventRef { get; }
        public string PageId => EventRef + "-" + Id;
        public Page ConfigPage { get; protected set; }

        protected abstract string GetName();
        protected abstract void OnNewAction();
        public abstract bool IsFullyConfigured();
        protected abstract bool OnConfigItemUpdate(AbstractView configViewChange);
        public abstract string GetPrettyString();
        public abstract bool OnRunAction();
        public abstract bool ReferencesDeviceOrFeature(int devOrFeatRef);

        internal string Name => GetName();
        internal bool Update(AbstractView change) { return OnConfigItemUpdate(change); }
    }
}
