/*
 * Defines the event action that sends a notification to chosen profiles. It can override the
 * profile's priority and sound, attach a picture, and name follow-up events for an acknowledged or
 * unanswered emergency. OnNewAction builds the settings page once from lists fetched from
 * HSPI.Instance: profiles, events, sounds, stitch groups and image sources, each dropdown with a
 * placeholder at index 0. OnRunAction reads those views back by their PageId-derived ids, fills an
 * HSPI.ActionRequest with its SendOptions and image fields, and passes it to HSPI.QueueFromAction.
 * The readers treat a missing view, a placeholder or an exception as no choice, returning empty,
 * null, false or int.MinValue.
 */
using System;
using System.Collections.Generic;
using HomeSeer.Jui.Views;
using HomeSeer.PluginSdk.Events;

namespace HSPI_IxneTec
{
    public class SendPushActionType : AbstractActionType
    {
        private const string ActionName = "IxneTec: Send a notification";
        /// <summary>
        /// Profile toggle ids are PageId plus this prefix plus the profile key. The tokens label id
        /// PageId-tokhint also begins with PageId-to, so Ticked relies on its ToggleView check to
        /// pass over it.
        /// </summary>
        private const string ToPrefix = "-to";
        /// <summary>
        /// These four placeholders are always option 0 in their dropdowns; the readers treat
        /// selection 0, and any option whose text equals the placeholder, as no choice.
        /// </summary>
        private const string UseProfileSound = "(the profile's sound)";
        private const string NoFollowUp = "(nothing)";
        private const string AllSourcesGroup = "(all image sources)";
        private const string NoImageSource = "(none)";

        public SendPushActionType(int id, int eventRef, byte[] dataIn,
            ActionTypeCollection.IActionTypeListener listener, bool logDebug = false)
            : base(id, eventRef, dataIn, listener, logDebug)
        {
        }

        public SendPushActionType()
        {
        }

        /// <summary>
        /// All ids are recomputed from PageId on each use, so the building code and the readers
        /// agree without storing anything.
        /// </summary>
        private string PrioLowestId => PageId + "-p-lowest";
        private string PrioLowId => PageId + "-p-low";
        private string PrioHighId => PageId + "-p-high";
        private string PrioEmergId => PageId + "-p-emerg";
        private string AckEventId => PageId + "-ack-event";
        private string ExpEventId => PageId + "-exp-event";
        private string TitleId => PageId + "-title";
        private string MsgId => PageId + "-message";
        private string SoundId => PageId + "-sound";
        private string ImageId => PageId + "-image";
        private string ImgStitchId => PageId + "-img-stitch";
        private string ImgSingleId => PageId + "-img-single";
        private string ImgPickId => PageId + "-img-pick";
        private string ImgUrlId => PageId + "-img-url";
        private string ImgGroupId => PageId + "-img-group";

        protected override string GetName() => ActionName;

        protected override void OnNewAction()
        {
            var profiles = ProfileList();

            string hint = profiles.Count == 0
                ? "No IxneTec profiles are configured yet. Open Plugins &rarr; IxneTec &rarr; Config, set up your account, then re-add this action."
                : "Tick who to notify, then type the message. Priority and sound can be overridden below for this event; leave the priority toggles off and the sound on &ldquo;(the profile's sound)&rdquo; to use the profile's settings from the IxneTec Config page. Devices, emergency retry/expire and the supplementary URL always come from the profile. HomeSeer replacement variables work in the title and message.";

            var page = PageFactory.CreateEventActionPage(PageId, ActionName)
                .WithLabel(PageId + "-hint", string.Empty, hint);

            foreach (var kv in profiles)
            {
                // A lone profile starts ticked; with several, all start off.
                page.WithView(new ToggleView(PageId + ToPrefix + kv.Key, kv.Value, false)
                {
                    IsEnabled = profiles.Count == 1
                });
            }

            page.WithInput(TitleId, "Title (blank = the default title)", string.Empty, HomeSeer.Jui.Types.EInputType.Text)
                .WithInput(MsgId, "Message", string.Empty, HomeSeer.Jui.Types.EInputType.Text);

            page.WithLabel(PageId + "-tokhint", string.Empty,
                "<span style=\"font-size:12px;color:#5a6b7b;\">Tip: <b>%tokens%</b> work in both boxes &mdash; "
                + "<code>%time%</code>, <code>%dayofweek%</code>, <code>%event%</code> (the name of this event), "
                + "<code>%dev:Garage Door%</code> for a device's status. The full list, with live examples and a tester, is on the plugin's <b>Help</b> page. "
                + "HomeSeer's own $-variables still work too.</span>");

            page.WithLabel(PageId + "-plabel", string.Empty,
                "<b>Priority for this event</b> - leave all four off to use the profile's own priority. If more than one is on, the highest wins.");
            // The four priority toggles start off, which PriorityFromToggles reads as keeping the
            // profile's priority. They are independent, so several can be on at once.
            page.WithView(new ToggleView(PrioHighId, "High (1) - bypasses quiet hours", false) { IsEnabled = false })
                .WithView(new ToggleView(PrioEmergId, "Emergency (2) - repeats until acknowledged", false) { IsEnabled = false })
                .WithView(new ToggleView(PrioLowId, "Low (-1) - no sound or vibration", false) { IsEnabled = false })
                .WithView(new ToggleView(PrioLowestId, "Lowest (-2) - no alert at all", false) { IsEnabled = false });

            // What should happen when somebody acknowledges, or when nobody does. Only meaningful
            // for emergency priority - the label says so.
            var events = new List<string> { NoFollowUp };
            // Without a plugin instance only "(nothing)" is offered, and the acknowledgement label
            // then tells the user to create an event first.
            var eventList = HSPI.Instance?.EventList();
            if (eventList != null) events.AddRange(eventList);

            page.WithLabel(PageId + "-acklabel", string.Empty,
                events.Count <= 1
                    ? "<b>When this emergency is answered</b> - no other HomeSeer events exist yet. Create the event you want to run (for example \"Shut off the water\"), then re-add this action to choose it here."
                    : "<b>When this emergency is answered</b> - applies to <i>Emergency</i> priority only. Pick the event to run when somebody presses <b>Acknowledge</b>, and optionally another for when <b>nobody</b> does. Acknowledging from the phone, from a wall tablet, or from the plugin's own device all count. <span style=\"color:#5a6b7b;\">This needs <b>Emergency acknowledgement</b> switched on, on the plugin's Setup page.</span>");
            // Both follow-up dropdowns share one list and start on "(nothing)"; FollowUp later
            // returns the chosen event's text as listed here, not an id.
            page.WithDropDownSelectList(AckEventId, "When acknowledged, run this event", events, 0);
            page.WithDropDownSelectList(ExpEventId, "When nobody answers, run this event", events, 0);

            // Offer the sounds the plugin knows of, after the option to keep the profile's sound.
            var sounds = new List<string> { UseProfileSound };
            var soundList = HSPI.Instance?.GetSoundNames();
            if (soundList != null) sounds.AddRange(soundList);
            // Index 0 is the profile-sound placeholder, which is what lets SoundOverride treat
            // selection 0 as null.
            page.WithDropDownSelectList(SoundId, "Sound for this event", sounds, 0);

            // Picture for this event. Pushover takes one image per message, so the useful shapes
            // are: one curated source, or a stitch group combined by the plugin into a single grid.
            var sources = ImageList();
            page.WithLabel(PageId + "-ilabel", string.Empty,
                sources.Count == 0
                    ? "<b>Picture</b> - no image sources are set up yet. Add camera snapshot URLs on the IxneTec <b>Images</b> page and re-add this action to pick them here. You can still attach a file from this machine, or fetch a one-off URL."
                    : "<b>Picture</b> - Pushover allows one image per notification. Tick <i>stitched</i> and choose a group (for example &ldquo;Front Cams&rdquo;) to combine those cameras into one grid, or pick a single source instead. A URL or a file path overrides both. Leave everything blank for no picture.");
            // The stitch and single toggles are independent; when both are on, ApplyImageChoice
            // tries the single source first.
            page.WithView(new ToggleView(ImgStitchId, "Stitched image - several cameras combined into one grid", false) { IsEnabled = false });
            var stitchOptions = new List<string> { AllSourcesGroup };
            foreach (var gp in GroupList()) stitchOptions.Add(gp.Value);
            // The options are group labels, the Value side of GetStitchGroupKeys, so the group
            // later stored in the request is that label text.
            page.WithDropDownSelectList(ImgGroupId, "...using this stitch group", stitchOptions, 0);
            page.WithView(new ToggleView(ImgSingleId, "Single image from the list below", false) { IsEnabled = false });
            var imgOptions = new List<string> { NoImageSource };
            // The picker likewise lists source labels, not the keys ImageList returns.
            foreach (var kv in sources) imgOptions.Add(kv.Value);
            page.WithDropDownSelectList(ImgPickId, "Image source", imgOptions, 0);

            page.WithInput(ImgUrlId, "...or fetch this URL (optional)", string.Empty, HomeSeer.Jui.Types.EInputType.Text)
                .WithInput(ImageId, "...or attach this file from this machine (optional, full path)", string.Empty, HomeSeer.Jui.Types.EInputType.Text);

            // The readers below all go through ConfigPage, so before this assignment they return
            // empty, null or false.
            ConfigPage = page.Page;
        }

        /// <summary>Stitch groups the user built on the Image sources page.</summary>
        private static List<KeyValuePair<string, string>> GroupList()
        {
            // A missing plugin instance gives an empty list, leaving only the "(all image
            // sources)" option.
            var list = HSPI.Instance?.GetStitchGroupKeys();
            return list ?? new List<KeyValuePair<string, string>>();
        }

        /// <summary>
        /// Image sources the user curated on the Image sources page, keyed by source id, labelled
        /// with their friendly name.
        /// </summary>
        private static List<KeyValuePair<string, string>> ImageList()
        {
            var list = HSPI.Instance?.GetImageSourceKeys();
            return list ?? new List<KeyValuePair<string, string>>();
        }

        private static List<KeyValuePair<string, string>> ProfileList()
        {
            var list = HSPI.Instance?.GetRecipientKeys();
            return list ?? new List<KeyValuePair<string, string>>();
        }

        public override bool IsFullyConfigured() => true;
        protected override bool OnConfigItemUpdate(AbstractView configViewChange) => true;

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
                        // Passes over non-toggle views (such as the -tokhint label, whose id
                        // shares the prefix), switched-off toggles and toggles outside the prefix;
                        // the key is the id text after the prefix, and the name is the toggle
                        // label.
                        if (!(v is ToggleView t)) continue;
                        if (!t.IsEnabled) continue;
                        if (v.Id == null || !v.Id.StartsWith(prefix)) continue;
                        chosen.Add(new KeyValuePair<string, string>(v.Id.Substring(prefix.Length), t.Name ?? string.Empty));
                    }
                }
            }
            catch { }
            // An exception while walking the views returns whatever had been collected up to that
            // point.
            return chosen;
        }

        /// <summary>
        /// Turn the image group of THIS event into a <see cref="HSPI.ActionRequest"/>. Precedence:
        /// a file path, then a URL, then a single chosen source, then a stitch group.
        /// </summary>
        private void ApplyImageChoice(HSPI.ActionRequest req)
        {
            // The trimmed value only decides the mode; the path itself travels in
            // Options.Attachment, set in OnRunAction, so a box holding only spaces does not select
            // file mode.
            string file = (InputVal(ImageId) ?? string.Empty).Trim();
            if (file.Length > 0)
            {
                req.ImageMode = "file";
                return;
            }
            // A URL is stored trimmed in ImageUrl and wins over both dropdown choices.
            string url = (InputVal(ImgUrlId) ?? string.Empty).Trim();
            if (url.Length > 0)
            {
                req.ImageMode = "url";
                req.ImageUrl = url;
                return;
            }
            if (Toggled(ImgSingleId))
            {
                // If single is on but the picker is still on "(none)", the code falls through to
                // the stitch check instead of returning.
                string key = PickedSource();
                if (!string.IsNullOrEmpty(key))
                {
                    // ImageSourceKey receives the picker's option text, which is a source label
                    // from ImageList.
                    req.ImageMode = "single";
                    req.ImageSourceKey = key;
                    return;
                }
            }
            if (Toggled(ImgStitchId))
            {
                req.ImageMode = "stitched";
                // With "(all image sources)" chosen, PickedFrom returns empty, so a stitched
                // request with an empty ImageSourceKey stands for all sources; otherwise it holds
                // the group label.
                req.ImageSourceKey = PickedFrom(ImgGroupId, AllSourcesGroup);
                return;
            }
            // Nothing chosen leaves an empty mode, which stands for no picture.
            req.ImageMode = string.Empty;
        }

        /// <summary>The source chosen in this event's picker, or empty for none.</summary>
        private string PickedSource()
        {
            return PickedFrom(ImgPickId, NoImageSource);
        }

        /// <summary>A dropdown's chosen option; no selection or the placeholder both mean "none chosen".</summary>
        private string PickedFrom(string viewId, string placeholder)
        {
            try
            {
                if (ConfigPage != null)
                    foreach (var v in ConfigPage.Views)
                        if (v is SelectListView d && v.Id == viewId)
                        {
                            // Selection -1 (nothing selected) and 0 (the placeholder) both mean
                            // none; an index past the option list lets the loop go on and ends in
                            // an empty result.
                            if (d.Selection <= 0) return string.Empty;
                            if (d.Options != null && d.Selection < d.Options.Count)
                            {
                                string opt = d.Options[d.Selection];
                                return opt == placeholder ? string.Empty : opt;
                            }
                        }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>Whether one of this event's toggles is switched on.</summary>
        private bool Toggled(string id)
        {
            try
            {
                if (ConfigPage != null)
                    foreach (var v in ConfigPage.Views)
                        if (v is ToggleView t && v.Id == id) return t.IsEnabled;
            }
            catch { }
            return false;
        }

        private static List<string> NamesOf(List<KeyValuePair<string, string>> pairs)
        {
            var names = new List<string>();
            foreach (var p in pairs)
                names.Add(string.IsNullOrWhiteSpace(p.Value) ? p.Key : p.Value);
            return names;
        }

        public override string GetPrettyString()
        {
            try
            {
                var names = NamesOf(Ticked());
                string msg = InputVal(MsgId);
                // The missing-tick text takes precedence over the empty-message text when both
                // apply.
                if (names.Count == 0)
                    return "Send a Pushover notification (tick who to notify)";
                if (string.IsNullOrWhiteSpace(msg))
                    return "Send Pushover to " + string.Join(", ", names) + " (no message yet)";

                // A message over 60 characters becomes its first 57 plus "...", so a 100-character
                // message shows as exactly 60.
                if (msg.Length > 60) msg = msg.Substring(0, 57) + "...";
                int p = PriorityFromToggles();
                // PriorityFromToggles returns only 2, 1, -1, -2 or int.MinValue, so the last
                // branch is reached only for -2.
                string pp = p == int.MinValue ? string.Empty
                    : p == 2 ? " [EMERGENCY]" : p == 1 ? " [High]" : p == -1 ? " [Low]" : " [Lowest]";
                return "Send Pushover to " + string.Join(", ", names) + ": " + msg + pp;
            }
            catch
            {
                return "Send a Pushover notification";
            }
        }

        public override bool OnRunAction()
        {
            var inst = HSPI.Instance;
            // Without a plugin instance nothing is queued or logged, and the event gets false.
            if (inst == null) return false;
            try
            {
                HSPI.ActionRequest req = new HSPI.ActionRequest();
                req.EventRef = EventRef;

                // A skipped action is still handed to QueueFromAction with its reason, so it shows
                // in the log - an action that silently does nothing is the worst kind of failure.
                req.Message = InputVal(MsgId);
                req.Title = InputVal(TitleId);
                // Follow-up events are read before the message check, so even a skipped request
                // carries them.
                req.AckEvent = FollowUp(AckEventId);
                req.ExpireEvent = FollowUp(ExpEventId);
                // Only the message is required; a blank title is allowed through.
                if (string.IsNullOrWhiteSpace(req.Message))
                {
                    req.Skip = "Event action skipped: the IxneTec message is empty.";
                    inst.QueueFromAction(req);
                    return false;
                }

                req.Profiles = Ticked();
                if (req.Profiles.Count == 0)
                {
                    // No checkbox ticked. If exactly one profile exists it is unambiguous -
                    // treat it as the answer rather than failing, so single-profile users never lose an event to a forgotten tick.
                    var profiles = ProfileList();
                    if (profiles.Count == 1)
                        req.Profiles.Add(profiles[0]);
                    else if (profiles.Count > 1)
                        req.Profiles.Add(new KeyValuePair<string, string>(string.Empty, string.Empty)); // empty = every profile
                    else
                    {
                        req.Skip = "Event action skipped: no IxneTec profiles are configured.";
                        inst.QueueFromAction(req);
                        return false;
                    }
                }

                // Attachment takes the file box as typed, and ApplyImageChoice reads the same box
                // again to decide the image mode.
                req.Options = new HSPI.SendOptions
                {
                    Attachment = InputVal(ImageId),
                    Priority = PriorityFromToggles(),   // int.MinValue = use the profile's priority
                    Sound = SoundOverride()             // null   = use the profile's sound
                };
                // ApplyImageChoice sets only the image fields on req and leaves Options untouched.
                ApplyImageChoice(req);

                inst.QueueFromAction(req);
                // True is returned only here, after a request with recipients has been queued.
                return true;
            }
            catch (Exception)
            {
                // The replacement request carries only EventRef and Skip, and a failure to queue
                // it is swallowed so the event still gets false.
                try { inst.QueueFromAction(new HSPI.ActionRequest { EventRef = EventRef, Skip = "Event action error while reading its settings." }); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Reports no device for any ref, even for a device named in a %dev:...% token.
        /// </summary>
        public override bool ReferencesDeviceOrFeature(int devOrFeatRef) => false;

        /// <summary>
        /// The priority ticked in this event's action, or int.MinValue when none is - which
        /// means "use the profile's own priority".
        /// </summary>
        private int PriorityFromToggles()
        {
            // Checked from highest to lowest, so with Emergency and Low both on the result is 2;
            // with all off it is int.MinValue.
            if (Toggle(PrioEmergId)) return 2;
            if (Toggle(PrioHighId)) return 1;
            if (Toggle(PrioLowId)) return -1;
            if (Toggle(PrioLowestId)) return -2;
            return int.MinValue;
        }

        /// <summary>
        /// The sound chosen in this event's action, or null when there is none - meaning
        /// "use the profile's own sound". Reads the dropdown the user is shown, falling back to
        /// a typed value when the view is not a dropdown.
        /// </summary>
        private string SoundOverride()
        {
            try
            {
                if (ConfigPage?.GetViewById(SoundId) is SelectListView d)
                {
                    if (d.Selection <= 0) return null;   // "(the profile's sound)"
                    // The option text is compared with the placeholder and trimmed; a blank or
                    // placeholder text gives null.
                    string s = d.GetSelectedOption();
                    return string.IsNullOrWhiteSpace(s) || s == UseProfileSound ? null : s.Trim();
                }
            }
            catch { }

            // Reached when the view is missing, is not a dropdown, or reading it threw; InputVal
            // gives empty unless the view is an InputView, and a blank value becomes null.
            string typed = InputVal(SoundId);
            return string.IsNullOrWhiteSpace(typed) ? null : typed.Trim();
        }

        /// <summary>The event chosen from a follow-up dropdown, as shown in the dropdown, or empty to run nothing.</summary>
        private string FollowUp(string id)
        {
            try
            {
                // A missing or non-dropdown view means no follow-up event.
                if (!(ConfigPage?.GetViewById(id) is SelectListView d)) return string.Empty;
                if (d.Selection <= 0) return string.Empty;   // "(nothing)"
                string picked = d.GetSelectedOption();
                if (string.IsNullOrWhiteSpace(picked) || picked == NoFollowUp) return string.Empty;

                // The event comes back as its trimmed dropdown text, naming it as EventList listed
                // it when the page was built.
                return picked.Trim();
            }
            catch { return string.Empty; }
        }

        private bool Toggle(string id)
        {
            try
            {
                // Follows the same rule as Toggled but looks the view up through GetViewById; a
                // missing view or an exception gives false.
                return ConfigPage?.GetViewById(id) is ToggleView t && t.IsEnabled;
            }
            catch { return false; }
        }

        private string InputVal(string id)
        {
            try
            {
                // A view that is missing or is not an InputView yields an empty string, never
                // null.
                var v = ConfigPage?.GetViewById(id) as InputView;
                return v?.Value ?? string.Empty;
            }
            catch { return string.Empty; }
        }
    }
}
