using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace HSPI_IxneTec
{
    // Captures an ordinary web page by driving the installed Microsoft Edge (or Chrome) over the
    // Chrome DevTools Protocol: launch the browser headless with a remote-debugging port, open
    // one tab on the address at the wanted size, wait, capture the viewport as a PNG, and close
    // it all down.
    internal static class CdpCapture
    {
        // Takes the picture. Returns false with a reason on any failure.
        //
        // width/height are the viewport. settleMs is how long the page gets to fill in before
        // the picture is taken.
        internal static bool Capture(string browserPath, string url, int width, int height, int settleMs, int timeoutMs, out byte[] png, out string error)
        {
            png = null;
            error = string.Empty;
            // Each run gets its own profile folder, so runs never share browser state. The folder
            // is removed in the finally block.
            string profile = Path.Combine(Path.GetTempPath(), TempSweep.Prefix + "cdp-" + Guid.NewGuid().ToString("N").Substring(0, 10));
            // The listener is stopped before the port is returned, leaving it free for the browser
            // to bind.
            int port = FreePort();
            Process proc = null;
            ClientWebSocket ws = null;
            IntPtr jobHandle = IntPtr.Zero;
            int msgId = 0;
            try
            {
                Directory.CreateDirectory(profile);
                ProcessTree.Hold(profile);

                StringBuilder args = new StringBuilder();
                args.Append("--headless=new --disable-gpu --no-sandbox --disable-dev-shm-usage ");
                args.Append("--hide-scrollbars --mute-audio --disable-extensions ");
                args.Append("--no-first-run --no-default-browser-check ");
                // Together with deviceScaleFactor 1 below, the PNG comes out exactly width by
                // height pixels, for example 800 by 600.
                args.Append("--force-device-scale-factor=1 ");
                args.Append("--remote-debugging-port=").Append(port).Append(' ');
                // Quoted because the temp path can contain spaces.
                args.Append("--user-data-dir=\"").Append(profile).Append("\" ");
                // The browser starts on a blank page; the real address is loaded later in a tab of
                // its own.
                args.Append("about:blank");

                ProcessStartInfo psi = new ProcessStartInfo(browserPath, args.ToString());
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                // Both streams are redirected, which is why they have to be drained below.
                psi.RedirectStandardError = true;
                psi.RedirectStandardOutput = true;

                proc = Process.Start(psi);
                if (proc == null) { error = "The browser would not start."; return false; }

                // Tied into a Job Object the moment it exists, so the whole browser tree cannot
                // outlive the capture.
                ProcessTree.Confine(proc, out jobHandle);

                // Drained so a chatty browser cannot fill a pipe and wedge itself.
                proc.OutputDataReceived += delegate { };
                proc.ErrorDataReceived += delegate { };
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();

                string wsUrl;
                // The endpoint wait is the smaller of 25 s and timeoutMs, and WaitForEndpoint
                // raises it to at least 5 s.
                if (!WaitForEndpoint(port, profile, proc, Math.Min(25000, timeoutMs), out wsUrl, out error))
                    return false;

                ws = new ClientWebSocket();
                // The connect has its own 10 s limit, apart from the capture deadline.
                using (CancellationTokenSource cts = new CancellationTokenSource(10000))
                    ws.ConnectAsync(new Uri(wsUrl), cts.Token).GetAwaiter().GetResult();

                // The deadline starts only after the connect, so launch and connect time is not
                // counted against timeoutMs.
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);

                // One target, one session. The browser-level socket exists only to create
                // this.
                JObject created = Send(ws, ++msgId, null, "Target.createTarget",
                    new JObject { ["url"] = "about:blank" }, deadline);
                string targetId = (string)created?["result"]?["targetId"];
                if (string.IsNullOrEmpty(targetId)) { error = "The browser would not open a tab."; return false; }

                JObject attached = Send(ws, ++msgId, null, "Target.attachToTarget",
                    new JObject { ["targetId"] = targetId, ["flatten"] = true }, deadline);
                string sessionId = (string)attached?["result"]?["sessionId"];
                if (string.IsNullOrEmpty(sessionId)) { error = "The browser would not attach to the tab."; return false; }

                // 1. The viewport: exactly the wanted width and height, at scale 1.
                Send(ws, ++msgId, sessionId, "Emulation.setDeviceMetricsOverride", new JObject
                {
                    ["width"] = width, ["height"] = height,
                    ["deviceScaleFactor"] = 1, ["mobile"] = false
                }, deadline);
                Send(ws, ++msgId, sessionId, "Page.enable", new JObject(), deadline);

                JObject nav = Send(ws, ++msgId, sessionId, "Page.navigate",
                    new JObject { ["url"] = url }, deadline);
                // A page that cannot be loaded, such as a refused connection, shows up as
                // errorText rather than as an exception.
                string navErr = (string)nav?["result"]?["errorText"];
                if (!string.IsNullOrEmpty(navErr)) { error = "The browser could not open that address (" + navErr + ")."; return false; }

                // 2. The wait, cut short so there is still time left for the picture.
                int settle = Math.Max(250, settleMs);
                // The picture step keeps a 3 s reserve. With settleMs 5000 and 15000 ms left, the
                // wait is 5000. With 2000 ms left, headroom is -1000 and the wait drops to the 250
                // ms floor, and a settleMs of 100 is also raised to 250.
                int headroom = (int)(deadline - DateTime.UtcNow).TotalMilliseconds - 3000;
                Thread.Sleep(Math.Max(250, Math.Min(settle, Math.Max(250, headroom))));

                // 3. The picture: the viewport, at the size set above.
                JObject shot = Send(ws, ++msgId, sessionId, "Page.captureScreenshot",
                    new JObject { ["format"] = "png", ["captureBeyondViewport"] = false }, deadline);
                string data = (string)shot?["result"]?["data"];
                if (string.IsNullOrEmpty(data)) { error = "The browser did not return a picture."; return false; }

                // Malformed base64 throws, and the catch below turns that into the error.
                png = Convert.FromBase64String(data);
                if (png.Length == 0) { png = null; error = "The browser returned an empty picture."; return false; }
                return true;
            }
            catch (Exception ex)
            {
                Exception fault = ex;
                while (fault.InnerException != null) fault = fault.InnerException;
                error = fault.Message;
                return false;
            }
            finally
            {
                // Cleanup order matters: ask the browser to close, wait, end the process tree,
                // then delete the profile last, because its files are freed only once the browser
                // has exited.
                if (ws != null)
                {
                    // Browser.close asks the browser to exit cleanly so it releases its profile
                    // files; the WaitForExit and the kill below are the backstop for when that
                    // ask is not answered.
                    try
                    {
                        if (ws.State == WebSocketState.Open)
                            Send(ws, ++msgId, null, "Browser.close", new JObject(), DateTime.UtcNow.AddMilliseconds(2500));
                    }
                    catch { }
                    try { if (proc != null) proc.WaitForExit(3000); } catch { }
                    try
                    {
                        if (ws.State == WebSocketState.Open)
                        {
                            using (CancellationTokenSource cts = new CancellationTokenSource(1500))
                                ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", cts.Token)
                                  .GetAwaiter().GetResult();
                        }
                    }
                    catch { }
                    try { ws.Dispose(); } catch { }
                }
                // Without a job handle, the tree is killed directly instead.
                if (jobHandle != IntPtr.Zero) ProcessTree.CloseJob(jobHandle);
                else ProcessTree.KillTree(proc);
                if (jobHandle != IntPtr.Zero)
                {
                    // The job's kill is asynchronous; give it a beat so the files below are
                    // actually free before they are deleted.
                    try { if (proc != null) proc.WaitForExit(3000); } catch { }
                    try { if (proc != null) proc.Dispose(); } catch { }
                }
                // Paired with the Hold taken when the profile was created.
                ProcessTree.Release(profile);
                try { ProcessTree.SweepOrphans(); } catch { }
                // Runs last, after the browser and its children are gone.
                TempSweep.Remove(profile);
            }
        }

        // Points the browser at an address nothing answers on, to prove the control connection
        // can be opened at all; the page itself failing afterwards is expected.
        internal static string SelfTest(string browserPath)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Browser: ").Append(string.IsNullOrEmpty(browserPath) ? "(none found)" : browserPath);
            if (string.IsNullOrEmpty(browserPath)) return sb.ToString();

            try { sb.Append("  |  exists: ").Append(File.Exists(browserPath) ? "yes" : "NO"); }
            catch (Exception ex) { sb.Append("  |  cannot check: ").Append(ex.Message); }

            DateTime started = DateTime.UtcNow;
            byte[] png;
            string error;
            // Loopback port 1, a small viewport, the shortest settle and a 20 s limit keep the
            // test quick.
            bool ok = Capture(browserPath, "http://127.0.0.1:1/", 200, 100, 250, 20000, out png, out error);
            int took = (int)(DateTime.UtcNow - started).TotalMilliseconds;
            sb.Append("  |  ").Append(took).Append(" ms  |  ");
            if (ok)
            {
                sb.Append("control connection OK, picture returned (").Append(png.Length).Append(" bytes)");
            }
            else if (error.IndexOf("did not open its control connection", StringComparison.OrdinalIgnoreCase) >= 0
                  || error.IndexOf("would not start", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                sb.Append("FAILED to start or connect: ").Append(error);
            }
            else
            {
                sb.Append("control connection OK (the page itself failed, which is expected here: ").Append(error).Append(")");
            }
            return sb.ToString();
        }

        // A free loopback port for the remote-debugging endpoint.
        private static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        // Waits for the DevTools endpoint to answer, or for the time to run out - in which case
        // the reason says how long it waited and what the last attempt said.
        private static bool WaitForEndpoint(int port, string profile, Process proc, int waitMs, out string wsUrl, out string error)
        {
            wsUrl = string.Empty;
            error = string.Empty;
            // Waits at least 5 s, however small waitMs is.
            DateTime until = DateTime.UtcNow.AddMilliseconds(Math.Max(5000, waitMs));
            bool gone = false;
            string lastProbe = string.Empty;

            while (DateTime.UtcNow < until)
            {
                try
                {
                    // The launched process exiting is only noted, not treated as failure, because
                    // the browser that answers may be a different process.
                    if (proc != null && proc.HasExited) gone = true;
                }
                catch { }

                try
                {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/json/version");
                    // Each probe is capped at 1.5 s so a hung request cannot use up the whole
                    // wait.
                    req.Timeout = 1500;
                    req.ReadWriteTimeout = 1500;
                    // The loopback request must not be routed through a system proxy.
                    req.Proxy = null;
                    using (HttpWebResponse rsp = (HttpWebResponse)req.GetResponse())
                    using (StreamReader sr = new StreamReader(rsp.GetResponseStream()))
                    {
                        string body = sr.ReadToEnd();
                        JObject j = JObject.Parse(body);
                        string u = (string)j["webSocketDebuggerUrl"];
                        if (!string.IsNullOrEmpty(u))
                        {
                            wsUrl = u;
                            return true;
                        }
                    }
                }
                catch (Exception ex) { lastProbe = ex.Message; }

                // Some builds write the port as {port}\n{path} in DevToolsActivePort rather
                // than (or while) serving HTTP.
                try
                {
                    string f = Path.Combine(profile, "DevToolsActivePort");
                    if (File.Exists(f))
                    {
                        // ReadWrite sharing lets the file be read while the browser still holds it
                        // open.
                        using (FileStream fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (StreamReader sr = new StreamReader(fs))
                        {
                            string all = sr.ReadToEnd();
                            string[] lines = all.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                            if (lines.Length >= 2)
                            {
                                wsUrl = "ws://127.0.0.1:" + lines[0].Trim() + lines[1].Trim();
                                return true;
                            }
                        }
                    }
                }
                catch { }

                Thread.Sleep(150);
            }

            error = "The browser did not open its control connection on port " + port
                  + " within " + (Math.Max(5000, waitMs) / 1000)
                  + " seconds" + (gone ? " (the process we launched exited, which is normal for Edge, but no browser answered afterwards)" : "")
                  + (lastProbe.Length > 0 ? ". Last attempt: " + lastProbe : ".");
            return false;
        }

        // id-correlated request/response. Other events (Target.attachedToTarget and so on)
        // can arrive interleaved; anything that is not our answer is simply skipped past.
        private static JObject Send(ClientWebSocket ws, int id, string sessionId, string method, JObject prms, DateTime deadline)
        {
            JObject msg = new JObject();
            msg["id"] = id;
            msg["method"] = method;
            msg["params"] = prms ?? new JObject();
            if (!string.IsNullOrEmpty(sessionId)) msg["sessionId"] = sessionId;

            // Each command goes out as one compact line of JSON in a single text frame.
            byte[] bytes = Encoding.UTF8.GetBytes(msg.ToString(Newtonsoft.Json.Formatting.None));
            using (CancellationTokenSource cts = new CancellationTokenSource(Remaining(deadline)))
                ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cts.Token)
                  .GetAwaiter().GetResult();

            while (true)
            {
                JObject reply = Receive(ws, deadline);
                // A closed socket or an unparsable message gives null, and callers' "?." chains
                // turn that into their own error.
                if (reply == null) return null;
                JToken rid = reply["id"];
                if (rid != null && (int)rid == id) return reply;
                // else: an event - ignore it.
            }
        }

        private static JObject Receive(ClientWebSocket ws, DateTime deadline)
        {
            // Larger messages, such as screenshot data, arrive in several frames that are gathered
            // until EndOfMessage.
            byte[] buf = new byte[65536];
            using (MemoryStream ms = new MemoryStream())
            {
                while (true)
                {
                    WebSocketReceiveResult r;
                    using (CancellationTokenSource cts = new CancellationTokenSource(Remaining(deadline)))
                        r = ws.ReceiveAsync(new ArraySegment<byte>(buf), cts.Token).GetAwaiter().GetResult();
                    if (r.MessageType == WebSocketMessageType.Close) return null;
                    ms.Write(buf, 0, r.Count);
                    if (r.EndOfMessage) break;
                }
                string text = Encoding.UTF8.GetString(ms.ToArray());
                try { return JObject.Parse(text); } catch { return null; }
            }
        }

        // Time left before the deadline, never less than one second: a 0 ms
        // CancellationTokenSource is an already-expired token.
        private static int Remaining(DateTime deadline)
        {
            int ms = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
            // 400 ms left gives 1000, so a call made at or past the deadline still waits up to 1
            // s.
            return ms < 1000 ? 1000 : ms;
        }
    }
}
