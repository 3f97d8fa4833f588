/*
 * Gives each test a running plug-in. The constructor takes a process-wide lock, can write a config
 * into a fresh temporary folder, makes that folder the current directory and starts HSPI on House;
 * Dispose undoes these steps. The PushoverApi and Pictures servers are static: they start when
 * World is first touched and serve every test. The helpers poll for results that arrive on other
 * threads, post page commands as the web front would, and add event actions with filled forms.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using HomeSeer.Jui.Views;
using HomeSeer.PluginSdk;
using HomeSeer.PluginSdk.Events;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pushover.StandIn;

namespace HSPI_IxneTec
{
    // The plug-in started on the HomeSeer stand-in in a temporary folder, as HomeSeer would start it,
    // with the one Pushover stand-in that the client is pointed at for the whole run and a loopback
    // server of test pictures.
    internal sealed class World : IDisposable
    {
        internal const string Token = "apptoken000000000000000000000";
        internal const string Alice = "ualice00000000000000000000000";
        internal const string Bob = "ubob0000000000000000000000000";

        /// <summary>
        /// Started once per process, so every test shares its received messages and tells its own
        /// apart by unique text.
        /// </summary>
        internal static readonly PushoverApi Pushover = StartPushover();
        internal static readonly Pictures Pictures = new Pictures();

        /// <summary>
        /// Each World holds this from construction to Dispose. Tests therefore run one at a time
        /// over the shared current directory, environment variable and static servers.
        /// </summary>
        private static readonly object OneAtATime = new object();
        private readonly string _before;

        internal readonly string Folder;
        internal readonly House House;
        internal readonly HSPI Plugin;

        internal World(Action<PluginConfig> setUp = null)
        {
            Monitor.Enter(OneAtATime);
            // Kept so Dispose can restore it and house.json is read from where the run started,
            // not from Folder.
            _before = Directory.GetCurrentDirectory();
            // Eight hex characters of a Guid keep the folders of different tests apart.
            Folder = Path.Combine(Path.GetTempPath(), "ixnetec-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Path.Combine(Folder, "Data", "IxneTec"));
            // Without setUp no config file is written, so the plug-in starts from its own
            // defaults.
            if (setUp != null)
            {
                // Every written config gets the app token and two recipients first. setUp runs
                // after them so it can change or add to them, and Normalize runs before Save.
                var cfg = new PluginConfig { FilePath = ConfigPath(Folder), AppToken = Token, EmergencyPollSeconds = 5 };
                cfg.Recipients.Add(new Recipient { Id = "alice", Name = "Alice", UserKey = Alice, Device = "phone", Sound = "bike" });
                cfg.Recipients.Add(new Recipient { Id = "bob", Name = "Bob", UserKey = Bob, Priority = -1 });
                setUp(cfg);
                cfg.Normalize();
                cfg.Save();
            }
            // Set before HSPI is created, so anything the plug-in opens by a relative path lands
            // in Folder.
            Directory.SetCurrentDirectory(Folder);
            Plugin = new HSPI();
            House = House.Start(Plugin, new[] { "house=" + Path.Combine(_before, "house.json"), "port=0" }, null);
        }

        internal static string ConfigPath(string folder)
        {
            return Path.Combine(folder, "Data", "IxneTec", "IxneTec.json");
        }

        private static PushoverApi StartPushover()
        {
            // The same port goes to the server and to IXNETEC_PUSHOVER_API. Because World's
            // statics run this, the variable is set before any client call.
            int port = FreePort();
            var users = new Dictionary<string, List<string>>
            {
                { Alice, new List<string> { "phone", "tablet" } },
                { Bob, new List<string> { "watch" } }
            };
            // Only Token is accepted, and each user key maps to the device names that ValidateUser
            // returns and device checks use.
            var api = new PushoverApi(port, new[] { Token }, users);
            Environment.SetEnvironmentVariable("IXNETEC_PUSHOVER_API", "http://127.0.0.1:" + port + "/1/");
            return api;
        }

        internal static int FreePort()
        {
            // Binding port 0 lets the system pick a free port; the listener stops at once, so the
            // port is only free at that moment.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // Waits up to the given seconds for what a background thread brings about.
        internal static bool Eventually(Func<bool> condition, int seconds = 30)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            // Checks every 100 ms until the deadline, then once more. A condition met at the end
            // is still seen, and a zero-second wait checks exactly once.
            while (DateTime.UtcNow < until)
            {
                if (condition()) return true;
                Thread.Sleep(100);
            }
            return condition();
        }

        // The message that reached the Pushover stand-in for this user with this text, once it has.
        internal static PushoverApi.Message Arrived(string user, string message, int seconds = 30)
        {
            PushoverApi.Message found = null;
            Eventually(delegate
            {
                // First message matching both the user and the exact text; null if none arrives in
                // time.
                found = Pushover.Messages.Find(m => m.Fields["user"] == user && m.Fields["message"] == message);
                return found != null;
            }, seconds);
            return found;
        }

        internal bool Logged(string part, int seconds = 0)
        {
            return Eventually(delegate
            {
                // Scans the log under a lock on LogLines; with the default of 0 seconds it checks
                // only once.
                lock (House.LogLines) foreach (string line in House.LogLines) if (line.Contains(part)) return true;
                return false;
            }, seconds);
        }

        internal JObject Post(string page, object command)
        {
            // Calls the page handler in-process as admin and parses its string answer as JSON.
            return JObject.Parse(Plugin.PostBackProc(page, JsonConvert.SerializeObject(command), "admin", 255));
        }

        // A new action of the given type on an event, its page filled in as the web front saves it:
        // keys are view ids without the page id; a list takes its option's text.
        internal AbstractActionType Action(int eventRef, int typeIndex, params string[] keysAndValues)
        {
            AbstractActionType a = House.AddAction(eventRef, typeIndex);
            var form = new Dictionary<string, string>();
            // keysAndValues is read in pairs, so it must hold an even number of entries.
            for (int i = 0; i < keysAndValues.Length; i += 2)
            {
                string id = a.PageId + keysAndValues[i], value = keysAndValues[i + 1];
                // For a select list, the option text becomes its index, e.g. the second option's
                // text becomes "1". Text not in the list becomes "-1".
                if (a.ConfigPage.GetViewById(id) is SelectListView list) value = list.Options.IndexOf(value).ToString();
                form[id] = value;
            }
            // Saved as the web front saves it, so the action's own form reading runs.
            House.SaveAction(a, form);
            return a;
        }

        internal DateTime LastRun(int eventRef)
        {
            EventData e = House.GetEventByRef(eventRef);
            return e.Last_Triggered;
        }

        public void Dispose()
        {
            // Stop failures are ignored, so the directory is always restored and the lock released
            // for the next test.
            try { House.Stop(); } catch { }
            Directory.SetCurrentDirectory(_before);
            // A folder that cannot be deleted is left behind without failing the test.
            try { Directory.Delete(Folder, true); } catch { }
            Monitor.Exit(OneAtATime);
        }
    }

    // Test pictures on loopback: /red.png and /blue.png (400x300), /slow.png (after 3 s), /page.html
    // and /text (not a picture). Counts the requests each one gets.
    internal sealed class Pictures
    {
        /// <summary>
        /// One listener on a free loopback port, started in the constructor and never stopped.
        /// </summary>
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, int> _hits = new Dictionary<string, int>();
        internal readonly string Base;

        internal Pictures()
        {
            int port = World.FreePort();
            Base = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(Base);
            _listener.Start();
            // A background thread accepts requests forever and hands each to the thread pool, so
            // the 3-second sleep of /slow.png holds up no other request.
            new Thread(delegate ()
            {
                while (true)
                {
                    HttpListenerContext ctx = _listener.GetContext();
                    ThreadPool.QueueUserWorkItem(delegate { Serve(ctx); });
                }
            }) { IsBackground = true }.Start();
        }

        internal int Hits(string path)
        {
            // Returns 0 for a path never requested.
            lock (_hits) { int n; return _hits.TryGetValue(path, out n) ? n : 0; }
        }

        private void Serve(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath;
            // Counted as the request starts, before any sleep; Hits takes the same lock again,
            // which Monitor allows on the same thread.
            lock (_hits) _hits[path] = Hits(path) + 1;
            byte[] body;
            string type = "image/png";
            // Every other path, including unknown ones, gets a red PNG; only /blue.png is blue.
            if (path == "/page.html") { body = Encoding.UTF8.GetBytes("<html><body style=\"background:#2050c0\"><h1>A page</h1></body></html>"); type = "text/html"; }
            else if (path == "/text") { body = Encoding.UTF8.GetBytes("just some words, not a picture"); type = "text/plain"; }
            else
            {
                if (path == "/slow.png") Thread.Sleep(3000);
                body = Png(path == "/blue.png" ? Color.Blue : Color.Red);
            }
            ctx.Response.ContentType = type;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            // Closing the response sends it; the content type lets the plug-in tell pictures from
            // other answers.
            ctx.Response.Close();
        }

        private static byte[] Png(Color color)
        {
            // A 400x300 picture of one color, the size all the stitching numbers in the tests
            // start from.
            using (var bmp = new Bitmap(400, 300))
            using (var g = Graphics.FromImage(bmp))
            using (var ms = new MemoryStream())
            {
                g.Clear(color);
                bmp.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        internal static Size SizeOf(byte[] picture)
        {
            // Decodes the bytes to read the width and height; bytes that are not a picture make
            // Image.FromStream throw.
            using (var image = Image.FromStream(new MemoryStream(picture))) return image.Size;
        }
    }
}
