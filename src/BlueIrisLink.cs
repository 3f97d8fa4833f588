using System;
using System.Collections.Generic;

namespace HSPI_IxneTec
{
    // Reads what CC-BlueIris has already worked out: its devices under the device interface
    // "CCBlueIris", and the server address and log-in it keeps in CCBlueIris.ini under
    // [config]. Everything is asked through the host; CCBlueIris.dll is never loaded.
    internal static class BlueIrisLink
    {
        internal const string PluginId = "CCBlueIris";
        internal const string IniFile = "CCBlueIris.ini";
        internal const string IniSection = "config";
        internal const string KeyUrl = "ccbi-bi-url";
        internal const string KeyUser = "ccbi-bi-user";
        internal const string KeyPass = "ccbi-bi-pass";

        // Camera devices have addresses starting with this prefix.
        // CCBI:__TRIGGERS__ and CCBI:__SYSTEM__ are also devices but are not cameras and have
        // no picture.
        private const string AddrPrefix = "CCBI:";
        private const string NamePrefix = "Blue Iris: ";
        private static readonly string[] NotCameras = { "CCBI:__TRIGGERS__", "CCBI:__SYSTEM__" };

        internal sealed class Camera
        {
            public string ShortName;   // the bit the image/<ShortName> URL uses
            public string Label;       // human label, without the "Blue Iris: " name prefix
            public string Url;         // full image/ URL, when the server address is known
            public int DeviceRef;
        }

        internal sealed class Report
        {
            public bool Installed;     // CC-BlueIris is installed and active
            public bool HasPassword;
            public string Version = string.Empty;
            public string BaseUrl = string.Empty;
            public string Username = string.Empty;
            public List<Camera> Cameras = new List<Camera>();
            public string Note = string.Empty;   // why the list is empty, if it is
        }

        /// <summary>
        /// Never throws and never returns null. Installed stays false when there is no host or the
        /// version is empty. An exception puts its message in Note and keeps the cameras gathered
        /// so far, unsorted.
        /// </summary>
        internal static Report Scan(IPeerHost host)
        {
            Report r = new Report();
            if (host == null) return r;
            try
            {
                r.Version = (host.PluginVersion(PluginId) ?? string.Empty).Trim();
                r.Installed = r.Version.Length > 0;
                if (!r.Installed) return r;

                r.BaseUrl = (host.IniSetting(IniSection, KeyUrl, string.Empty, IniFile) ?? string.Empty).Trim().TrimEnd('/');
                r.Username = (host.IniSetting(IniSection, KeyUser, string.Empty, IniFile) ?? string.Empty).Trim();
                // Only whether a password is set is kept; the value itself never goes into the
                // Report.
                r.HasPassword = (host.IniSetting(IniSection, KeyPass, string.Empty, IniFile) ?? string.Empty).Length > 0;

                foreach (int devRef in host.DeviceRefs(PluginId))
                {
                    string addr = (host.DeviceAddress(devRef) ?? string.Empty).Trim();
                    // The match ignores case, so "ccbi:Front" counts as a camera too.
                    if (!addr.StartsWith(AddrPrefix, StringComparison.OrdinalIgnoreCase)) continue;

                    bool skip = false;
                    foreach (string s in NotCameras)
                    {
                        if (string.Equals(addr, s, StringComparison.OrdinalIgnoreCase)) { skip = true; break; }
                    }
                    if (skip) continue;

                    string name = (host.DeviceName(devRef) ?? string.Empty).Trim();
                    // The address tail is the camera's short name, the bit /image/ takes.
                    string shortName = addr.Substring(AddrPrefix.Length).Trim();
                    // For the label the name minus its prefix is preferred, and the short name is
                    // the fallback. "Blue Iris: Front Door" gives "Front Door"; a plain name with
                    // address "CCBI:Drive" gives "Drive".
                    string label = name.StartsWith(NamePrefix, StringComparison.OrdinalIgnoreCase)
                        ? name.Substring(NamePrefix.Length).Trim()
                        : shortName;
                    // A device whose short name or label comes out empty has nothing to put after
                    // /image/ or to show, so it is dropped.
                    if (shortName.Length == 0 || label.Length == 0) continue;

                    // Url stays empty when no server address is known.
                    r.Cameras.Add(new Camera
                    {
                        ShortName = shortName,
                        Label = label,
                        DeviceRef = devRef,
                        Url = SnapshotUrl(r.BaseUrl, shortName)
                    });
                }

                // Sorted by label, ignoring case, so the page lists the cameras in a steady order.
                r.Cameras.Sort(delegate(Camera a, Camera b)
                {
                    return string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase);
                });

                // Having no cameras takes precedence over a missing address, and Note stays empty
                // when neither applies.
                if (r.Cameras.Count == 0)
                {
                    r.Note = "CC-BlueIris is running but has not created any camera devices yet.";
                }
                else if (r.BaseUrl.Length == 0)
                {
                    r.Note = "CC-BlueIris has no Blue Iris server address set, so the snapshot addresses cannot be worked out. Fill it in below and they will be built for you.";
                }
            }
            catch (Exception ex)
            {
                r.Note = ex.Message;
            }
            return r;
        }

        // image/<ShortName> is the camera's own still frame. A server address without a
        // protocol is taken as http.
        internal static string SnapshotUrl(string baseUrl, string shortName)
        {
            string b = (baseUrl ?? string.Empty).Trim().TrimEnd('/');
            string s = (shortName ?? string.Empty).Trim();
            if (b.Length == 0 || s.Length == 0) return string.Empty;
            if (b.IndexOf("://", StringComparison.Ordinal) < 0) b = "http://" + b;
            return b + "/image/" + s;
        }

        // True if any existing image source already points at this camera, so the one button
        // does not keep adding the same picture. Matches on the /image/<short> tail, ignoring a
        // query, a fragment or a trailing "/".
        internal static bool AlreadyHave(IEnumerable<ImageSource> sources, string shortName)
        {
            if (sources == null || string.IsNullOrWhiteSpace(shortName)) return false;
            // The "/image/" in the tail keeps "Front" from matching ".../image/BackFront".
            string tail = "/image/" + shortName.Trim();
            foreach (ImageSource s in sources)
            {
                if (s == null || string.IsNullOrEmpty(s.Url)) continue;
                string u = s.Url;
                int q = u.IndexOfAny(new char[] { '?', '#' });
                if (q >= 0) u = u.Substring(0, q);
                u = u.TrimEnd('/');
                if (u.EndsWith(tail, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }
}
