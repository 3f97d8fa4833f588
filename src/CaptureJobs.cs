using System;
using System.Threading;
using Newtonsoft.Json;

namespace HSPI_IxneTec
{
    // Runs one capture on a thread of its own so the page can ask, over and over, how it is
    // going instead of waiting for the whole capture to answer.
    internal class CaptureJobs
    {
        private readonly object _lock = new object();
        private string _token = string.Empty;
        private string _kind = string.Empty;
        private string _result = string.Empty;     // the JSON of the finished capture
        /// <summary>
        /// Starts as done, so the first Start is never refused.
        /// </summary>
        private bool _done = true;
        private DateTime _startedUtc = DateTime.UtcNow;

        // A capture can legitimately take a while, but not forever: past this the work is
        // taken to have wedged and a new capture may start rather than refusing every capture
        // until a restart.
        private static readonly TimeSpan Stuck = TimeSpan.FromMinutes(12);

        internal bool Busy
        {
            get
            {
                // Turns false once Stuck has passed, even if the work never came back.
                lock (_lock) { return !_done && DateTime.UtcNow - _startedUtc < Stuck; }
            }
        }

        internal string Kind
        {
            get { lock (_lock) { return _kind; } }
        }

        // Refuses while another capture is still in hand, so only one runs at a time.
        internal string Start(string kind, Func<string> work)
        {
            string token;
            lock (_lock)
            {
                if (!_done && DateTime.UtcNow - _startedUtc < Stuck)
                {
                    return JsonConvert.SerializeObject(new { ok = false,
                        message = "Something is already running (" + _kind
                              + "). Captures are taken one at a time - wait for it to finish." });
                }
                // Eight hex characters of a GUID name this run; the page polls IsDone and Result
                // with it.
                token = Guid.NewGuid().ToString("N").Substring(0, 8);
                _token = token;
                _kind = kind;
                _result = string.Empty;
                _done = false;
                _startedUtc = DateTime.UtcNow;
            }

            Thread thread = new Thread(delegate()
            {
                string result;
                try { result = work(); }
                catch (Exception ex)
                {
                    // The innermost exception carries the most specific message.
                    Exception fault = ex;
                    while (fault.InnerException != null) fault = fault.InnerException;
                    result = JsonConvert.SerializeObject(new { ok = false, message = fault.Message });
                }
                lock (_lock)
                {
                    // A run that was given up as stuck and replaced must not overwrite the newer
                    // run's result or mark it done.
                    if (_token == token)
                    {
                        _result = result;
                        _done = true;
                    }
                }
            });
            // A background thread does not keep the process alive at shutdown.
            thread.IsBackground = true;
            thread.Name = "IxneTec capture: " + kind;
            thread.Start();
            return JsonConvert.SerializeObject(new { ok = true, token = token, kind = kind });
        }

        internal bool IsDone(string token)
        {
            lock (_lock) { return _done && _token == token; }
        }

        internal string Result(string token)
        {
            // Stays empty until the run is done, and for any token but the latest.
            lock (_lock) { return _done && _token == token ? _result : string.Empty; }
        }

        internal string Token
        {
            get { lock (_lock) { return _token; } }
        }
    }
}
