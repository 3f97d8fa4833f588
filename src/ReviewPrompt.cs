using System;
using System.Globalization;

namespace HSPI_IxneTec
{
    /// <summary>
    /// The "how is it going?" nudge.
    ///
    /// Decides whether to ask the person, once, how it is going: only if (a) it has been
    /// installed for a while, (b) it has delivered a reasonable number of notifications,
    /// (c) they have not asked not to be reminded, and (d) no "Not now" snooze is in force.
    /// </summary>
    internal static class ReviewPrompt
    {
        internal const string StorePage = "https://shop.homeseer.com/products/cc-plugins-ixnetec-software-plugin-for-hs4";

        /// <summary>Wait this long after install before asking.</summary>
        internal const int DaysBeforeAsking = 35;

        /// <summary>Wait until at least this many notifications have actually been delivered.</summary>
        internal const int SendsBeforeAsking = 5;

        /// <summary>How long "Not now" keeps the prompt away.</summary>
        internal const int SnoozeDays = 30;

        /// <summary>
        /// 'Z' is a literal suffix, not a conversion, so Stamp must be given a UTC value.
        /// </summary>
        private const string StampFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";

        internal static string Stamp(DateTime utc)
        {
            // Invariant culture keeps stamps readable by Parse whatever the host locale.
            return utc.ToString(StampFormat, CultureInfo.InvariantCulture);
        }

        internal static DateTime Parse(string stamp)
        {
            if (string.IsNullOrWhiteSpace(stamp)) return DateTime.MinValue;
            DateTime d;
            // A stamp without a zone is taken as UTC, and the result is returned as UTC. Anything
            // unparsable becomes MinValue, meaning "unknown".
            if (DateTime.TryParse(stamp, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d))
                return d;
            return DateTime.MinValue;
        }

        /// <summary>Whole days since <paramref name="installedUtc"/>; 0 if unknown or in the future.</summary>
        internal static int DaysInstalled(string installedUtc, DateTime nowUtc)
        {
            DateTime installed = Parse(installedUtc);
            // An unknown install date counts as 0 days, so IsDue stays false until a date is
            // stored.
            if (installed == DateTime.MinValue) return 0;
            double days = (nowUtc - installed).TotalDays;
            if (days < 0) return 0;
            // Truncates, so 34.9 days counts as 34.
            return (int)days;
        }

        /// <summary>
        /// Days to go before the prompt may appear - the install wait, pushed out further
        /// if "Not now" is still in force. Never negative.
        /// </summary>
        internal static int DaysRemaining(string installedUtc, string snoozeUntilUtc, DateTime nowUtc)
        {
            // For example, installed 10 days ago gives 25 to go. A snooze ending in 40.2 days
            // rounds up to 41 and replaces the 25, because the larger wait wins.
            int fromInstall = DaysBeforeAsking - DaysInstalled(installedUtc, nowUtc);
            if (fromInstall < 0) fromInstall = 0;

            DateTime snoozedTo = Parse(snoozeUntilUtc);
            if (snoozedTo != DateTime.MinValue && snoozedTo > nowUtc)
            {
                int snooze = (int)Math.Ceiling((snoozedTo - nowUtc).TotalDays);
                if (snooze > fromInstall) return snooze;
            }
            return fromInstall;
        }

        /// <summary>True when the prompt should be shown now.</summary>
        internal static bool IsDue(string installedUtc, bool dismissed, string snoozeUntilUtc, int sendsSoFar, DateTime nowUtc)
        {
            // Explain checks the same conditions in the same order, so its wording agrees with
            // this result.
            if (dismissed) return false;
            if (sendsSoFar < SendsBeforeAsking) return false;
            if (DaysInstalled(installedUtc, nowUtc) < DaysBeforeAsking) return false;
            DateTime snoozedTo = Parse(snoozeUntilUtc);
            if (snoozedTo != DateTime.MinValue && snoozedTo > nowUtc) return false;
            return true;
        }

        /// <summary>Explain, in plain English, why the prompt is or is not showing.</summary>
        internal static string Explain(string installedUtc, bool dismissed, string snoozeUntilUtc, int sendsSoFar, DateTime nowUtc)
        {
            if (dismissed) return "You have asked not to be reminded. Nothing will pop up.";

            int installDays = DaysInstalled(installedUtc, nowUtc);
            if (sendsSoFar < SendsBeforeAsking)
                return "Nothing will pop up until IxneTec has actually sent a few notifications - "
                     + sendsSoFar + " of " + SendsBeforeAsking + " so far.";

            int remaining = DaysRemaining(installedUtc, snoozeUntilUtc, nowUtc);
            if (remaining > 0)
                return "Installed " + installDays + " day" + (installDays == 1 ? "" : "s") + " ago. "
                     + "You will be asked once, in " + remaining + " day" + (remaining == 1 ? "" : "s") + ".";

            // Reached only when remaining is 0, which is exactly when IsDue returns true.
            return "You may be asked once, next time you open a IxneTec page.";
        }
    }
}
