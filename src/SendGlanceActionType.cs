/*
 * Defines an event action that refreshes a recipient's glance widget instead of sending an alert.
 * OnNewAction builds the settings page once, with one toggle per profile and five text inputs
 * whose ids all derive from PageId. GetPrettyString and OnRunAction later read those same views
 * back through Ticked and InputVal. At run time the inputs and chosen profiles are packed into an
 * HSPI.ActionRequest and handed to HSPI.QueueGlanceFromAction. Skipped and failed runs are handed
 * over as well, carrying a Skip reason. Each view read is wrapped so that a missing or mistyped
 * view yields empty values instead of an exception.
 */
using System;
using System.Collections.Generic;
using HomeSeer.Jui.Views;
using HomeSeer.PluginSdk.Events;

namespace HSPI_IxneTec
{
    public class SendGlanceActionType : AbstractActionType
    {
        private const string ActionName = "IxneTec: Update a glance (Apple Watch)";
        /// <summary>
        /// Profile toggles are named PageId plus this prefix plus the profile key, so Ticked can
        /// find them and cut the key back out; for a PageId of P and a key abc the id is P-g-toabc.
        /// </summary>
        private const string ToPrefix = "-g-to";

        public SendGlanceActionType(int id, int eventRef, byte[] dataIn,
            ActionTypeCollection.IActionTypeListener listener, bool logDebug = false)
            : base(id, eventRef, dataIn, listener, logDebug)
        {
        }

        public SendGlanceActionType()
        {
        }

        /// <summary>
        /// These ids are recomputed from PageId on each use, so the id written while building the
        /// page is the same one InputVal looks up later.
        /// </summary>
        private string TitleId => PageId + "-g-title";
        private string TextId => PageId + "-g-text";
        private string SubtextId => PageId + "-g-subtext";
        private string CountId => PageId + "-g-count";
        private string PercentId => PageId + "-g-percent";

        protected override string GetName() => ActionName;

        protected override void OnNewAction()
        {
            var profiles = ProfileList();
            var page = PageFactory.CreateEventActionPage(PageId, ActionName)
                .WithLabel(PageId + "-g-hint", string.Empty,
                    "Updates the Pushover glance widget (Apple Watch complication). "
                    + "This does not alert - it replaces what the widget shows. "
                    + "Tick who to update, then fill in at least one field.");

            foreach (var kv in profiles)
            {
                // With exactly one profile its toggle starts switched on; with several, all start
                // off and the user must tick them.
                page.WithView(new ToggleView(PageId + ToPrefix + kv.Key, kv.Value, false)
                {
                    IsEnabled = profiles.Count == 1
                });
            }

            page.WithInput(TitleId, "Title (max 100 chars)", string.Empty, HomeSeer.Jui.Types.EInputType.Text)
                .WithInput(TextId, "Text (the main line)", string.Empty, HomeSeer.Jui.Types.EInputType.Text)
                .WithInput(SubtextId, "Subtext (second line)", string.Empty, HomeSeer.Jui.Types.EInputType.Text)
                .WithInput(CountId, "Count (a number, optional)", string.Empty, HomeSeer.Jui.Types.EInputType.Text)
                .WithInput(PercentId, "Percent 0-100 (optional)", string.Empty, HomeSeer.Jui.Types.EInputType.Text);

            page.WithLabel(PageId + "-tokhint", string.Empty,
                "<span style=\"font-size:12px;color:#5a6b7b;\">Tip: <b>%tokens%</b> work in the title, text and subtext &mdash; "
                + "<code>%dev:Outside Temp%</code> for a live reading, <code>%time%</code>, <code>%event%</code>. "
                + "A glance is where these are most useful: it is how you get a live value onto a watch face without a script. "
                + "Full list and a tester on the <b>Help</b> page.</span>");

            // All later reads go through ConfigPage, so before this assignment Ticked and InputVal
            // see no views and return empty results.
            ConfigPage = page.Page;
        }

        private static List<KeyValuePair<string, string>> ProfileList()
        {
            // When the plugin instance is not available the call is skipped and an empty list is
            // returned, which leaves the page with no profile toggles.
            var list = HSPI.Instance?.GetRecipientKeys();
            return list ?? new List<KeyValuePair<string, string>>();
        }

        private List<KeyValuePair<string, string>> Ticked()
        {
            var chosen = new List<KeyValuePair<string, string>>();
            try
            {
                string prefix = PageId + ToPrefix;
                if (ConfigPage != null)
                {
                    foreach (var v in ConfigPage.Views)
                    {
                        // Only switched-on toggles whose id carries the profile prefix count; the
                        // key is the id text after the prefix, and the name is the profile label
                        // the toggle was built with.
                        if (!(v is ToggleView t)) continue;
                        if (!t.IsEnabled) continue;
                        if (v.Id == null || !v.Id.StartsWith(prefix)) continue;
                        chosen.Add(new KeyValuePair<string, string>(v.Id.Substring(prefix.Length), t.Name ?? string.Empty));
                    }
                }
            }
            catch { }
            // An exception while walking the views returns whatever had been collected up to that
            // point, possibly nothing.
            return chosen;
        }

        private static List<string> NamesOf(List<KeyValuePair<string, string>> pairs)
        {
            var names = new List<string>();
            foreach (var p in pairs)
                names.Add(string.IsNullOrWhiteSpace(p.Value) ? p.Key : p.Value);
            return names;
        }

        /// <summary>
        /// Always reports configured; empty fields or a missing tick are dealt with at run time
        /// instead.
        /// </summary>
        public override bool IsFullyConfigured() => true;
        protected override bool OnConfigItemUpdate(AbstractView configViewChange) => true;

        public override string GetPrettyString()
        {
            try
            {
                var names = NamesOf(Ticked());
                if (names.Count == 0)
                    return "Update a Pushover glance (tick who to update)";
                string who = string.Join(", ", names);
                // The summary shows the main text, else the title, else the count; subtext and
                // percent never appear. Text over 40 characters becomes its first 37 plus "...",
                // so a 50-character text shows as exactly 40.
                string text = InputVal(TextId);
                if (string.IsNullOrWhiteSpace(text)) text = InputVal(TitleId);
                if (string.IsNullOrWhiteSpace(text)) text = InputVal(CountId);
                if (text.Length > 40) text = text.Substring(0, 37) + "...";
                return "Update Pushover glance for '" + who + "'" + (string.IsNullOrWhiteSpace(text) ? string.Empty : ": " + text);
            }
            catch
            {
                return "Update a Pushover glance";
            }
        }

        public override bool OnRunAction()
        {
            var inst = HSPI.Instance;
            if (inst == null) return false;
            try
            {
                HSPI.ActionRequest req = new HSPI.ActionRequest();
                req.EventRef = EventRef;
                req.Title = InputVal(TitleId);
                string text = InputVal(TextId);
                string subtext = InputVal(SubtextId);
                string count = InputVal(CountId);
                string percent = InputVal(PercentId);

                // The action skips only when all five fields are blank, so a glance that sets
                // nothing but a percent still runs.
                if (string.IsNullOrWhiteSpace(req.Title) && string.IsNullOrWhiteSpace(text)
                    && string.IsNullOrWhiteSpace(subtext) && string.IsNullOrWhiteSpace(count) && string.IsNullOrWhiteSpace(percent))
                {
                    req.Skip = "Glance action skipped: every field is empty.";
                    // The skipped request is still queued with its Skip reason, before any
                    // profiles are read, and the event gets false.
                    inst.QueueGlanceFromAction(req, text, subtext, count, percent);
                    return false;
                }

                // When nothing is ticked, a sole profile is used, several profiles produce one
                // empty key-and-name pair (the same marker SendPushActionType adds in this case),
                // and no profiles at all ends in a queued skip.
                req.Profiles = Ticked();
                if (req.Profiles.Count == 0)
                {
                    var profiles = ProfileList();
                    if (profiles.Count == 1) req.Profiles.Add(profiles[0]);
                    else if (profiles.Count > 1) req.Profiles.Add(new KeyValuePair<string, string>(string.Empty, string.Empty));
                    else
                    {
                        req.Skip = "Glance action skipped: no IxneTec profiles are configured.";
                        inst.QueueGlanceFromAction(req, text, subtext, count, percent);
                        return false;
                    }
                }
                // True is returned only here, once a request with recipients has been queued.
                inst.QueueGlanceFromAction(req, text, subtext, count, percent);
                return true;
            }
            catch (Exception)
            {
                // The replacement request carries only EventRef and Skip, and a failure to queue
                // it is swallowed so the event still gets false.
                try { inst.QueueGlanceFromAction(new HSPI.ActionRequest { EventRef = EventRef, Skip = "Glance action error while reading its settings." }, string.Empty, string.Empty, string.Empty, string.Empty); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Reports no device for any ref, even when a %dev:...% token in the text names one.
        /// </summary>
        public override bool ReferencesDeviceOrFeature(int devOrFeatRef) => false;

        private string InputVal(string id)
        {
            try
            {
                // A view that is missing or is not an InputView gives an empty string, so callers
                // never receive null.
                var v = ConfigPage?.GetViewById(id) as InputView;
                return v?.Value ?? string.Empty;
            }
            catch { return string.Empty; }
        }
    }
}
