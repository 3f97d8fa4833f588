// Starts the Pushover API stand-in (see PushoverApi.cs) from the command line:
//   port=8091 token=APPTOKEN user=USERKEY:phone,tablet   (token= and user= may be repeated)
// and runs until Ctrl+C or the end of standard input.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Pushover.StandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 8091;
            var tokens = new List<string>();
            var users = new Dictionary<string, List<string>>();
            foreach (string a in args)
            {
                if (a.StartsWith("port=")) int.TryParse(a.Substring(5), out port);
                else if (a.StartsWith("token=")) tokens.Add(a.Substring(6));
                else if (a.StartsWith("user="))
                {
                    string[] parts = a.Substring(5).Split(new[] { ':' }, 2);
                    users[parts[0]] = new List<string>(parts.Length > 1 ? parts[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries) : new string[0]);
                }
            }
            var api = new PushoverApi(port, tokens, users);
            Console.WriteLine("Pushover stand-in on http://127.0.0.1:" + port + "/1/ with " + tokens.Count + " app token(s) and " + users.Count + " user key(s).");
            Console.WriteLine("Point the plug-in at it with IXNETEC_PUSHOVER_API=http://127.0.0.1:" + port + "/1/ ; what it received: http://127.0.0.1:" + port + "/received.json");
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += delegate (object s, ConsoleCancelEventArgs e) { e.Cancel = true; stop.Set(); };
            new Thread(delegate () { try { while (Console.In.ReadLine() != null) { } } catch { } stop.Set(); }) { IsBackground = true }.Start();
            stop.WaitOne();
            api.Stop();
        }
    }
}
