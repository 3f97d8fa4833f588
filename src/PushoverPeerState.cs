using System.Collections.Generic;

namespace HSPI_IxneTec
{
    /// <summary>
    /// The HomeSeer-side facts a relay decision turns on, with no
    /// HomeSeer dependency.
    /// </summary>
    internal interface IPeerHost
    {
        string PluginVersion(string pluginId);

        /// <summary>A setting from the plugin's .ini, or fallback when the
        /// setting or file is absent.</summary>
        string IniSetting(string section, string key, string fallback, string fileName);

        /// <summary>Device refs owned by the given plugin.</summary>
        List<int> DeviceRefs(string pluginId);

        /// <summary>A device's address, or empty for a device without one.</summary>
        string DeviceAddress(int devRef);

        /// <summary>A device's name, empty when absent.</summary>
        string DeviceName(int devRef);
    }

    /// <summary>
    /// Lifecycle of one emergency session.
    /// </summary>
    internal enum EmergencyState
    {
        /// <summary>
        /// Idle is the enum's default value, so an unset state reads as Idle. Values follow
        /// declaration order, 0 to 4. Inserting a member shifts the values after it.
        /// </summary>
        Idle,
        Waiting,
        Acknowledged,
        Expired,
        Cancelled
    }

    /// <summary>
    /// Result of one polling pass.
    /// </summary>
    internal enum TrackerAction
    {
        /// <summary>
        /// Wait is the default value, so an unset result reads as Wait.
        /// </summary>
        Wait,
        Poll,
        Done
    }
}
