using System;
using System.Threading;

namespace HSPI_IxneTec
{
    /// <summary>
    /// Holds the receipt of the one emergency we are following and polls Pushover until
    /// it is acknowledged, expires, or we give up.
    /// </summary>
    internal class EmergencyWatcher
    {
        /// <summary>
        /// Guards _current and _thread, which callers and the watch thread both reach.
        /// </summary>
        private readonly object _lock = new object();
        private EmergencyTracker _current;
        private Thread _thread;
        private volatile bool _stop;

        private readonly Func<string> _appToken;
        private readonly Func<int> _interval;
        private readonly Action<EmergencyState, string, string> _publish;
        private readonly Action<string> _log;
        private readonly Action<string, string> _runEvent;

        internal EmergencyWatcher(Func<string> appToken, Func<int> interval,
                                  Action<EmergencyState, string, string> publish, Action<string> log,
                                  Action<string, string> runEvent = null)
        {
            _appToken = appToken;
            _interval = interval;
            _publish = publish;
            _log = log ?? (s => {});
            _runEvent = runEvent;
        }

        internal EmergencyTracker Current
        {
            get { lock (_lock) { return _current; } }
        }

        internal void Track(string receipt, string title)
        {
            Track(receipt, title, 0, string.Empty, string.Empty, string.Empty);
        }

        internal void Track(string receipt, string title, int sourceEventRef, string sourceEventName,
                            string ackEvent, string expireEvent)
        {
            // A blank receipt is ignored, and any emergency already being followed carries on.
            if (string.IsNullOrWhiteSpace(receipt)) return;
            EmergencyTracker previous = null, current;
            lock (_lock)
            {
                // Only one emergency is followed at a time. An unfinished one is marked cancelled
                // before it is replaced.
                if (_current != null && !_current.Finished)
                {
                    _current.Cancel();
                    previous = _current;
                    _log("Emergency superseded by a newer one.");
                }
                int intervalSeconds;
                // If the interval callback throws, the default interval is used rather than the
                // new emergency being lost.
                try { intervalSeconds = _interval(); } catch { intervalSeconds = EmergencyTracker.DefaultIntervalSeconds; }
                _current = new EmergencyTracker(receipt, title, DateTime.UtcNow, intervalSeconds)
                               { SourceEventRef = sourceEventRef,
                                 SourceEventName = sourceEventName ?? string.Empty,
                                 AckEvent = ackEvent ?? string.Empty,
                                 ExpireEvent = expireEvent ?? string.Empty };
                current = _current;
            }
            // Publishing happens outside the lock. Cancelled goes first so the device ends up
            // showing Waiting for the new alert.
            if (previous != null) Publish(EmergencyState.Cancelled, string.Empty, previous);
            Publish(EmergencyState.Waiting, string.Empty, current);
            // If the watch thread is already running, it is kept and picks up the new _current on
            // its next pass.
            Start();
        }

        internal void Cancelled()
        {
            EmergencyTracker t;
            lock (_lock) { t = _current; if (t != null) t.Cancel(); }
            Publish(EmergencyState.Cancelled, string.Empty, t);
        }

        private void RunFollowUp(EmergencyTracker t, EmergencyState state)
        {
            // runEvent is optional. Without it, follow-ups are skipped.
            if (t == null || _runEvent == null) return;
            var evt = t.FollowUpFor(state);
            if (string.IsNullOrWhiteSpace(evt)) return;

            // Never re-run the event that sent the alert: HomeSeer would deliver it again and this
            // plug-in would start another emergency.
            if (!string.IsNullOrWhiteSpace(t.SourceEventName)
                && string.Equals(evt.Trim(), t.SourceEventName.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                _log("Refused to run \"" + evt + "\" on " + EmergencyTracker.Describe(state).ToLowerInvariant()
                       + ": it is the event that sent this alert, so running it would start a loop.");
                return;
            }

            try { _runEvent(evt, "because the emergency was " + EmergencyTracker.Describe(state).ToLowerInvariant()); }
            catch (Exception ex) { _log("Follow-up event failed: " + ex.Message); }
        }

        internal void AcknowledgedHere(string who)
        {
            string receipt = null;
            EmergencyTracker t;
            lock (_lock)
            {
                // The receipt is taken only while the emergency is unfinished, so a finished one
                // sends no cancel request and runs no follow-up. The network call below runs
                // outside the lock.
                t = _current;
                if (t != null && !t.Finished) receipt = t.Receipt;
                if (t != null) t.AcknowledgeHere(who, DateTime.UtcNow);
            }
            // An acknowledgement on HomeSeer's side does not reach Pushover, so its retries
            // are cancelled explicitly.
            if (!string.IsNullOrEmpty(receipt))
            {
                try
                {
                    string cancelErr;
                    if (!PushoverClient.CancelEmergency(_appToken(), receipt, out cancelErr))
                        if (!string.IsNullOrEmpty(cancelErr)) _log("Could not stop the Pushover retries: " + cancelErr);
                }
                catch (Exception ex) { _log("Could not stop the Pushover retries: " + ex.Message); }
            }
            // The device is updated even when no emergency is being tracked.
            Publish(EmergencyState.Acknowledged, string.IsNullOrEmpty(who) ? "HomeSeer" : who, t);
            if (!string.IsNullOrEmpty(receipt)) RunFollowUp(t, EmergencyState.Acknowledged);
        }

        internal void Stop()
        {
            _stop = true;
            var t = _thread;
            if (t != null)
            {
                // Waits up to 2 s. The thread is a background thread, so it does not hold the
                // process open.
                try { t.Join(2000); } catch { }
            }
        }

        private void Start()
        {
            lock (_lock)
            {
                // At most one watch thread runs at a time.
                if (_thread != null && _thread.IsAlive) return;
                // _stop is reset so Start works again after an earlier Stop.
                _stop = false;
                _thread = new Thread(Loop);
                _thread.IsBackground = true;
                _thread.Name = "IxneTec emergency watch";
                _thread.Start();
            }
        }

        private void Loop()
        {
            try
            {
                while (!_stop)
                {
                    EmergencyTracker t;
                    lock (_lock) { t = _current; }
                    // Nothing to follow, so the thread ends. The next Track starts a new one.
                    if (t == null) return;

                    DateTime now = DateTime.UtcNow;
                    TrackerAction action = t.Next(now);

                    if (action == TrackerAction.Done)
                    {
                        // This is logged only when the watch gave up after repeated errors, not on
                        // a normal finish.
                        if (!t.Finished && t.ConsecutiveErrors >= EmergencyTracker.MaxConsecutiveErrors)
                            _log("Gave up asking Pushover about the emergency: " + t.LastError);
                        // A Track since t was read has put a new emergency in _current, and this
                        // thread follows it, since Start saw it alive. Otherwise it lets go of
                        // _thread under the lock, so the next Track starts a new one.
                        lock (_lock)
                        {
                            if (_current != t) continue;
                            _thread = null;
                        }
                        return;
                    }

                    // On Wait, nothing is done here except the sleep below.
                    if (action == TrackerAction.Poll) PollOnce(t, now);

                    // Sleep in small slices so Stop() and a new emergency are noticed promptly.
                    for (int i = 0; i < 10 && !_stop; i++) Thread.Sleep(100);
                }
            }
            catch (Exception ex)
            {
                _log("Emergency watch stopped: " + ex.Message);
            }
        }

        private void PollOnce(EmergencyTracker t, DateTime now)
        {
            PushoverClient.Receipt r = null;
            string err = string.Empty;
            bool ok = false;
            try { ok = PushoverClient.GetReceipt(_appToken(), t.Receipt, out r, out err); }
            catch (Exception ex) { err = ex.Message; }

            // The failure counts toward MaxConsecutiveErrors, which ends the watch through Next.
            if (!ok) { t.Failed(err, now); return; }

            // Apply returns true only on a state change, so publishing and the follow-up happen
            // once per acknowledgement or expiry.
            if (t.Apply(r, now))
            {
                var state = t.State;
                var who = t.AcknowledgedBy;
                _log(state == EmergencyState.Acknowledged
                        ? "Emergency acknowledged by " + who + "."
                        : "Emergency expired with no acknowledgement.");
                Publish(state, who, t);
                RunFollowUp(t, state);
            }
        }

        private void Publish(EmergencyState s, string who, EmergencyTracker t)
        {
            // The source event name is that of the alert whose state this is, which a newer alert
            // may have replaced as _current, and it is passed on with every state change.
            string src = t != null ? t.SourceEventName : null;
            try { if (_publish != null) _publish(s, who, src); }
            catch (Exception ex) { _log("Emergency device: " + ex.Message); }
        }
    }
}
