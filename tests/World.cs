using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using HomeSeer.PluginSdk;
using Pushover.StandIn;

namespace HSPI_IxneTec
{
    // The plug-in started on the HomeSeer stand-in in a temporary folder, as HomeSeer would start it,
    // with the one Pushover stand-in that the client is pointed at for the whole run.
    internal sealed class World : IDisposable
    {
        internal const string Token = "apptoken000000000000000000000";
        internal const string Alice = "ualice00000000000000000000000";
        internal const string Bob = "ubob0000000000000000000000000";

        internal static readonly PushoverApi Pushover = StartPushover();

        private static readonly object OneAtATime = new object();
        private readonly string _before;

        internal readonly string Folder;
        internal readonly House House;
        internal readonly HSPI Plugin;

        internal World(Action<PluginConfig> setUp = null)
        {
            Monitor.Enter(OneAtATime);
            _before = Directory.GetCurrentDirectory();
            Folder = Path.Combine(Path.GetTempPath(), "ixnetec-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Path.Combine(Folder, "Data", "IxneTec"));
            if (setUp != null)
            {
                var cfg = new PluginConfig { FilePath = Path.Combine(Folder, "Data", "IxneTec", "IxneTec.json") };
                setUp(cfg);
                cfg.Normalize();
                cfg.Save();
            }
            Directory.SetCurrentDirectory(Folder);
            Plugin = new HSPI();
            House = House.Start(Plugin, new[] { "house=" + Path.Combine(_before, "house.json"), "port=0" }, null);
        }

        private static PushoverApi StartPushover()
        {
            int port = FreePort();
            var users = new Dictionary<string, List<string>>
            {
                { Alice, new List<string> { "phone", "tablet" } },
                { Bob, new List<string> { "watch" } }
            };
            var api = new PushoverApi(port, new[] { Token }, users);
            Environment.SetEnvironmentVariable("IXNETEC_PUSHOVER_API", "http://127.0.0.1:" + port + "/1/");
            return api;
        }

        internal static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // Waits up to the given seconds for a condition that a background thread brings about.
        internal static bool Eventually(Func<bool> condition, int seconds = 20)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                if (condition()) return true;
                Thread.Sleep(100);
            }
            return condition();
        }

        internal bool Logged(string part)
        {
            lock (House.LogLines) foreach (string line in House.LogLines) if (line.Contains(part)) return true;
            return false;
        }

        public void Dispose()
        {
            try { House.Stop(); } catch { }
            Directory.SetCurrentDirectory(_before);
            try { Directory.Delete(Folder, true); } catch { }
            Monitor.Exit(OneAtATime);
        }
    }
}
