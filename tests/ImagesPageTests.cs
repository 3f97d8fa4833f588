/*
 * Exercises the Images page's JSON commands through World.Post: saving sources and group
 * membership, starting capture jobs and polling them to completion, reading and adding cameras
 * through the blueIris commands, and reporting the capture browser. A capture command answers at
 * once with ok and a token. Its result arrives only through progress polls, whose progress object
 * lists one step per source with a state and a note. Only one capture may run at a time, so each
 * test waits for its job with Finished.
 */
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HSPI_IxneTec
{
    // The Images page's commands, as its script posts them.
    public class ImagesPageTests
    {
        // Polls a capture job as the page does, until it is done; its result.
        private static JObject Finished(World world, JObject started)
        {
            // A refused start carries its reason in message, which is shown when this assert
            // fails.
            Assert.True((bool)started["ok"], (string)started["message"]);
            JObject poll = null;
            // Polls for up to 60 seconds through World.Eventually; poll keeps the last answer, so
            // the caller receives the one that said done.
            Assert.True(World.Eventually(delegate
            {
                poll = world.Post("images.html", new { cmd = "progress", token = (string)started["token"] });
                return (bool)poll["done"];
            }, 60));
            return poll;
        }

        [Fact]
        public void TestingAGroupFollowsEachSourceAndShowsTheStitchedPreview()
        {
            using (var world = new World(SendTests.FrontCams))
            {
                // Front Cams has two sources, so the total is 2 and step 1 is the second source.
                JObject poll = Finished(world, world.Post("images.html", new { cmd = "testGroup", id = "Front Cams" }));
                Assert.True((bool)poll["result"]["ok"], (string)poll["result"]["message"]);
                Assert.StartsWith("data:image/jpeg;base64,", (string)poll["result"]["preview"]);
                Assert.Equal(2, (int)poll["progress"]["total"]);
                Assert.Equal(CaptureProgress.Done, (string)poll["progress"]["steps"][1]["state"]);
            }
        }

        [Fact]
        public void TicksKeepMembershipAndABadSourceShowsItsReason()
        {
            using (var world = new World(SendTests.FrontCams))
            {
                // Membership maps a source id to the group ids it belongs to. Red, given an empty
                // list, leaves front; words is added; blue, not mentioned, keeps its place. So red
                // and blue become blue and words.
                JObject saved = world.Post("images.html", new
                {
                    cmd = "save",
                    config = new { ImageSources = new object[] { new { Id = "red", Name = "Red", Url = World.Pictures.Base + "red.png" }, new { Id = "blue", Name = "Blue", Url = World.Pictures.Base + "blue.png" }, new { Id = "words", Name = "Words", Url = World.Pictures.Base + "text" } } },
                    membership = new { red = new string[0], words = new[] { "front" } }
                });
                Assert.True((bool)saved["ok"], (string)saved["error"]);
                // Reads the saved file back, so this checks what save wrote to disk.
                Assert.Equal(new[] { "blue", "words" }, JsonConvert.DeserializeObject<PluginConfig>(File.ReadAllText(World.ConfigPath(world.Folder))).FindGroup("front").SourceIds);

                // The /text address answers with plain text, so the only step fails and its note
                // gives the format reason.
                JObject poll = Finished(world, world.Post("images.html", new { cmd = "testSource", id = "Words" }));
                Assert.False((bool)poll["result"]["ok"]);
                Assert.Equal(CaptureProgress.Failed, (string)poll["progress"]["steps"][0]["state"]);
                Assert.StartsWith("the response was not an image format", (string)poll["progress"]["steps"][0]["note"]);
            }
        }

        [Fact]
        public void ASecondCaptureWhileOneRunsIsRefused()
        {
            // /slow.png answers only after 3 seconds, so the second request arrives while the
            // first job still runs.
            using (var world = new World(cfg => cfg.ImageSources.Add(new ImageSource { Name = "Slow", Url = World.Pictures.Base + "slow.png" })))
            {
                JObject first = world.Post("images.html", new { cmd = "testSource", id = "Slow" });
                JObject second = world.Post("images.html", new { cmd = "testSource", id = "Slow" });
                Assert.False((bool)second["ok"]);
                Assert.Contains("already running", (string)second["message"]);
                // Waiting for the first job shows it still succeeds, and it lets the job finish
                // before this World is disposed.
                Assert.True((bool)Finished(world, first)["result"]["ok"]);
            }
        }

        [Fact]
        public void BlueIrisCamerasAreReadFromHomeSeerAndAddedOnce()
        {
            // An empty setUp still writes a config with the token and two recipients, but with no
            // image sources.
            using (var world = new World(cfg => { }))
            {
                // The camera list is read from the HomeSeer data the House loaded.
                JObject scan = world.Post("images.html", new { cmd = "blueIris" });
                Assert.True((bool)scan["installed"]);
                Assert.True((bool)scan["hasPassword"]);
                Assert.Equal(new[] { "Driveway", "FrontDoor" }, new[] { (string)scan["cameras"][0]["shortName"], (string)scan["cameras"][1]["shortName"] });
                Assert.Equal("Front Door", (string)scan["cameras"][1]["label"]);
                // The answer reports that a password exists but never contains it.
                Assert.DoesNotContain("camera-pass", scan.ToString());

                // Authority is host and port of the Pictures server, so the added source points
                // back at loopback.
                string server = new Uri(World.Pictures.Base).Authority;
                Assert.True((bool)world.Post("images.html", new { cmd = "blueIrisAdd", shortName = "Driveway", server = server })["ok"]);
                ImageSource added = JsonConvert.DeserializeObject<PluginConfig>(File.ReadAllText(World.ConfigPath(world.Folder))).FindImage("Driveway");
                Assert.Equal("http://" + server + "/image/Driveway", added.Url);
                Assert.Equal("viewer", added.Username);
                Assert.Equal("camera-pass", added.Password);

                // Adding the same short name again is refused, and a new scan marks that camera
                // with have.
                JObject again = world.Post("images.html", new { cmd = "blueIrisAdd", shortName = "Driveway", server = server });
                Assert.Equal("Driveway is already an image source.", (string)again["error"]);
                Assert.True((bool)world.Post("images.html", new { cmd = "blueIris" })["cameras"][0]["have"]);
            }
        }

        [Fact]
        public void TheBrowserIsChosenReportedAndSelfTested()
        {
            using (var world = new World(cfg => { }))
            {
                // browserReason explains a false browserAvailable and is shown if this fails.
                JObject found = world.Post("images.html", new { cmd = "images" });
                Assert.True((bool)found["browserAvailable"], (string)found["browserReason"]);
                JObject self = Finished(world, world.Post("images.html", new { cmd = "selfTest" }));
                Assert.Contains("control connection OK", (string)self["result"]["message"]);

                // A BrowserPath that does not exist overrides the search and makes the browser
                // unavailable, with that exact reason.
                Assert.True((bool)world.Post("images.html", new { cmd = "save", config = new { BrowserPath = "/nowhere/chrome" } })["ok"]);
                JObject custom = world.Post("images.html", new { cmd = "images" });
                Assert.False((bool)custom["browserAvailable"]);
                Assert.Equal("The browser path in the settings does not exist: /nowhere/chrome", (string)custom["browserReason"]);
            }
        }
    }
}
