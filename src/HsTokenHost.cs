/*
 * Answers token lookups for events, devices and global variables by calling the HomeSeer
 * controller passed in at construction. Each public method first checks for a missing controller
 * and for a non-positive ref or blank name. Its SDK calls are wrapped in try/catch, so a failure
 * comes back as empty text, null or 0 instead of an exception. Device status falls back from the
 * status string to the status text to a formatted numeric value. Name lookup scans every ref
 * twice, and the private Prop helper supplies the property reads for both of these paths.
 */
using System;
using System.Collections.Generic;
using HomeSeer.PluginSdk;
using HomeSeer.PluginSdk.Devices;
using HomeSeer.PluginSdk.Events;

namespace HSPI_IxneTec
{
    /// <summary>
    /// HomeSeer 4 <see cref="ITokenHost"/>: event, device, and global‑variable
    /// tokens from HomeSeer via the plugin SDK. A bad ref or a missing
    /// property returns empty rather than throwing.
    /// </summary>
    internal class HsTokenHost : ITokenHost
    {
        /// <summary>
        /// This may be null; every public method then returns its empty result without touching it.
        /// </summary>
        private readonly IHsController _hs;

        internal HsTokenHost(IHsController hs)
        {
            _hs = hs;
        }

        public string EventName(int eventRef)
        {
            if (_hs == null || eventRef <= 0)
                return string.Empty;
            try
            {
                return _hs.GetEventNameByRef(eventRef) ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        public string EventGroup(int eventRef)
        {
            if (_hs == null || eventRef <= 0)
                return string.Empty;
            try
            {
                EventData e = _hs.GetEventByRef(eventRef);
                // If GetEventByRef returns null for an unknown ref, reading GroupName throws and
                // the catch turns that into empty.
                return e.GroupName ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        public DateTime? EventLastTriggered(int eventRef)
        {
            if (_hs == null || eventRef <= 0)
                return null;
            try
            {
                EventData e = _hs.GetEventByRef(eventRef);
                return e.Last_Triggered;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns 0 for no match, which no valid ref can equal. The first hit in GetAllRefs order
        /// wins, so duplicate names resolve to whichever ref is listed first.
        /// </summary>
        public int RefByName(string name)
        {
            if (_hs == null || string.IsNullOrWhiteSpace(name))
                return 0;
            try
            {
                List<int> all = _hs.GetAllRefs();
                if (all == null)
                    return 0;

                // Exact feature/device name first.
                foreach (int r in all)
                {
                    try
                    {
                        // The try around each ref keeps one unreadable ref from ending the whole
                        // scan.
                        string n = _hs.GetNameByRef(r);
                        if (string.Equals(n, name, StringComparison.OrdinalIgnoreCase))
                            return r;
                    }
                    catch { }
                }

                // Fall back to a full location/name label match.
                foreach (int r in all)
                {
                    try
                    {
                        string fname = _hs.GetNameByRef(r) ?? string.Empty;
                        string floc = Prop(r, EProperty.Location);
                        string floc2 = Prop(r, EProperty.Location2);
                        // Two label forms match. With Location2 "Upstairs", Location "Hall" and
                        // name "Light", both "Upstairs Hall Light" and "Hall Light" resolve. Trim
                        // removes the spaces left over when a location is empty.
                        if (string.Equals((floc2 + " " + floc + " " + fname).Trim(), name, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals((floc + " " + fname).Trim(), name, StringComparison.OrdinalIgnoreCase))
                            return r;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            // Also reached when GetAllRefs itself throws.
            return 0;
        }

        public string DeviceName(int devRef)
        {
            if (_hs == null || devRef <= 0)
                return string.Empty;
            try
            {
                return _hs.GetNameByRef(devRef) ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        public string DeviceStatus(int devRef)
        {
            if (_hs == null || devRef <= 0)
                return string.Empty;

            // Try the status properties before the numeric value.
            string s = Prop(devRef, EProperty.StatusString);
            if (!string.IsNullOrWhiteSpace(s))
                return s;
            s = Prop(devRef, EProperty.StatusText);
            if (!string.IsNullOrWhiteSpace(s))
                return s;

            // The numeric fallback may itself be empty, so a device with no readable status or
            // value yields empty.
            return DeviceValue(devRef);
        }

        public string DeviceValue(int devRef)
        {
            if (_hs == null || devRef <= 0)
                return string.Empty;
            try
            {
                object o = _hs.GetPropertyByRef(devRef, EProperty.Value);
                if (o == null)
                    return string.Empty;
                double d = Convert.ToDouble(o);
                // Whole values below 1e15 in magnitude print without decimals, so 100.0 gives
                // "100". The bound keeps the cast to long in range. Other values round to at most
                // two places, so 3.14159 gives "3.14" and 2.5 gives "2.5".
                return d == Math.Floor(d) && Math.Abs(d) < 1e15
                    ? ((long)d).ToString()
                    : d.ToString("0.##");
            }
            catch
            {
                return string.Empty;
            }
        }

        public string GlobalVar(string name)
        {
            if (_hs == null || string.IsNullOrWhiteSpace(name))
                return string.Empty;
            try
            {
                // The name is trimmed before lookup, so " Mode " reads the variable "Mode".
                object o = _hs.GetVar(name.Trim());
                return o == null ? string.Empty : o.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        public string HomeSeerReplace(string text)
        {
            // Null text becomes empty, while empty text is returned as is without calling the
            // controller.
            if (_hs == null || string.IsNullOrEmpty(text))
                return text ?? string.Empty;
            try
            {
                // If the controller returns null or throws, the input text comes back unchanged.
                return _hs.ReplaceVariables(text) ?? text;
            }
            catch
            {
                return text;
            }
        }

        /// <summary>
        /// A property the device does not expose throws inside GetPropertyByRef;
        /// that and a null value both read as empty.
        /// </summary>
        private string Prop(int devRef, EProperty p)
        {
            try
            {
                // No null check on _hs here; both callers have already returned when it is null.
                object o = _hs.GetPropertyByRef(devRef, p);
                return o == null ? string.Empty : o.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
