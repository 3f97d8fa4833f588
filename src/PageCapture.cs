using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace HSPI_IxneTec
{
    /// <summary>
    /// Takes a screenshot of a web page with a headless Chromium-based browser and hands back the
    /// PNG. Anything Pushover can be given as a URL can be captured here - HomeSeer's own pages,
    /// iPhone-app-style pages, or anything on the network.
    ///
    /// Why a browser at all: a web page, once rendered, is pixels, and that is what goes to the
    /// phone. Re-implementing those pages natively would mean HomeSeer's whole markup, its image
    /// tags and its per-device queries - none of it stable and none of it the plugin's to own.
    ///
    /// The browser used is whichever Chromium-based one is installed: Edge, Chrome, Brave,
    /// Vivaldi or Chromium itself. They are all the same engine underneath and all take --headless
    /// and --window-size and --screenshot, so the logic below is not engine-specific - only the
    /// default path is. Firefox is not Chromium-based and does not speak --screenshot, so it is not
    /// a candidate; the page says so rather than the plugin failing mysteriously.
    /// </summary>
    internal static class PageCapture
    {
        // One page at a time. Each capture runs a whole browser, and two at once
        // doubles the memory and the CPU for nothing.
        private static readonly SemaphoreSlim CaptureGate = new SemaphoreSlim(1, 1);

        // The most a capture may take in all, in milliseconds.
        private const int MaxCaptureMs = 120000;

        // How many captures may be waiting to start at once (one running + two
        // queued). Queued without a ceiling, a page that takes longer to load
        // than its refresh interval means a new browser every few seconds
        // forever. Past the ceiling the capture is refused at once and the
        // caller goes on without the image.
        private static int _queued;
        private const int MaxQueued = 3;

        // How long a capture may wait for its turn before giving up, in
        // milliseconds.
        private const int QueueWaitMs = 150000;

        // The longest the page may be left to settle before the shot, in
        // milliseconds.
        internal const int MaxWaitMs = 60000;

        /// <summary>
        /// Gate guards the four fields below. _looked makes the disk search run once, and
        /// SetBrowserOverride clears it so the next read searches again.
        /// </summary>
        private static readonly object Gate = new object();
        private static string _browser = string.Empty;
        private static string _why = string.Empty;
        private static string _override = string.Empty;
        private static bool _looked;

        /// <summary>
        /// The longest a capture can take to produce an image, given how long it is built to
        /// wait for the page to settle and the timeout the instance is set to. The instance
        /// timeout is the user's floor; the settle time is added on top of it.
        /// </summary>
        internal static int EffectiveTimeout(int waitMs, int timeoutMs)
        {
            // Example: waitMs 5000 with timeoutMs 0 takes the 30000 default and gives 35000. Any
            // timeout under 5000 becomes 5000, and the sum never passes MaxCaptureMs, so timeoutMs
            // 100000 with waitMs 60000 gives 120000.
            waitMs = Clamp(waitMs, 0, MaxWaitMs);
            timeoutMs = Clamp(timeoutMs > 0 ? timeoutMs : 30000, 5000, MaxCaptureMs);
            return Clamp(timeoutMs + waitMs, 5000, MaxCaptureMs);
        }

        /// <summary>The settings page sets this when the user has chosen a browser. Empty means look for one.</summary>
        internal static void SetBrowserOverride(string path)
        {
            // Everything cached is cleared together, so a path or reason from the old setting
            // cannot carry into the next Find.
            lock (Gate) { _looked = false; _browser = string.Empty; _why = string.Empty; _override = (path ?? string.Empty).Trim(); }
        }

        /// <summary>
        /// How many captures are waiting for their turn right now - the one
        /// running and the ones queued behind it.
        /// </summary>
        internal static int Busy { get { return _queued; } }

        /// <summary>
        /// Each of these runs Find first, so the first read of any of them does the disk search.
        /// </summary>
        internal static string BrowserPath { get { Find(); return _browser; } }
        internal static bool Available { get { Find(); return _browser.Length > 0; } }
        internal static string UnavailableReason { get { Find(); return _why; } }

        private static void Find()
        {
            lock (Gate)
            {
                if (_looked) return;
                _looked = true;

                // A path given in the settings is the only one tried. If it is missing, Find
                // reports that and does not fall back to the known list.
                if (_override.Length > 0)
                {
                    if (File.Exists(_override)) { _browser = _override; return; }
                    _why = "The browser path in the settings does not exist: " + _override;
                    return;
                }

                // The first candidate on disk wins, so the order in KnownBrowsers is the order of
                // preference. A path that throws when checked is skipped.
                foreach (var c in Candidates()) { try { if (c.Length > 0 && File.Exists(c)) { _browser = c; return; } } catch { } }

                // The reason is written only when nothing was found. With a browser in hand it
                // stays empty.
                _why = IsWindows()
                    ? "No Chromium-based browser was found. Microsoft Edge ships with Windows 10 and 11 and " +
                      "is normally at C:\\Program Files (x86)\\Microsoft\\Edge\\Application\\msedge.exe. If " +
                      "yours is elsewhere, set the browser path on the Images page."
                    : "No Chromium-based browser was found. Any Chromium-based one works - Chromium, " +
                      "Google Chrome, Microsoft Edge, Brave or Vivaldi. On Debian or Ubuntu:  " +
                      "sudo apt-get install chromium  (or chromium-browser); on Fedora:  sudo dnf install " +
                      "chromium. Then restart HomeSeer. Firefox cannot be used - it does not speak the " +
                      "protocol this needs. If yours is installed somewhere unusual, choose Custom on the " +
                      "Images page and give the full path.";
            }
        }

        private static bool IsWindows()
        {
            PlatformID p = Environment.OSVersion.Platform;
            // 128 is how older Mono reported Unix, before PlatformID had a name for it. Every value
            // outside these three counts as Windows.
            return p != PlatformID.Unix && p != PlatformID.MacOSX && (int)p != 128;
        }

        /// <summary>
        /// Every Chromium-based browser worth offering, in the order it is tried, with the label
        /// the settings page shows for it. These are the same candidates Find() walks, so what the
        /// page lists is exactly what a capture would use.
        /// </summary>
        internal static List<KeyValuePair<string, string>> KnownBrowsers()
        {
            var list = new List<KeyValuePair<string, string>>();
            // Blank paths are dropped, and so is a path already in the list, compared without
            // case. The first label for a path is the one kept, so where ProgramFiles and
            // ProgramFiles(x86) name the same folder, each browser appears once.
            Action<string, string> add = delegate (string path, string label)
            {
                if (string.IsNullOrEmpty(path)) return;
                foreach (var have in list)
                    if (string.Equals(have.Key, path, StringComparison.OrdinalIgnoreCase)) return;
                list.Add(new KeyValuePair<string, string>(path, label));
            };

            if (IsWindows())
            {
                string pf = Environment.GetEnvironmentVariable("ProgramFiles") ?? @"C:\Program Files";
                string pf86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? @"C:\Program Files (x86)";
                // With LOCALAPPDATA unset, the per-user installs are not offered at all.
                string local = Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? string.Empty;

                // Order matters: Find takes the first that exists, so Edge under Program Files
                // (x86) is preferred over everything else.
                add(Path.Combine(pf86, @"Microsoft\Edge\Application\msedge.exe"), "Microsoft Edge");
                add(Path.Combine(pf, @"Microsoft\Edge\Application\msedge.exe"), "Microsoft Edge");
                add(Path.Combine(pf, @"Google\Chrome\Application\chrome.exe"), "Google Chrome");
                add(Path.Combine(pf86, @"Google\Chrome\Application\chrome.exe"), "Google Chrome");
                if (local.Length > 0)
                {
                    add(Path.Combine(local, @"Google\Chrome\Application\chrome.exe"), "Google Chrome (user install)");
                    add(Path.Combine(local, @"Microsoft\Edge\Application\msedge.exe"), "Microsoft Edge (user install)");
                    add(Path.Combine(local, @"Chromium\Application\chrome.exe"), "Chromium (user install)");
                }
                add(Path.Combine(pf, @"BraveSoftware\Brave-Browser\Application\brave.exe"), "Brave");
                add(Path.Combine(pf86, @"BraveSoftware\Brave-Browser\Application\brave.exe"), "Brave");
                add(Path.Combine(pf, @"Vivaldi\Application\vivaldi.exe"), "Vivaldi");
                add(Path.Combine(pf86, @"Vivaldi\Application\vivaldi.exe"), "Vivaldi");
                add(Path.Combine(pf, @"Chromium\Application\chrome.exe"), "Chromium");
            }
            else
            {
                // Fixed paths only, with no PATH search, so a browser installed elsewhere needs
                // its path set in the settings.
                add("/usr/bin/chromium", "Chromium");
                add("/usr/bin/chromium-browser", "Chromium");
                add("/snap/bin/chromium", "Chromium (snap)");
                add("/var/lib/flatpak/exports/bin/org.chromium.Chromium", "Chromium (flatpak)");
                add("/usr/bin/google-chrome", "Google Chrome");
                add("/usr/bin/google-chrome-stable", "Google Chrome");
                add("/opt/google/chrome/chrome", "Google Chrome");
                add("/usr/bin/microsoft-edge", "Microsoft Edge");
                add("/usr/bin/microsoft-edge-stable", "Microsoft Edge");
                add("/opt/microsoft/msedge/msedge", "Microsoft Edge");
                add("/usr/bin/brave-browser", "Brave");
                add("/usr/bin/brave", "Brave");
                add("/opt/brave.com/brave/brave", "Brave");
                add("/usr/bin/vivaldi", "Vivaldi");
                add("/usr/bin/vivaldi-stable", "Vivaldi");
                add("/opt/vivaldi/vivaldi", "Vivaldi");
            }
            return list;
        }

        /// <summary>The candidates on disk - what the settings page offers when the user has not overridden the path.</summary>
        internal static List<KeyValuePair<string, string>> InstalledBrowsers()
        {
            var have = new List<KeyValuePair<string, string>>();
            // Checked fresh on every call, with no caching, unlike Find.
            foreach (var c in KnownBrowsers()) { try { if (File.Exists(c.Key)) have.Add(c); } catch { } }
            return have;
        }

        private static IEnumerable<string> Candidates()
        {
            // The same list, so the page's dropdown and a capture can never disagree about
            // which browsers exist. Microsoft Edge first on Windows.
            foreach (var c in KnownBrowsers()) yield return c.Key;
        }

        /// <summary>
        /// Renders url at width x height and returns the PNG. waitMs is how long to leave
        /// the page's own scripts and images to settle before the shot.
        ///
        /// _queued counts every capture waiting to start - the one running and the
        /// ones behind it. Past MaxQueued waiting, a capture is refused at once: the
        /// caller logs it and keeps what it has, rather than spending the machine
        /// reloading pages nobody sees.
        /// </summary>
        internal static bool Capture(string url, int width, int height, int waitMs, int timeoutMs,
            out byte[] png, out string error)
        {
            png = null; error = string.Empty;
            if (string.IsNullOrWhiteSpace(url)) { error = "No address to capture."; return false; }
            url = url.Trim();
            // Only the scheme is checked here. The page itself is probed later, and only if the
            // first method fails.
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            { error = "Only http:// and https:// addresses can be captured."; return false; }

            // The address is handed to a child process as one argument, so it has to be kept to
            // characters that cannot break out of it.
            if (url.IndexOf('"') >= 0 || url.IndexOf('\n') >= 0 || url.IndexOf('\r') >= 0)
            { error = "That address contains characters that are not valid in a URL."; return false; }

            // Reading this may run the browser search.
            if (!Available) { error = UnavailableReason; return false; }

            // Both sides are held to 200 to 3840 pixels, and the timeout is recomputed from the
            // clamped wait.
            width = Clamp(width, 200, 3840);
            height = Clamp(height, 200, 3840);
            waitMs = Clamp(waitMs, 0, MaxWaitMs);
            timeoutMs = EffectiveTimeout(waitMs, timeoutMs);

            // Take one of the MaxQueued places - running or waiting - and refuse
            // past it.
            if (Interlocked.Increment(ref _queued) > MaxQueued)
            {
                // This call gives its place back itself, since the finally below does not cover
                // it.
                Interlocked.Decrement(ref _queued);
                error = "Too many page captures are already running. Each one starts a headless " +
                    "browser, so they are taken one at a time - wait for the current one to " +
                    "finish and try again.";
                return false;
            }
            try
            {
                // Release runs only after a successful Wait, so a capture that times out here
                // never frees a turn it did not hold.
                if (!CaptureGate.Wait(QueueWaitMs))
                {
                    error = "Gave up waiting for another page capture to finish (" +
                        (QueueWaitMs / 1000) + " s). Captures are taken one at a time.";
                    return false;
                }
                try
                {
                    return CaptureNow(url, width, height, waitMs, timeoutMs, out png, out error);
                }
                finally
                {
                    CaptureGate.Release();
                }
            }
            finally
            {
                // Runs whether the capture succeeded, failed or timed out waiting, so every
                // increment that passed the check is matched exactly once.
                Interlocked.Decrement(ref _queued);
            }
        }

        /// <summary>The capture itself, once the caller has its turn.</summary>
        private static bool CaptureNow(string url, int width, int height, int waitMs, int timeoutMs,
            out byte[] png, out string error)
        {
            png = null;
            error = string.Empty;

            // The browser is first asked to do this over its own control connection.
            // Only when that produced nothing is the command-line screenshot tried.
            string cdpError;
            // On success the command-line path never runs. cdpError is kept so a later failure can
            // report it instead.
            if (CdpCapture.Capture(BrowserPath, url, width, height, waitMs, timeoutMs, out png, out cdpError))
                return true;

            // Before spending the whole capture budget on a second attempt, make sure the page
            // answers at all. When it does not, the control connection's own reason is given
            // if it had one, and the page's otherwise.
            string reachWhy;
            // The probe is capped at 10 seconds: a 35000 ms budget gives it 10000, and a 5000 ms
            // budget gives it 5000.
            if (!Reachable(url, Math.Min(10000, timeoutMs), out reachWhy))
            {
                error = string.IsNullOrEmpty(cdpError) ? reachWhy : cdpError;
                return false;
            }

            // Ten hex characters of a fresh GUID, shared by the output folder and the profile so
            // the pair belongs to one capture.
            string tag = Guid.NewGuid().ToString("N").Substring(0, 10);
            string dir = Path.Combine(Path.GetTempPath(), TempSweep.Prefix + "shot-" + tag);
            string shot = Path.Combine(dir, "page.png");
            // A throwaway profile, created fresh for this capture and removed afterwards,
            // so two captures never share one.
            string profile = Path.Combine(Path.GetTempPath(), TempSweep.Prefix + "chrome-" + tag);
            Process p = null;
            try
            {
                Directory.CreateDirectory(dir);
                Directory.CreateDirectory(profile);

                // --headless=new is the browser's current headless mode - the same rendering
                // engine as a real window, which is what a HomeSeer web page needs.
                var args = new StringBuilder();
                args.Append("--headless=new ");
                args.Append("--disable-gpu ");
                // HomeSeer runs as root on Linux, and a browser refuses to start as root
                // without this.
                args.Append("--no-sandbox ");
                args.Append("--disable-dev-shm-usage ");
                args.Append("--hide-scrollbars ");
                args.Append("--mute-audio ");
                args.Append("--no-first-run --no-default-browser-check ");
                args.Append("--disable-extensions ");
                args.Append("--force-device-scale-factor=1 ");
                // Quoted because the temp path can contain spaces.
                args.Append("--user-data-dir=\"").Append(profile).Append("\" ");
                // The window the browser believes it has, which is the width the page lays
                // itself out for.
                args.Append("--window-size=" + width + "," + height + " ");
                // Added only when there is something to wait for. 0 leaves the flag out.
                if (waitMs > 0) args.Append("--virtual-time-budget=" + waitMs + " ");
                args.Append("--screenshot=\"" + shot + "\" ");
                // The address goes last and in quotes, which is why a quote or line break in it
                // was refused above.
                args.Append('"').Append(url).Append('"');

                var psi = new ProcessStartInfo(BrowserPath, args.ToString())
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true
                };
                p = Process.Start(psi);
                if (p == null)
                {
                    error = "The browser would not start.";
                    return false;
                }

                // Read both streams. Each is a pipe with a fixed buffer, and with nobody
                // reading, the browser fills it and then blocks. The text is kept too, so
                // whatever comes out can say why no image was produced.
                var talk = new StringBuilder();
                // The 6000 check comes before the append, so the text can end one line past it.
                // Output beyond that is still read and discarded, which keeps both pipes draining.
                // The two streams arrive on different threads, so each append holds the lock.
                p.OutputDataReceived += delegate (object s, DataReceivedEventArgs e)
                { lock (talk) { if (e.Data != null && talk.Length < 6000) talk.AppendLine(e.Data); } };
                p.ErrorDataReceived += delegate (object s, DataReceivedEventArgs e)
                { lock (talk) { if (e.Data != null && talk.Length < 6000) talk.AppendLine(e.Data); } };
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();

                if (!p.WaitForExit(timeoutMs))
                {
                    // Kill can throw if the process exited in the meantime. The timeout message
                    // stands either way.
                    try { p.Kill(); } catch { }
                    error = "The page did not finish loading within " + (timeoutMs / 1000) + " seconds.";
                    return false;
                }

                // A missing file, not the exit code, is what counts as failure. The code is read
                // only for the message.
                if (!File.Exists(shot))
                {
                    int code = -1;
                    // ExitCode can throw, and -1 then stands for unknown.
                    try { code = p.ExitCode; } catch { }
                    // The timed wait above does not wait for the readers; this one lets them hand
                    // over the last lines before the text is read.
                    p.WaitForExit();
                    string chatter = Meaningful(talk.ToString());
                    // If the control connection had something to say, that is the reason given.
                    if (!string.IsNullOrEmpty(cdpError))
                    {
                        error = cdpError;
                        return false;
                    }
                    error = "The browser ran but produced no image (exit code " + code + ")";
                    if (chatter.Length > 0) error += ": " + chatter;
                    else error += ". " +
                        "This machine could not use the browser's control connection, so it fell back to the " +
                        "command-line screenshot - and that one only fires once a page has finished loading " +
                        "completely, which this page never did. Please report this on the forum with your " +
                        "Windows version: the control connection is the path that handles pages like this " +
                        "one, and it should have worked.";
                    return false;
                }
                png = File.ReadAllBytes(shot);
                // A zero-length file counts as failure, and png goes back to null so callers never
                // take an empty array for an image.
                if (png.Length == 0) { png = null; error = "The browser produced an empty image."; return false; }
                return true;
            }
            catch (Exception ex)
            {
                // The innermost exception's message is the one reported.
                Exception x = ex; while (x.InnerException != null) x = x.InnerException;
                error = x.Message;
                return false;
            }
            finally
            {
                // Runs on every path out, success or failure. The process handle is disposed and
                // both temp folders are handed to TempSweep.Remove.
                if (p != null) { try { p.Dispose(); } catch { } }
                TempSweep.Remove(dir);
                TempSweep.Remove(profile);
            }
        }

        /// <summary>
        /// The browser's own output with the routine noise taken out - GPU, sandbox,
        /// font and bus messages - joined on one line and cut to 300 characters.
        /// </summary>
        private static string Meaningful(string chatter)
        {
            if (string.IsNullOrEmpty(chatter)) return string.Empty;
            // Noise is matched as a substring ignoring case, so a line is dropped if it mentions
            // any of these anywhere. Kept lines are joined with " / ": "a" and "b" give "a / b".
            string[] noise = { "dbus", "gpu_", "GPU ", "Fontconfig", "libva", "vaapi", "ozone", "sandbox", "DevTools listening", "Vulkan", "gbm", "egl", "GL " };
            var kept = new List<string>();
            foreach (var raw in chatter.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0) continue;
                bool skip = false;
                foreach (var n in noise)
                    if (line.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0) { skip = true; break; }
                if (!skip) kept.Add(line);
            }
            var text = string.Join(" / ", kept.ToArray()).Trim();
            // Past 300 characters the text is cut to 300 and "..." is added, so the result can be
            // 303 long.
            if (text.Length > 300) text = text.Substring(0, 300) + "...";
            return text;
        }

        // Whether the page even answers, and how. 401 and 403 count as working,
        // because a guarded page may refuse a bare request and still serve the
        // same address to a browser.
        private static bool Reachable(string url, int timeoutMs, out string why)
        {
            why = string.Empty;
            try
            {
                // TLS 1.2 is added to whatever is already enabled, not put in its place. A failure
                // to set it is ignored.
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                // At least 2 seconds, and the read timeout matches it.
                req.Timeout = Math.Max(2000, timeoutMs);
                req.ReadWriteTimeout = req.Timeout;
                req.AllowAutoRedirect = true;
                req.UserAgent = "IxneTec/" + HSPI.VersionString;
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    int code = (int)resp.StatusCode;
                    if (code >= 400) { why = "The page returned " + code + " " + resp.StatusDescription + "."; return false; }
                    return true;
                }
            }
            catch (WebException wex)
            {
                var resp = wex.Response as HttpWebResponse;
                if (resp != null)
                {
                    // The error response is disposed before its code is acted on.
                    int code = (int)resp.StatusCode; try { resp.Dispose(); } catch { }
                    if (code == 401 || code == 403) return true;
                    why = "The page returned " + code + ".";
                    return false;
                }
                // With no response at all, such as a name that does not resolve, a refused
                // connection or a timeout, the message is passed through PushoverClient.Explain.
                why = PushoverClient.Explain(wex.Message);
                return false;
            }
            catch (Exception ex)
            {
                Exception x = ex; while (x.InnerException != null) x = x.InnerException;
                why = x.Message;
                return false;
            }
        }

        /// <summary>
        /// Cuts a window out of an image and returns it as PNG bytes. x and y are where
        /// the window starts (0,0 is the top left); width and height are how big it is,
        /// with 0 meaning "as much as there is". Asking for more than the image holds is
        /// clipped to what is there rather than refused.
        ///
        /// The image behind it can be PNG, JPEG, GIF or BMP.
        /// </summary>
        internal static bool Crop(byte[] source, int x, int y, int w, int h,
            out byte[] cropped, out string error)
        {
            cropped = null; error = string.Empty;
            if (source == null || source.Length == 0) { error = "Nothing to crop."; return false; }
            // All four at zero or below means no crop. The source comes back as the same array,
            // not re-encoded, so it stays in whatever format it came in.
            if (x <= 0 && y <= 0 && w <= 0 && h <= 0) { cropped = source; return true; }

            try
            {
                using (var ms = new MemoryStream(source))
                using (var full = System.Drawing.Image.FromStream(ms))
                {
                    // Negative starts count as 0.
                    int x0 = Math.Max(0, x), y0 = Math.Max(0, y);
                    if (x0 >= full.Width || y0 >= full.Height)
                    { error = "The region starts past the edge of the page (the page is " + full.Width + "x" + full.Height + ")."; return false; }

                    // A width or height of 0 or below means the rest of the image, and any size is
                    // then held to what is left. Example: a 1280x800 page with x 1000 and w 500
                    // gives a width of 280.
                    int cw = w > 0 ? w : full.Width - x0;
                    int ch = h > 0 ? h : full.Height - y0;
                    cw = Math.Min(cw, full.Width - x0);
                    ch = Math.Min(ch, full.Height - y0);
                    if (cw < 1 || ch < 1) { error = "That region has no area."; return false; }

                    // 24-bit with no alpha channel, so transparency in the source is not kept.
                    using (var bmp = new System.Drawing.Bitmap(cw, ch, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
                    {
                        using (var g = System.Drawing.Graphics.FromImage(bmp))
                        {
                            g.DrawImage(full,
                                new System.Drawing.Rectangle(0, 0, cw, ch),
                                new System.Drawing.Rectangle(x0, y0, cw, ch),
                                System.Drawing.GraphicsUnit.Pixel);
                        }
                        using (var outMs = new MemoryStream())
                        {
                            // The result is always PNG, whatever format came in.
                            bmp.Save(outMs, System.Drawing.Imaging.ImageFormat.Png);
                            cropped = outMs.ToArray();
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Exception inner = ex; while (inner.InnerException != null) inner = inner.InnerException;
                error = "Could not crop the capture: " + inner.Message;
                return false;
            }
        }

        /// <summary>
        /// Captures a page and returns just one rectangle of it. The page is drawn at
        /// width x height (so its own layout is what is being measured) and then cropped
        /// to the rectangle at (cropX, cropY) of size cropW x cropH. cropW and cropH of 0
        /// mean "the rest of the page" from that point, so (0, 0, 0, 0) is the whole page
        /// and changes nothing.
        ///
        /// Whether a capture is wanted is the caller's call; this just produces it.
        /// </summary>
        internal static bool CaptureRegion(string url, int width, int height, int waitMs, int timeoutMs,
            int cropX, int cropY, int cropW, int cropH,
            out byte[] image, out string error)
        {
            image = null;
            byte[] shot;
            // A failed capture returns its own error, and no crop is attempted.
            if (!Capture(url, width, height, waitMs, timeoutMs, out shot, out error)) return false;
            return Crop(shot, cropX, cropY, cropW, cropH, out image, out error);
        }

        /// <summary>
        /// Assumes lo is not above hi.
        /// </summary>
        private static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }
    }
}
