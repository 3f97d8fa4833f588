using System;
using HomeSeer.PluginSdk;
using HomeSeer.PluginSdk.Devices;
using HomeSeer.PluginSdk.Devices.Controls;
using Ids = HomeSeer.PluginSdk.Devices.Identification;

namespace HSPI_IxneTec
{
    /// <summary>
    /// The device that reports on an emergency: one device with a status feature, an
    /// "Acknowledged by" feature and a "Sent by" feature.
    /// </summary>
    internal class EmergencyDevice
    {
        /// <summary>
        /// Find looks the features up by these addresses. Changing one makes existing installs miss
        /// their device and create a second one.
        /// </summary>
        internal const string DeviceAddress = "CCP:EMERGENCY";
        internal const string StateAddress  = "CCP:EMERGENCY:STATE";
        internal const string WhoAddress    = "CCP:EMERGENCY:WHO";
        internal const string FromAddress   = "CCP:EMERGENCY:FROM";

        private readonly IHsController _hs;
        private readonly string _pluginId;
        private readonly Action<string> _log;

        internal EmergencyDevice(IHsController hs, string pluginId, Action<string> log)
        {
            _hs = hs; _pluginId = pluginId; _log = log ?? (s => {});
        }

        internal int StateRef { get; private set; }
        internal int WhoRef   { get; private set; }
        internal int FromRef  { get; private set; }

        /// <summary>
        /// Creates the device if it doesn't exist. Returns true if it is there now. Safe to
        /// treat a false as "this install can't do it" - the rest of the plug-in keeps working.
        /// </summary>
        internal bool Ensure()
        {
            if (_hs == null) return false;
            try
            {
                // Set calls Ensure on every update, so an existing device is reused rather than
                // created again each time.
                if (Find()) return true;
                return Create();
            }
            catch (Exception ex)
            {
                _log("Emergency device: " + ex.Message);
                return false;
            }
        }

        private bool Find()
        {
            try
            {
                var s = _hs.GetFeatureByAddress(StateAddress);
                var w = _hs.GetFeatureByAddress(WhoAddress);
                // Only the status and "Acknowledged by" features are required. A device without
                // "Sent by" is still accepted, FromRef stays 0, and Set skips that field.
                if (s != null && w != null)
                {
                    StateRef = s.Ref; WhoRef = w.Ref;
                    try { var f = _hs.GetFeatureByAddress(FromAddress); if (f != null) FromRef = f.Ref; } catch { }
                    return true;
                }
            }
            catch { /* not there yet */ }
            return false;
        }

        private bool Create()
        {
            // Named statuses and graphics so HomeSeer draws a sensible control page.
            var device = DeviceFactory.CreateDevice(_pluginId)
                                .WithName("IxneTec Emergency")
                                .WithAddress(DeviceAddress)
                                .WithLocation("IxneTec")
                                .AsType(Ids.EDeviceType.Generic, 0);

            int devRef = _hs.CreateDevice(device.PrepareForHs());
            // A ref of 0 or below means HomeSeer refused the device, so no features are created
            // under it.
            if (devRef <= 0)
            {
                _log("Emergency device: HomeSeer would not create the device.");
                return false;
            }

            var state = FeatureFactory.CreateFeature(_pluginId, devRef)
                              .WithName("Status")
                              .WithAddress(StateAddress)
                              .WithDefaultValue(0.0)
                              .AsType(Ids.EFeatureType.Generic, 0);
            // One graphic per EmergencyState, keyed by the enum cast to double. This matches the
            // value Set writes, so every state shows its own picture and text.
            foreach (EmergencyState s in Enum.GetValues(typeof(EmergencyState)))
                state = state.AddGraphic(new StatusGraphic(GraphicFor(s), (double)s, EmergencyTracker.Describe(s)));
            // The button writes Acknowledged's value to this status feature, the same feature
            // IsStateRef checks.
            state = state.AddButton((double)EmergencyState.Acknowledged, "Acknowledge", new ControlLocation(1, 1, 1));
            StateRef = _hs.CreateFeatureForDevice(state.PrepareForHs());

            var who = FeatureFactory.CreateFeature(_pluginId, devRef)
                              .WithName("Acknowledged by")
                              .WithAddress(WhoAddress)
                              .WithDefaultValue(0.0)
                              .AsType(Ids.EFeatureType.Generic, 0);
            WhoRef = _hs.CreateFeatureForDevice(who.PrepareForHs());

            var from = FeatureFactory.CreateFeature(_pluginId, devRef)
                              .WithName("Sent by")
                              .WithAddress(FromAddress)
                              .WithDefaultValue(0.0)
                              .AsType(Ids.EFeatureType.Generic, 0);
            FromRef = _hs.CreateFeatureForDevice(from.PrepareForHs());

            _log("Created the IxneTec Emergency device (status feature ref " + StateRef + ").");
            // Success depends only on the status feature. The other two refs may still be 0 and
            // are skipped by Set.
            return StateRef > 0;
        }

        private static string GraphicFor(EmergencyState s)
        {
            switch (s)
            {
                case EmergencyState.Waiting:      return "/images/HomeSeer/status/alarm.png";
                case EmergencyState.Acknowledged: return "/images/HomeSeer/status/ok.png";
                case EmergencyState.Expired:      return "/images/HomeSeer/status/alarm.png";
                case EmergencyState.Cancelled:    return "/images/HomeSeer/status/off.png";
                default:                          return "/images/HomeSeer/status/clear.png";
            }
        }

        internal void Set(EmergencyState s, string who)
        {
            Set(s, who, null);
        }

        /// <summary>
        /// sentBy may be null to leave "Sent by" untouched when only the state is changing.
        /// </summary>
        internal void Set(EmergencyState s, string who, string sentBy)
        {
            try
            {
                if (!Ensure()) return;
                // The text fields are written before the state value, so they already match when
                // the status changes.
                if (FromRef > 0 && sentBy != null)
                    _hs.UpdateFeatureValueStringByRef(FromRef, sentBy);
                if (WhoRef > 0)
                    _hs.UpdateFeatureValueStringByRef(WhoRef, string.IsNullOrEmpty(who) ? string.Empty : who);
                if (StateRef > 0)
                    _hs.UpdateFeatureValueByRef(StateRef, (double)s);
            }
            catch (Exception ex) { _log("Emergency device: " + ex.Message); }
        }

        /// <summary>
        /// True when a value change came from our own status feature.
        /// </summary>
        internal bool IsStateRef(int featRef)
        {
            // StateRef is 0 until Ensure succeeds, so the > 0 test keeps a ref of 0 from ever
            // matching.
            return featRef > 0 && featRef == StateRef;
        }
    }
}
