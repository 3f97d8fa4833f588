using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HSPI_IxneTec
{
    // The Config page's commands, as its script posts them.
    public class ConfigPageTests
    {
        /// <summary>
        /// Reads the configuration file back from the world's folder, so the assertions see what
        /// was persisted rather than the plug-in's in-memory copy.
        /// </summary>
        private static PluginConfig OnDisk(World world)
        {
            return JsonConvert.DeserializeObject<PluginConfig>(File.ReadAllText(World.ConfigPath(world.Folder)));
        }

        [Fact]
        public void SavingThePageKeepsTheNormalisedConfiguration()
        {
            using (var world = new World())
            {
                JObject answer = world.Post("config.html", new
                {
                    cmd = "save",
                    config = new
                    {
                        AppToken = World.Token, HistoryKeep = 99999, EmergencyPollSeconds = 1,
                        Recipients = new[] { new { Name = "Carol", UserKey = World.Alice, Retry = 5 }, new { Name = "Carol", UserKey = World.Bob, Retry = 60 } }
                    }
                });
                Assert.True((bool)answer["ok"], (string)answer["error"]);
                PluginConfig saved = OnDisk(world);
                Assert.Equal(World.Token, saved.AppToken);
                Assert.Equal(5000, saved.HistoryKeep);
                Assert.Equal(5, saved.EmergencyPollSeconds);
                Assert.Equal("Carol", saved.Recipients[0].Name);
                Assert.Equal("Carol (2)", saved.Recipients[1].Name);
                Assert.Equal(30, saved.Recipients[0].Retry);
                // With no default recipient posted, the saved configuration takes the first
                // recipient's name.
                Assert.Equal("Carol", saved.DefaultRecipient);
                Assert.Equal(2, world.Plugin.GetRecipientKeys().Count);
            }
        }

        [Fact]
        public void AKeyCheckKeepsTheDevicesOrShowsPushoversError()
        {
            using (var world = new World(cfg => { }))
            {
                JObject ok = world.Post("config.html", new { cmd = "checkKey", userKey = World.Alice, recipient = "bob" });
                Assert.Equal(new[] { "phone", "tablet" }, ok["devices"].ToObject<string[]>());
                Assert.Equal(new[] { "phone", "tablet" }, OnDisk(world).Find("bob").KnownDevices);

                JObject wrong = world.Post("config.html", new { cmd = "checkKey", userKey = "unobody" });
                Assert.Equal("user identifier is not a valid user, group, or subscribed user key", (string)wrong["error"]);
            }
        }

        [Fact]
        public void ATestSendReachesPushoverAndTheHistory()
        {
            using (var world = new World(cfg => { }))
            {
                string id = Guid.NewGuid().ToString("N");
                JObject answer = world.Post("config.html", new { cmd = "test", recipient = "Bob", title = "Test from %host%", message = "test " + id });
                Assert.True((bool)answer["ok"], (string)answer["error"]);
                // The title's %host% placeholder is filled with the machine name before sending.
                Assert.Equal("Test from " + Environment.MachineName, World.Arrived(World.Bob, "test " + id).Fields["title"]);
                JObject history = (JObject)world.Post("config.html", new { cmd = "config" })["history"][0];
                Assert.Equal("Bob", (string)history["Recipient"]);
                Assert.True((bool)history["Delivered"]);
            }
            // A blank token is refused by the plug-in itself, with the Setup-tab message, rather
            // than by Pushover.
            using (var world = new World(cfg => { cfg.AppToken = string.Empty; }))
            {
                JObject answer = world.Post("config.html", new { cmd = "test", recipient = string.Empty });
                Assert.Equal("No Pushover application API token is configured (Setup tab).", (string)answer["error"]);
            }
        }

        [Fact]
        public void AFollowedEmergencyCanBeCancelledFromThePage()
        {
            // Emergency priority makes Pushover return a receipt that the plug-in then follows;
            // the test relies on Recipients[1] being Bob.
            using (var world = new World(cfg => { cfg.Recipients[1].Priority = 2; }))
            {
                Assert.True((bool)world.Post("config.html", new { cmd = "test", recipient = "Bob", message = "cancel " + Guid.NewGuid() })["ok"]);
                JObject emergency = (JObject)world.Post("config.html", new { cmd = "config" })["emergency"];
                Assert.Equal("Waiting for acknowledgement", (string)emergency["state"]);
                string receipt = World.Pushover.Messages.FindLast(m => m.Fields["user"] == World.Bob).Receipt;

                Assert.True((bool)world.Post("config.html", new { cmd = "cancelEmergency" })["ok"]);
                Assert.True(World.Pushover.ReceiptOf(receipt).Cancelled);
                Assert.Equal("Cancelled", (string)world.Post("config.html", new { cmd = "config" })["emergency"]["state"]);
                // A second cancel fails because no emergency is followed any more after the first.
                Assert.False((bool)world.Post("config.html", new { cmd = "cancelEmergency" })["ok"]);
            }
        }

        [Fact]
        public void TheReviewPromptsAnswersAreKeptAndUnknownCommandsRefused()
        {
            using (var world = new World(cfg =>
            {
                // An install 40 days ago, together with SendsBeforeAsking delivered records
                // written to history.json beside the config file, makes the prompt due on the
                // first config request.
                cfg.InstalledUtc = ReviewPrompt.Stamp(DateTime.UtcNow.AddDays(-40));
                var sent = new HSPI.SendRecord[ReviewPrompt.SendsBeforeAsking];
                for (int i = 0; i < sent.Length; i++) sent[i] = new HSPI.SendRecord { Recipient = "Bob", Delivered = true };
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(cfg.FilePath), "history.json"), JsonConvert.SerializeObject(sent));
            }))
            {
                Assert.True((bool)world.Post("config.html", new { cmd = "config" })["review"]["due"]);
                Assert.False((bool)world.Post("config.html", new { cmd = "reviewSnooze" })["review"]["due"]);
                double days = (ReviewPrompt.Parse(OnDisk(world).ReviewSnoozeUntilUtc) - DateTime.UtcNow).TotalDays;
                // The snooze is stored about SnoozeDays ahead; the one-day lower bound allows for
                // the time that has passed since it was set.
                Assert.InRange(days, ReviewPrompt.SnoozeDays - 1, ReviewPrompt.SnoozeDays);

                Assert.True((bool)world.Post("config.html", new { cmd = "reviewDismiss" })["ok"]);
                Assert.True(OnDisk(world).ReviewDismissed);
                Assert.Equal("You have asked not to be reminded. Nothing will pop up.", (string)world.Post("config.html", new { cmd = "config" })["review"]["explain"]);

                JObject unknown = world.Post("config.html", new { cmd = "frobnicate" });
                Assert.False((bool)unknown["ok"]);
                Assert.Equal("Unknown command: frobnicate", (string)unknown["error"]);
            }
        }
    }
}
