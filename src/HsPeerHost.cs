using System;
using System.Collections.Generic;
using HomeSeer.PluginSdk;
using HomeSeer.PluginSdk.Devices;

namespace HSPI_IxneTec
{
    // Asks the HomeSeer host about a peer plug-in: its version, its ini settings and its
    // devices. Every question is guarded, so a host that cannot answer gives an empty reply.
    internal sealed class HsPeerHost : IPeerHost
    {
        private readonly IHsController _hs;

        internal HsPeerHost(IHsController hs)
        {
            _hs = hs;
        }

        public string PluginVersion(string pluginId)
        {
            // A null version comes back empty, which Scan reads as the peer not being installed.
            try { return _hs.GetPluginVersionById(pluginId) ?? string.Empty; }
            catch { return string.Empty; }
        }

        public string IniSetting(string section, string key, string fallback, string fileName)
        {
            // The fallback is returned both when the host answers null and when the call throws.
            try { return _hs.GetINISetting(section, key, fallback, fileName) ?? fallback; }
            catch { return fallback; }
        }

        public List<int> DeviceRefs(string pluginId)
        {
            // A fresh empty list on failure lets callers enumerate without a null check.
            try { return _hs.GetRefsByInterface(pluginId, true) ?? new List<int>(); }
            catch { return new List<int>(); }
        }

        public string DeviceAddress(int devRef)
        {
            // Convert.ToString turns a null property into an empty string.
            try { return Convert.ToString(_hs.GetPropertyByRef(devRef, EProperty.Address)) ?? string.Empty; }
            catch { return string.Empty; }
        }

        public string DeviceName(int devRef)
        {
            try { return Convert.ToString(_hs.GetPropertyByRef(devRef, EProperty.Name)) ?? string.Empty; }
            catch { return string.Empty; }
        }
    }
}
