/*
 * Expands %name% and %name:arg% tokens in text into dates and times, details of the triggering
 * event, device readings, global variables, the machine name and the plugin version, then
 * collapses %% and lets the host apply HomeSeer's own replacements. Expand runs the regex over the
 * text and hands each match to Resolve, whose switch formats dates itself and goes through
 * ITokenHost for everything else. Safe, SafeDate and DeviceLookup turn a throw or a null from the
 * host into a blank. A name Resolve does not know is left in the text exactly as written.
 * Reference lists the tokens as four-column rows, with heading rows between the groups.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace HSPI_IxneTec
{
    /// <summary>Text tokens a message, a title or a link can use: %date%, %dev:12%, %host%, %plugin%.</summary>
    internal static class MessageTokens
    {
        /// <summary>
        /// A token is a %, a name that starts with a letter and goes on with letters, digits or
        /// underscores, an optional colon and argument running up to the next %, then a closing %.
        /// So "%dev:Garage Door%" gives name "dev" and arg "Garage Door". "%%" never matches,
        /// because a letter must follow the first %. An argument cannot contain a %.
        /// </summary>
        private static readonly Regex Pattern = new Regex(
            @"%([A-Za-z][A-Za-z0-9_]*)(?::([^%]*))?%", RegexOptions.Compiled);

        /// <summary>
        /// Fills the %tokens% into text. eventRef is the event that triggered the
        /// message, or 0 when there was none - a device registering, a test from
        /// the web page - and then the event tokens come out empty rather than
        /// pointing at event 0 and reading as if they had matched.
        /// </summary>
        internal static string Expand(string text, int eventRef, ITokenHost host, DateTime now)
        {
            // A null comes back as an empty string and an empty string comes back unchanged, so
            // the %% collapse and the host replacement are skipped for both.
            if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
            string result;
            try
            {
                result = Pattern.Replace(text, m =>
                {
                    // Only the name is lowercased, so %DATE% and %Date% resolve the same way,
                    // while the argument keeps its case for format strings and device names.
                    var name = m.Groups[1].Value.ToLowerInvariant();
                    // arg is null when there is no colon and an empty string for "%custom:%". Both
                    // count as no argument wherever a case checks for one.
                    var arg = m.Groups[2].Success ? m.Groups[2].Value : null;
                    // When Resolve declines, the whole match goes back unchanged, so %foo%
                    // survives for HomeSeer's own replacement further down.
                    return Resolve(name, arg, eventRef, host, now, out var val) ? val : m.Value;
                });
            }
            catch
            {
                // If anything in the replacement throws, all the text falls back to its unexpanded
                // form, and the %% collapse and host step still run on it.
                result = text;
            }

            // %% is how a literal % sign is written; it is collapsed once the
            // tokens have been filled in.
            result = result.Replace("%%", "%");

            // HomeSeer then fills in its own tokens too, so a message may mix
            // both sorts.
            try { if (host != null) result = host.HomeSeerReplace(result) ?? result; }
            catch { }
            return result;
        }

        /// <summary>
        /// True when the token was one this module recognised - filled in, or
        /// filled with nothing. False when the name is not one of ours, so
        /// Expand leaves the text exactly as it found it.
        /// </summary>
        private static bool Resolve(string name, string arg, int eventRef, ITokenHost host,
            DateTime now, out string val)
        {
            // Starting blank means every case that returns true without setting val, such as
            // eventlast with no event or var with no name, removes the token rather than leaving
            // it in place.
            val = string.Empty;
            switch (name)
            {
                case "date": case "shortdate":
                    // No format provider is passed, so these standard formats follow the current
                    // thread's culture.
                    val = now.ToString("d"); return true;
                case "longdate":
                    val = now.ToString("D"); return true;
                case "time":
                    val = now.ToString("t"); return true;
                case "time24":
                    val = now.ToString("HH:mm"); return true;
                case "timesec":
                    val = now.ToString("T"); return true;
                case "datetime":
                    val = now.ToString("g"); return true;
                case "dayofweek": case "weekday":
                    val = now.ToString("dddd"); return true;
                case "shortday":
                    val = now.ToString("ddd"); return true;
                case "day":
                    // Day and Year go through int.ToString and are not padded, so the fifth of a
                    // month gives "5", while monthnum's "MM" pads to two digits.
                    val = now.Day.ToString(); return true;
                case "month":
                    val = now.ToString("MMMM"); return true;
                case "shortmonth":
                    val = now.ToString("MMM"); return true;
                case "monthnum":
                    val = now.ToString("MM"); return true;
                case "year":
                    val = now.Year.ToString(); return true;
                case "hour":
                    // "hh" is the 12-hour hour padded to two digits, so 13:05 gives "01" here and
                    // "13" under hour24.
                    val = now.ToString("hh"); return true;
                case "hour24":
                    val = now.ToString("HH"); return true;
                case "minute":
                    val = now.ToString("mm"); return true;
                case "second":
                    val = now.ToString("ss"); return true;
                case "ampm":
                    val = now.ToString("tt"); return true;
                case "iso":
                    // No zone or offset is written, so this is the local time exactly as now holds
                    // it.
                    val = now.ToString("yyyy-MM-ddTHH:mm:ss"); return true;
                case "timestamp":
                    // now is converted to UTC before the Unix epoch is subtracted, and the cast to
                    // long drops the fraction, so 1.9 seconds past the epoch gives "1".
                    val = ((long)(now.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds).ToString();
                    return true;
                case "custom":
                    // Without a format, custom is not recognised, and %custom% stays in the text
                    // as typed.
                    if (string.IsNullOrEmpty(arg)) return false;
                    // A format string that the DateTime formatter rejects throws, and the token
                    // then comes out blank instead of staying in the text.
                    try { val = now.ToString(arg, CultureInfo.CurrentCulture); }
                    catch { val = string.Empty; }
                    return true;
                case "event":
                    // With no host or no event (eventRef of 0 or below) the name is blank. A throw
                    // or a null from the host is blanked by Safe.
                    val = host == null || eventRef <= 0 ? string.Empty : Safe(() => host.EventName(eventRef));
                    return true;
                case "eventgroup":
                    val = host == null || eventRef <= 0 ? string.Empty : Safe(() => host.EventGroup(eventRef));
                    return true;
                case "eventref":
                    val = eventRef > 0 ? eventRef.ToString() : string.Empty;
                    return true;
                case "eventlast":
                    if (host == null || eventRef <= 0) return true;
                    var last = SafeDate(() => host.EventLastTriggered(eventRef));
                    // A missing time, or one whose year is 1900 or earlier such as a default
                    // DateTime, is shown as blank.
                    val = last.HasValue && last.Value.Year > 1900 ? last.Value.ToString("g") : string.Empty;
                    return true;
                case "dev":
                case "device":
                    // The third argument only selects which host call DeviceLookup makes. Any
                    // value other than "value" or "name" reads the status.
                    val = DeviceLookup(arg, host, "status");
                    return true;
                case "devvalue":
                case "devicevalue":
                    val = DeviceLookup(arg, host, "value");
                    return true;
                case "devname":
                case "devicename":
                    val = DeviceLookup(arg, host, "name");
                    return true;
                case "var":
                case "global":
                    // Without a host or a variable name the token is still treated as recognised
                    // and comes out blank.
                    if (host == null || string.IsNullOrEmpty(arg)) return true;
                    val = Safe(() => host.GlobalVar(arg));
                    return true;
                case "host":
                case "computer":
                    val = Safe(() => Environment.MachineName);
                    return true;
                case "plugin":
                case "version":
                    val = Safe(() => HSPI.VersionString);
                    return true;
            }
            // Names that no case lists end up here. val is blank, but Expand ignores it and keeps
            // the original match.
            return false;
        }

        /// <summary>
        /// A device, named by the reference HomeSeer has for it (19) or by its
        /// name - what it is called on the device list. Blank when we cannot
        /// reach HomeSeer or the device cannot be found.
        /// </summary>
        private static string DeviceLookup(string arg, ITokenHost host, string want)
        {
            // No host, or an argument that is only whitespace, gives a blank without calling
            // HomeSeer.
            if (host == null || string.IsNullOrWhiteSpace(arg)) return string.Empty;
            return Safe(delegate
            {
                // The argument is trimmed, so "%dev: 19 %" reads reference 19. A whole number is
                // taken as a reference, and anything else is looked up by name through RefByName.
                arg = arg.Trim();
                if (!int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out var dv))
                    dv = host.RefByName(arg);
                // Zero or a negative reference, whether parsed (say "-3") or returned when
                // RefByName finds nothing, gives a blank.
                if (dv <= 0) return string.Empty;
                switch (want)
                {
                    case "value": return host.DeviceValue(dv);
                    case "name": return host.DeviceName(dv);
                    default: return host.DeviceStatus(dv);
                }
            });
        }

        /// <summary>
        /// Turns both a null result and any exception into an empty string, so one failing lookup
        /// blanks its own token without stopping the rest of Expand.
        /// </summary>
        private static string Safe(Func<string> f)
        {
            try { return f() ?? string.Empty; } catch { return string.Empty; }
        }

        private static DateTime? SafeDate(Func<DateTime?> f)
        {
            // A throw becomes null, which the eventlast case shows as a blank.
            try { return f(); } catch { return null; }
        }

        // The list of tokens with a description, a sample and a note for each,
        // grouped under heading rows.
        internal static List<string[]> Reference()
        {
            // Each row holds the token as typed, a description, the text that sits between the
            // percent signs, and a note. Heading rows fill only the first column.
            return new List<string[]>
            {
                new[] { "Date and time", string.Empty, string.Empty, string.Empty },
                new[] { "%date%", "Today, short", "date", string.Empty },
                new[] { "%shortdate%", "Same as %date%", "shortdate", string.Empty },
                new[] { "%longdate%", "Today, written out", "longdate", string.Empty },
                new[] { "%time%", "Now, as you read a clock", "time", string.Empty },
                new[] { "%time24%", "Now, 24-hour", "time24", string.Empty },
                new[] { "%timesec%", "Now, with seconds", "timesec", string.Empty },
                new[] { "%datetime%", "Date and time together", "datetime", string.Empty },
                new[] { "%dayofweek%", "Day name", "dayofweek", "also %weekday%" },
                new[] { "%shortday%", "Day name, short", "shortday", string.Empty },
                new[] { "%day%", "Day of the month", "day", string.Empty },
                new[] { "%month%", "Month name", "month", string.Empty },
                new[] { "%shortmonth%", "Month name, short", "shortmonth", string.Empty },
                new[] { "%monthnum%", "Month number", "monthnum", string.Empty },
                new[] { "%year%", "Year", "year", string.Empty },
                new[] { "%hour%", "Hour, 12-hour", "hour", string.Empty },
                new[] { "%hour24%", "Hour, 24-hour", "hour24", string.Empty },
                new[] { "%minute%", "Minute", "minute", string.Empty },
                new[] { "%second%", "Second", "second", string.Empty },
                new[] { "%ampm%", "AM or PM", "ampm", string.Empty },
                new[] { "%iso%", "Sortable date and time", "iso", "for filenames and logs" },
                new[] { "%timestamp%", "Unix seconds", "timestamp", string.Empty },
                new[] { "%custom:FMT%", "Any date format you like", "custom:ddd HH:mm", "%custom:ddd HH:mm% and %custom:MMM d% both work" },
                new[] { "The Event", string.Empty, string.Empty, string.Empty },
                new[] { "%event%", "Name of the Event that sent this", "event", string.Empty },
                new[] { "%eventgroup%", "The group that Event is in", "eventgroup", string.Empty },
                new[] { "%eventref%", "Its reference number", "eventref", string.Empty },
                new[] { "%eventlast%", "When that Event last ran before now", "eventlast", string.Empty },
                new[] { "Devices", string.Empty, string.Empty, string.Empty },
                new[] { "%dev:REF%", "A device's status, as HomeSeer shows it", "dev:1", "%dev:Garage Door% works too" },
                new[] { "%devvalue:REF%", "Its numeric value", "devvalue:1", string.Empty },
                new[] { "%devname:REF%", "Its name", "devname:1", string.Empty },
                new[] { "Other", string.Empty, string.Empty, string.Empty },
                new[] { "%var:NAME%", "A HomeSeer global variable", "var:example", string.Empty },
                new[] { "%host%", "This computer's name", "host", string.Empty },
                new[] { "%plugin%", "IxneTec's version", "plugin", string.Empty },
                new[] { "%%", "A literal % sign", string.Empty, "only needed next to a token" }
            };
        }
    }
}
