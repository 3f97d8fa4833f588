// The HomeSeer stand-in's web front, on 127.0.0.1: what a HomeSeer user would click. It serves the
// plug-in's registered pages and hands their posts to PostBackProc, lists events with their actions
// (add, fill in, save, run) and devices with their buttons. Plain pages; it is not HomeSeer's.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using HomeSeer.Jui.Views;
using HomeSeer.PluginSdk.Devices;
using HomeSeer.PluginSdk.Events;

namespace HomeSeer.PluginSdk
{
    internal class WebFront
    {
        private readonly House _house;
        private readonly HttpListener _listener = new HttpListener();

        internal int Port { get; }

        internal WebFront(House house, int port)
        {
            _house = house;
            Port = port;
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            new Thread(Loop) { IsBackground = true, Name = "HomeSeer stand-in web" }.Start();
        }

        internal void Stop()
        {
            try { _listener.Stop(); } catch { }
        }

        private void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch { return; }
                ThreadPool.QueueUserWorkItem(delegate { Handle(ctx); });
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            try
            {
                string path = ctx.Request.Url.AbsolutePath;
                string body = string.Empty;
                if (ctx.Request.HttpMethod == "POST")
                    using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();

                if (path == "/") Answer(ctx, 200, "text/html", Home());
                else if (path == "/events") { if (body.Length > 0) { EventsPost(Form(body)); Redirect(ctx, "/events"); } else Answer(ctx, 200, "text/html", EventsPage()); }
                else if (path == "/devices") { if (body.Length > 0) { DevicesPost(Form(body)); Redirect(ctx, "/devices"); } else Answer(ctx, 200, "text/html", DevicesPage()); }
                else PluginPage(ctx, path, body);
            }
            catch (Exception ex)
            {
                try { Answer(ctx, 500, "text/plain", ex.Message); } catch { }
            }
        }

        // GET /<pluginId>/<page> serves html/<pluginId>/<page> from the current folder; a POST hands
        // its body to the plug-in's PostBackProc.
        private void PluginPage(HttpListenerContext ctx, string path, string body)
        {
            string[] parts = path.Trim('/').Split('/');
            if (parts.Length != 2 || parts[0] != _house.Plugin.Id || parts[1].Contains(".."))
            {
                Answer(ctx, 404, "text/plain", "Not found.");
                return;
            }
            if (ctx.Request.HttpMethod == "POST")
            {
                // The user and rights are always "admin" and 255, whoever posts; HomeSeer hands
                // PostBackProc the name and rights of the user who is logged in.
                Answer(ctx, 200, "application/json", _house.Plugin.PostBackProc(parts[1], body, "admin", 255) ?? string.Empty);
                return;
            }
            string file = Path.Combine("html", parts[0], parts[1]);
            if (!File.Exists(file)) { Answer(ctx, 404, "text/plain", "No such page: " + file); return; }
            Answer(ctx, 200, "text/html", File.ReadAllText(file));
        }

        private string Home()
        {
            var sb = new StringBuilder(Head("HomeSeer stand-in"));
            sb.Append("<h2>Plug-in pages</h2><ul>");
            foreach (var p in _house.Pages)
                sb.Append("<li><a href=\"/").Append(p.Key).Append("\">").Append(_house.Plugin.Name).Append(": ").Append(H(p.Value)).Append("</a></li>");
            sb.Append("</ul><h2><a href=\"/events\">Events</a></h2><ul>");
            foreach (var e in _house.Events) sb.Append("<li>").Append(H(e.Name)).Append("</li>");
            sb.Append("</ul><h2><a href=\"/devices\">Devices</a></h2><ul>");
            foreach (var d in _house.Devices) if (d.Parent == 0) sb.Append("<li>").Append(H(d.Name)).Append("</li>");
            return sb.Append("</ul></body></html>").ToString();
        }

        private string EventsPage()
        {
            var sb = new StringBuilder(Head("Events"));
            List<string> types = _house.ActionTypeNames();
            foreach (var e in _house.Events)
            {
                sb.Append("<fieldset><legend><b>").Append(H(e.Name)).Append("</b> (").Append(H(e.Group)).Append(") last run ")
                  .Append(e.LastRun == DateTime.MinValue ? "never" : e.LastRun.ToString("g")).Append("</legend>");
                List<AbstractActionType> actions = _house.ActionsOf(e.Ref);
                for (int i = 0; i < actions.Count; i++)
                {
                    AbstractActionType a = actions[i];
                    sb.Append("<details><summary>").Append(H(a.GetPrettyString())).Append("</summary><form method=\"post\">")
                      .Append(Hidden("op", "save")).Append(Hidden("event", e.Ref.ToString())).Append(Hidden("action", i.ToString()));
                    if (a.ConfigPage != null) foreach (AbstractView v in a.ConfigPage.Views) sb.Append(View(v));
                    sb.Append("<p><button>Save</button></p></form></details>");
                }
                sb.Append("<form method=\"post\">").Append(Hidden("op", "add")).Append(Hidden("event", e.Ref.ToString())).Append("<select name=\"type\">");
                for (int t = 0; t < types.Count; t++) sb.Append("<option value=\"").Append(t).Append("\">").Append(H(types[t])).Append("</option>");
                sb.Append("</select> <button>Add an action</button></form><form method=\"post\">")
                  .Append(Hidden("op", "run")).Append(Hidden("event", e.Ref.ToString())).Append("<button>Run</button></form></fieldset>");
            }
            return sb.Append("</body></html>").ToString();
        }

        // A view as a plain form field; its name is the view id.
        private static string View(AbstractView v)
        {
            if (v is LabelView l) return "<p>" + (l.Name.Length > 0 ? "<b>" + H(l.Name) + "</b> " : string.Empty) + l.Value + "</p>";
            if (v is ToggleView t)
                return "<p><label><input type=\"checkbox\" name=\"" + H(t.Id) + "\" value=\"1\"" + (t.IsEnabled ? " checked" : string.Empty) + "> " + H(t.Name) + "</label></p>";
            if (v is InputView i)
                return "<p><label>" + H(i.Name) + "<br><input size=\"70\" name=\"" + H(i.Id) + "\" value=\"" + H(i.Value) + "\"></label></p>";
            if (v is SelectListView s)
            {
                var sb = new StringBuilder("<p><label>" + H(s.Name) + "<br><select name=\"" + H(s.Id) + "\">");
                for (int o = 0; o < s.Options.Count; o++)
                    sb.Append("<option value=\"").Append(o).Append('"').Append(o == s.Selection ? " selected" : string.Empty).Append('>').Append(H(s.Options[o])).Append("</option>");
                return sb.Append("</select></label></p>").ToString();
            }
            return string.Empty;
        }

        private void EventsPost(Dictionary<string, string> form)
        {
            int eventRef, index;
            int.TryParse(Get(form, "event"), out eventRef);
            switch (Get(form, "op"))
            {
                case "add":
                    if (int.TryParse(Get(form, "type"), out index)) _house.AddAction(eventRef, index);
                    break;
                case "save":
                    List<AbstractActionType> actions = _house.ActionsOf(eventRef);
                    if (int.TryParse(Get(form, "action"), out index) && index >= 0 && index < actions.Count)
                        _house.SaveAction(actions[index], form);
                    break;
                case "run":
                    _house.TriggerEventByRef(eventRef);
                    break;
            }
        }

        private string DevicesPage()
        {
            var sb = new StringBuilder(Head("Devices"));
            sb.Append("<table border=\"1\" cellpadding=\"4\"><tr><th>Ref</th><th>Name</th><th>Location</th><th>Address</th><th>Value</th><th>Status</th><th></th></tr>");
            foreach (var d in _house.Devices)
            {
                if (d.Parent != 0) continue;
                Row(sb, d, "<b>" + H(d.Name) + "</b>");
                foreach (var f in _house.Devices) if (f.Parent == d.Ref) Row(sb, f, "&nbsp;&nbsp;" + H(f.Name));
            }
            return sb.Append("</table></body></html>").ToString();
        }

        private void Row(StringBuilder sb, House.DeviceRecord d, string name)
        {
            sb.Append("<tr><td>").Append(d.Ref).Append("</td><td>").Append(name).Append("</td><td>").Append(H((d.Location2 + " " + d.Location).Trim()))
              .Append("</td><td>").Append(H(d.Address)).Append("</td><td>").Append(d.Value).Append("</td><td>").Append(H(_house.StatusOf(d))).Append("</td><td>");
            foreach (Button b in d.Buttons)
                sb.Append("<form method=\"post\" style=\"display:inline\">").Append(Hidden("ref", d.Ref.ToString())).Append(Hidden("value", b.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)))
                  .Append("<button>").Append(H(b.Label)).Append("</button></form>");
            sb.Append("</td></tr>");
        }

        private void DevicesPost(Dictionary<string, string> form)
        {
            int featRef;
            double value;
            if (int.TryParse(Get(form, "ref"), out featRef)
                && double.TryParse(Get(form, "value"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value))
                _house.PressButton(featRef, value);
        }

        // ---------------------------------------------------------------- plumbing

        private static string Head(string title)
        {
            return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + H(title) + "</title>"
                 + "<style>body{font-family:sans-serif;margin:20px}fieldset{margin:12px 0}</style></head><body>"
                 + "<p><a href=\"/\">Home</a> | <a href=\"/events\">Events</a> | <a href=\"/devices\">Devices</a></p><h1>" + H(title) + "</h1>";
        }

        private static string Hidden(string name, string value)
        {
            return "<input type=\"hidden\" name=\"" + name + "\" value=\"" + H(value) + "\">";
        }

        private static string H(string s) { return WebUtility.HtmlEncode(s ?? string.Empty); }

        private static string Get(Dictionary<string, string> d, string k) { string v; return d.TryGetValue(k, out v) ? v : string.Empty; }

        private static Dictionary<string, string> Form(string body)
        {
            var form = new Dictionary<string, string>();
            foreach (string pair in body.Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq <= 0) continue;
                form[WebUtility.UrlDecode(pair.Substring(0, eq))] = WebUtility.UrlDecode(pair.Substring(eq + 1));
            }
            return form;
        }

        private static void Redirect(HttpListenerContext ctx, string to)
        {
            ctx.Response.StatusCode = 303;
            ctx.Response.RedirectLocation = to;
            ctx.Response.Close();
        }

        private static void Answer(HttpListenerContext ctx, int status, string type, string text)
        {
            byte[] b = Encoding.UTF8.GetBytes(text);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type + "; charset=utf-8";
            ctx.Response.ContentLength64 = b.Length;
            ctx.Response.OutputStream.Write(b, 0, b.Length);
            ctx.Response.Close();
        }
    }
}
