using System;

namespace HSPI_IxneTec
{
    /// <summary>
    /// The lifecycle of one emergency, kept free of SDK, UI and network.
    ///
    /// The Pushover emergency can require an acknowledgement, so its receipt is checked
    /// for a while, until someone answers or it runs out.
    /// </summary>
    internal class EmergencyTracker
    {
        /// <summary>
        /// A hard limit counted from StartedUtc that applies whatever the receipt says about
        /// expiry.
        /// </summary>
        internal readonly static TimeSpan GiveUpAfter = TimeSpan.FromHours(4);
        internal const int MinIntervalSeconds = 5;   // do not poll any harder than this
        internal const int DefaultIntervalSeconds = 15;
        private readonly int _intervalSeconds;
        internal const int MaxConsecutiveErrors = 20;
        internal readonly static TimeSpan GraceAfterExpiry = TimeSpan.FromSeconds(30);

        internal EmergencyTracker(string receipt, string title, DateTime startedUtc, int intervalSeconds)
        {
            // A receipt of only whitespace becomes empty, and Next then returns Done at once.
            Receipt = (receipt ?? string.Empty).Trim();
            Title = title ?? string.Empty;
            SourceEventName = string.Empty;
            AckEvent = string.Empty;
            ExpireEvent = string.Empty;
            StartedUtc = startedUtc;
            State = EmergencyState.Waiting;
            AcknowledgedBy = string.Empty;
            LastError = string.Empty;
            // The interval is clamped: 0 or negative gives 15, 1 to 4 gives 5, and anything from 5
            // up is kept. For example, 0 → 15, 3 → 5, 30 → 30.
            _intervalSeconds = intervalSeconds < MinIntervalSeconds
                                   ? (intervalSeconds <= 0 ? DefaultIntervalSeconds : MinIntervalSeconds)
                                   : intervalSeconds;
        }

        internal string Receipt { get; private set; }
        internal string Title { get; private set; }
        /// <summary>The HomeSeer event that sent the alert. Never re-run on a later state change, or an
        /// acknowledgement would run the same event again.</summary>
        internal int SourceEventRef { get; set; }
        internal string SourceEventName { get; set; }
        /// <summary>Events to run on acknowledgement / expiry; empty for none.</summary>
        internal string AckEvent { get; set; }
        internal string ExpireEvent { get; set; }

        internal DateTime StartedUtc { get; private set; }
        internal EmergencyState State { get; private set; }
        internal string AcknowledgedBy { get; private set; }
        internal DateTime? AcknowledgedAtUtc { get; private set; }

        /// <summary>When Pushover will stop retrying on its own. Comes from the receipt, not from us.</summary>
        internal DateTime? ExpiresAtUtc { get; private set; }

        internal DateTime? LastPolledUtc { get; private set; }
        internal int Polls { get; private set; }
        internal int IntervalSeconds { get { return _intervalSeconds; } }
        internal int ConsecutiveErrors { get; private set; }
        internal string LastError { get; private set; }

        /// <summary>True once the emergency is over one way or another.</summary>
        internal bool Finished
        {
            get { return State == EmergencyState.Acknowledged
                      || State == EmergencyState.Expired
                      || State == EmergencyState.Cancelled; }
        }

        /// <summary>What to do next, given the time now.</summary>
        internal TrackerAction Next(DateTime nowUtc)
        {
            if (Finished) return TrackerAction.Done;
            // No receipt was returned (rate limit reached, malformed reply, ...). Polling would
            // do nothing but count as an error.
            if (string.IsNullOrEmpty(Receipt)) return TrackerAction.Done;
            // Each Done check comes before the timing checks, so a tracker that should stop never
            // polls again.
            if (ConsecutiveErrors >= MaxConsecutiveErrors) return TrackerAction.Done;
            if (nowUtc - StartedUtc >= GiveUpAfter) return TrackerAction.Done;

            // Once Pushover says it has expired, allow a little time for a 'cancelled'
            // that may have raced it, then stop.
            if (ExpiresAtUtc.HasValue && nowUtc > ExpiresAtUtc.Value + GraceAfterExpiry)
                return TrackerAction.Done;

            if (!LastPolledUtc.HasValue) return TrackerAction.Poll;
            var since = nowUtc - LastPolledUtc.Value;
            // The clock went backwards since the last poll. Polling now avoids waiting for the gap
            // to close.
            if (since < TimeSpan.Zero) return TrackerAction.Poll;
            return since.TotalSeconds >= _intervalSeconds ? TrackerAction.Poll : TrackerAction.Wait;
        }

        /// <summary>Record a poll that succeeded. Returns true if the state changed.</summary>
        internal bool Apply(PushoverClient.Receipt r, DateTime nowUtc)
        {
            // The time and count are recorded even for a null receipt, so pacing still holds. A
            // null receipt neither clears nor adds to the error count.
            LastPolledUtc = nowUtc;
            Polls++;

            if (r == null) return false;

            ConsecutiveErrors = 0;
            LastError = string.Empty;

            // The time is converted to UTC so it compares with the UTC times passed to Next.
            if (r.ExpiresAt.HasValue) ExpiresAtUtc = r.ExpiresAt.Value.ToUniversalTime();

            // Acknowledged is checked before Expired, so a receipt that reports both counts as
            // acknowledged.
            if (r.Acknowledged)
            {
                AcknowledgedBy = Describe(r);
                // If Pushover gives no acknowledgement time, the time of this poll is used.
                AcknowledgedAtUtc = r.AcknowledgedAt.HasValue ? r.AcknowledgedAt.Value.ToUniversalTime() : nowUtc;
                return SetState(EmergencyState.Acknowledged);
            }
            if (r.Expired)
                return SetState(EmergencyState.Expired);

            return false;
        }

        /// <summary>Record a poll that failed. Returns true if the tracker should give up.</summary>
        internal bool Failed(string error, DateTime nowUtc)
        {
            LastPolledUtc = nowUtc;
            Polls++;
            ConsecutiveErrors++;
            LastError = error ?? string.Empty;
            // This returns true on the 20th failure in a row, the same limit Next uses to return
            // Done.
            return ConsecutiveErrors >= MaxConsecutiveErrors;
        }

        internal bool Cancel()
        {
            return SetState(EmergencyState.Cancelled);
        }

        /// <summary>Acknowledged somewhere HomeSeer can see (its own web page, a device) rather than by answering Pushover.</summary>
        internal bool AcknowledgeHere(string who, DateTime nowUtc)
        {
            AcknowledgedBy = string.IsNullOrWhiteSpace(who) ? "HomeSeer" : who.Trim();
            AcknowledgedAtUtc = nowUtc;
            return SetState(EmergencyState.Acknowledged);
        }

        private bool SetState(EmergencyState s)
        {
            // Returns false when the state is unchanged, so callers publish and run follow-ups
            // only once per transition.
            if (State == s) return false;
            State = s;
            return true;
        }

        /// <summary>Names the person and the device when both are known.</summary>
        private static string Describe(PushoverClient.Receipt r)
        {
            var person = (r.By ?? string.Empty).Trim();
            var dev = (r.ByDevice ?? string.Empty).Trim();
            if (person.Length > 0 && dev.Length > 0) return person + " (" + dev + ")";
            if (dev.Length > 0) return dev;
            if (person.Length > 0) return person;
            // Used when Pushover names neither a person nor a device.
            return "acknowledged";
        }

        /// <summary>Which follow-up event to run for a finished emergency ('' = none).</summary>
        internal string FollowUpFor(EmergencyState s)
        {
            // Waiting and Cancelled have no follow-up event.
            if (s == EmergencyState.Acknowledged) return AckEvent ?? string.Empty;
            if (s == EmergencyState.Expired) return ExpireEvent ?? string.Empty;
            return string.Empty;
        }

        internal static string Describe(EmergencyState s)
        {
            switch (s)
            {
                case EmergencyState.Waiting:      return "Waiting for acknowledgement";
                case EmergencyState.Acknowledged: return "Acknowledged";
                case EmergencyState.Expired:      return "Expired - nobody answered";
                case EmergencyState.Cancelled:    return "Cancelled";
                default:                          return "Idle";
            }
        }
    }
}
