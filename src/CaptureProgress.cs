using System;
using System.Collections.Generic;

namespace HSPI_IxneTec
{
    // What a capture that is happening RIGHT NOW is doing, for the page to show.
    //
    // Thread-safety is an exclusive lock: the capture writes, and the page polls. The Snapshot
    // is taken under the lock so a reading always belongs to one moment.
    internal class CaptureProgress
    {
        /// <summary>
        /// These strings reach the page unchanged through Snapshot, so the page has to match these
        /// exact values.
        /// </summary>
        internal const string Pending = "pending";
        internal const string Working = "working";
        internal const string Done = "done";
        internal const string Failed = "failed";

        private readonly object _lock = new object();
        private readonly List<Step> _steps = new List<Step>();
        private string _title = string.Empty;
        private string _stage = string.Empty;
        private bool _finished;
        private DateTime _startedUtc = DateTime.UtcNow;
        private DateTime _stepStartedUtc = DateTime.UtcNow;
        /// <summary>
        /// -1 means no step is running.
        /// </summary>
        private int _current = -1;

        // The state of no capture at all, so the progress endpoint can be polled before one
        // has started and simply be idle.
        internal static readonly CaptureProgress Idle = new CaptureProgress();

        internal CaptureProgress() { }

        internal CaptureProgress(string title, IEnumerable<string> names)
        {
            _title = title ?? string.Empty;
            _stage = "Starting";
            // names must not be null. Every step starts Pending with no note and 0 ms.
            foreach (string n in names)
            {
                _steps.Add(new Step { name = n, state = Pending, note = string.Empty, ms = 0 });
            }
        }

        internal void Begin(int index, string note)
        {
            lock (_lock)
            {
                // An index outside the list is ignored rather than thrown on.
                if (index < 0 || index >= _steps.Count) return;
                _current = index;
                _stepStartedUtc = DateTime.UtcNow;
                _steps[index].state = Working;
                _steps[index].note = note ?? string.Empty;
                // Resets the stage so a phase named during the previous step does not carry over.
                _stage = "Fetching";
            }
        }

        internal void End(int index, bool ok, string note)
        {
            lock (_lock)
            {
                if (index < 0 || index >= _steps.Count) return;
                _steps[index].state = ok ? Done : Failed;
                _steps[index].note = note ?? string.Empty;
                // There is one shared start time, so ms is right only when no other Begin falls
                // between this step's Begin and its End.
                _steps[index].ms = (int)(DateTime.UtcNow - _stepStartedUtc).TotalMilliseconds;
                _current = -1;
            }
        }

        // A fetch can pass through more than one phase; this names the one it is in.
        internal void Stage(string stage)
        {
            lock (_lock) { _stage = stage ?? string.Empty; }
        }

        internal void Finish()
        {
            lock (_lock)
            {
                _finished = true;
                _stage = "Finished";
                // A step that is still pending or working at the end has not worked.
                foreach (Step s in _steps)
                {
                    if (s.state == Pending || s.state == Working)
                    {
                        s.state = Failed;
                        // The page shows these steps as failed with this note rather than as still
                        // in progress.
                        s.note = "not reached";
                    }
                }
            }
        }

        // What the page draws: the steps as they stand now and how long the run has taken.
        internal object Snapshot()
        {
            lock (_lock)
            {
                // Copies are handed out so the serializer can read them after the lock is released
                // without seeing later changes.
                List<Step> copy = new List<Step>(_steps.Count);
                int done = 0;
                foreach (Step s in _steps)
                {
                    copy.Add(new Step { name = s.name, state = s.state, note = s.note, ms = s.ms });
                    // done counts failed steps too: 3 of 5 means three are over, whatever their
                    // outcome.
                    if (s.state == Done || s.state == Failed) done++;
                }
                return new
                {
                    title = _title,
                    stage = _stage,
                    finished = _finished,
                    current = _current,
                    done = done,
                    total = _steps.Count,
                    elapsed = (int)(DateTime.UtcNow - _startedUtc).TotalMilliseconds,
                    steps = copy
                };
            }
        }

        internal class Step
        {
            /// <summary>
            /// The lower-case property names become the JSON field names the page reads.
            /// </summary>
            public string name { get; set; }
            public string state { get; set; }
            public string note { get; set; }
            public int ms { get; set; }
        }
    }
}
