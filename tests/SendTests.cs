/*
 * Runs the send action end to end. An event action is configured with World.Action, or an
 * HSPI.ActionRequest is queued directly. The resulting messages are then looked up on the
 * PushoverApi server by user and exact text. World adds the recipients alice (device phone, sound
 * bike) and bob (priority -1) before setUp runs, and FrontCams is a setUp that other test classes
 * reuse. Every check waits with World.Arrived or World.Logged rather than reading at once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Pushover.StandIn;
using Xunit;

namespace HSPI_IxneTec
{
    // The "Send a notification" action, from an event to the Pushover stand-in.
    public class SendTests
    {
        // Two pictures on loopback in the group "Front Cams", stitched two across at 320 wide.
        internal static void FrontCams(PluginConfig cfg)
        {
            // Red leaves Order unset and blue sets Order 1, so red fills the first cell and blue
            // the second.
            cfg.ImageSources.Add(new ImageSource { Id = "red", Name = "Red", Url = World.Pictures.Base + "red.png" });
            cfg.ImageSources.Add(new ImageSource { Id = "blue", Name = "Blue", Url = World.Pictures.Base + "blue.png", Order = 1 });
            cfg.StitchGroups.Add(new StitchGroup { Id = "front", Name = "Front Cams", SourceIds = new List<string> { "red", "blue" } });
            // Each 400x300 picture is scaled to a 320-wide cell of 320x240, so two side by side
            // make 640x240.
            cfg.StitchCellWidth = 320;
            cfg.StitchLabels = false;
        }

        [Fact]
        public void AnEventSendsTheFilledMessageWithItsOverridesAndOneStitchedGrid()
        {
            using (var world = new World(FrontCams))
            {
                string id = Guid.NewGuid().ToString("N");
                // Both recipients are ticked, and the message mixes event and device tokens with
                // the unique id. The overrides set priority high, sound siren, and stitching of
                // Front Cams.
                world.Action(1, 0, "-toalice", "1", "-tobob", "1", "-message", "%event%: the garage is %dev:Garage Door% " + id,
                    "-p-high", "1", "-sound", "siren", "-img-stitch", "1", "-img-group", "Front Cams");
                // Triggering event 1 runs the action: %event% becomes the event's name and the
                // device token the device's status.
                world.House.TriggerEventByRef(1);

                foreach (string user in new[] { World.Alice, World.Bob })
                {
                    PushoverApi.Message m = World.Arrived(user, "Front door opened: the garage is Closed " + id);
                    Assert.NotNull(m);
                    // No title was given, and the title arrives as HomeSeer.
                    Assert.Equal("HomeSeer", m.Fields["title"]);
                    Assert.Equal("1", m.Fields["priority"]);
                    Assert.Equal("siren", m.Fields["sound"]);
                    Assert.Equal("image/jpeg", m.AttachmentType);
                    // Both users get the same stitched grid of two 320x240 cells.
                    Assert.Equal(new Size(640, 240), Pictures.SizeOf(m.Attachment));
                }
            }
        }

        [Fact]
        public void RecipientsDefaultsAndSkipsFollowTheRules()
        {
            using (var world = new World(cfg =>
            {
                cfg.DefaultTitle = "House";
                // carol has the same user key as alice but is switched off, so her copy must never
                // be sent.
                cfg.Recipients.Add(new Recipient { Id = "carol", Name = "Carol", UserKey = World.Alice, Enabled = false });
            }))
            {
                string id = Guid.NewGuid().ToString("N");
                // An empty key is every enabled recipient; no override keeps each one's own priority and sound.
                world.Plugin.QueueFromAction(new HSPI.ActionRequest { Message = "everyone " + id, Profiles = { new KeyValuePair<string, string>(string.Empty, string.Empty) } });
                // alice keeps her device and sound, and bob his priority -1, because no override
                // was given.
                PushoverApi.Message alice = World.Arrived(World.Alice, "everyone " + id);
                PushoverApi.Message bob = World.Arrived(World.Bob, "everyone " + id);
                Assert.Equal("House", alice.Fields["title"]);
                Assert.Equal("bike", alice.Fields["sound"]);
                Assert.Equal("phone", alice.Fields["device"]);
                Assert.False(alice.Fields.ContainsKey("priority"));
                Assert.Equal("-1", bob.Fields["priority"]);
                Assert.False(bob.Fields.ContainsKey("sound"));
                // Exactly one copy for the shared key shows that the switched-off carol was not
                // sent as well.
                Assert.Single(World.Pushover.Messages.FindAll(m => m.Fields["message"] == "everyone " + id && m.Fields["user"] == World.Alice));

                // A switched-off recipient and an unknown id are each skipped with a log line,
                // while alice, in the same list, still gets the message.
                world.Plugin.QueueFromAction(new HSPI.ActionRequest
                {
                    Message = "some " + id,
                    Profiles = { new KeyValuePair<string, string>("carol", "Carol"), new KeyValuePair<string, string>("ghost", "Ghost"), new KeyValuePair<string, string>("alice", "Alice") }
                });
                Assert.NotNull(World.Arrived(World.Alice, "some " + id));
                Assert.True(world.Logged("skipped for Carol: that recipient is switched off"));
                // An unknown id is logged by its quoted display text.
                Assert.True(world.Logged("skipped for \"Ghost\""));

                // A message of only spaces counts as empty, so the action logs a skip instead of
                // sending; Logged waits up to 5 seconds for the line.
                world.Action(2, 0, "-toalice", "1", "-message", "  ");
                world.House.TriggerEventByRef(2);
                Assert.True(world.Logged("Event action skipped: the IxneTec message is empty.", 5));
            }
        }

        [Fact]
        public void EachPictureModeAttachesItsPicture()
        {
            string file = Path.Combine(Path.GetTempPath(), "ixnetec-" + Guid.NewGuid().ToString("N") + ".gif");
            // A 6-byte file starting with GIF; file mode sends it as it is, which the 6-byte
            // attachment shows.
            File.WriteAllBytes(file, new byte[] { (byte)'G', (byte)'I', (byte)'F', 1, 2, 3 });
            try
            {
                using (var world = new World(cfg =>
                {
                    FrontCams(cfg);
                    // A page source captured at a 400x240 viewport after a 200 ms wait; Order 2
                    // puts it third in the stitched grid.
                    cfg.ImageSources.Add(new ImageSource { Name = "Dashboard", Kind = "page", Url = World.Pictures.Base + "page.html", ViewportWidth = 400, ViewportHeight = 240, WaitMs = 200, Order = 2 });
                }))
                {
                    string id = Guid.NewGuid().ToString("N");
                    var modes = new[]
                    {
                        new HSPI.ActionRequest { ImageMode = "file", Options = new HSPI.SendOptions { Attachment = " " + file + " " } },
                        new HSPI.ActionRequest { ImageMode = "url", ImageUrl = World.Pictures.Base + "red.png" },
                        new HSPI.ActionRequest { ImageMode = "single", ImageSourceKey = "Blue" },
                        new HSPI.ActionRequest { ImageMode = "single", ImageSourceKey = "Dashboard" },
                        new HSPI.ActionRequest { ImageMode = "stitched", ImageSourceKey = string.Empty }
                    };
                    foreach (HSPI.ActionRequest req in modes)
                    {
                        // ImageSourceKey is null for file and url and concatenates as empty,
                        // giving texts such as "file  " plus the id, with two spaces, as the
                        // lookups below expect.
                        req.Message = req.ImageMode + " " + req.ImageSourceKey + " " + id;
                        req.Profiles.Add(new KeyValuePair<string, string>("alice", "Alice"));
                        world.Plugin.QueueFromAction(req);
                    }
                    Assert.Equal(6, World.Arrived(World.Alice, "file  " + id).AttachmentBytes);
                    Assert.Equal(new Size(400, 300), Pictures.SizeOf(World.Arrived(World.Alice, "url  " + id).Attachment));
                    Assert.Equal(new Size(400, 300), Pictures.SizeOf(World.Arrived(World.Alice, "single Blue " + id).Attachment));
                    // Page captures need the browser, so these lookups wait up to 60 seconds.
                    Assert.Equal(new Size(400, 240), Pictures.SizeOf(World.Arrived(World.Alice, "single Dashboard " + id, 60).Attachment));
                    // Every enabled source: the two pictures and the page, two across.
                    Assert.Equal(new Size(640, 480), Pictures.SizeOf(World.Arrived(World.Alice, "stitched  " + id, 60).Attachment));
                }
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void APictureThatCannotBeMadeStillSendsTheText()
        {
            using (var world = new World(FrontCams))
            {
                string id = Guid.NewGuid().ToString("N");
                // /text answers with plain text, so the picture cannot be made.
                var req = new HSPI.ActionRequest { Message = "no picture " + id, ImageMode = "url", ImageUrl = World.Pictures.Base + "text" };
                req.Profiles.Add(new KeyValuePair<string, string>("bob", "Bob"));
                world.Plugin.QueueFromAction(req);
                // The message still arrives, with no attachment, and the reason is logged.
                Assert.Equal(0, World.Arrived(World.Bob, "no picture " + id).AttachmentBytes);
                Assert.True(world.Logged("Sending without a picture: the response was not an image format"));
            }
        }
    }
}
