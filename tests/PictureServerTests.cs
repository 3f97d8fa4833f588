/*
 * Runs the plug-in with its image server switched on at a free loopback port, and fetches from it
 * with WebClient. The server lists groups at /list and serves a group or a single source under
 * /image/, each only with the right key. A picture is reused within ImageMaxAgeSeconds unless
 * fresh=1 is given, which the Pictures hit counter shows. Saving ImageServer off stops the
 * listener.
 */
using System.Drawing;
using System.Net;
using Xunit;

namespace HSPI_IxneTec
{
    // The picture server the plug-in runs, fetched over loopback.
    public class PictureServerTests
    {
        private const string Key = "test-key-0123456789";

        // The status an address answers with; 0 when nothing answers.
        private static int Fetch(string address, out byte[] body, bool refusedIsZero = false)
        {
            // Any answer with a status, such as 403 or 404, returns that status with an empty
            // body. A failure with no response returns 0 only when refusedIsZero is set; otherwise
            // it propagates.
            try
            {
                using (var client = new WebClient())
                {
                    body = client.DownloadData(address);
                    return 200;
                }
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse r)
            {
                body = new byte[0];
                return (int)r.StatusCode;
            }
            catch (WebException) when (refusedIsZero)
            {
                body = new byte[0];
                return 0;
            }
        }

        private static World Serving(out string address)
        {
            // FreePort only finds a port free at this moment; the plug-in binds it later, when it
            // starts.
            int port = World.FreePort();
            address = "http://127.0.0.1:" + port;
            return new World(cfg =>
            {
                SendTests.FrontCams(cfg);
                cfg.ImageServer = true;
                cfg.ImageServerPort = port;
                cfg.ImageServerKey = Key;
                cfg.ImageMaxAgeSeconds = 300;
            });
        }

        [Fact]
        public void TheListAndAGroupsPictureAreServedBehindTheKey()
        {
            string address;
            using (Serving(out address))
            {
                byte[] body;
                Assert.Equal(200, Fetch(address + "/list?key=" + Key, out body));
                Assert.Contains("/image/front-cams", System.Text.Encoding.UTF8.GetString(body));
                Assert.Equal(200, Fetch(address + "/image/front-cams.jpg?key=" + Key, out body));
                // Two 320-wide cells side by side, each 400x300 picture scaled to 320x240, give
                // 640x240.
                Assert.Equal(new Size(640, 240), Pictures.SizeOf(body));
            }
        }

        [Fact]
        public void KeysSlugsAgeAndFreshAreObeyed()
        {
            string address;
            using (World world = Serving(out address))
            {
                byte[] first, again, body;
                // No key and a wrong key are both refused with 403; an unknown group name gives
                // 404.
                Assert.Equal(403, Fetch(address + "/image/front-cams.jpg", out body));
                Assert.Equal(403, Fetch(address + "/image/front-cams.jpg?key=wrong-key-0123456789", out body));
                Assert.Equal(404, Fetch(address + "/image/back-cams.jpg?key=" + Key, out body));

                Assert.Equal(200, Fetch(address + "/image/red?key=" + Key, out first));
                // Hit count after the first fetch. The second fetch, within the 300-second age,
                // must not reach the source, while fresh=1 must reach it exactly once.
                int hits = World.Pictures.Hits("/red.png");
                Assert.Equal(200, Fetch(address + "/image/red?key=" + Key, out again));
                Assert.Equal(first, again);
                Assert.Equal(hits, World.Pictures.Hits("/red.png"));
                Assert.Equal(200, Fetch(address + "/image/red?fresh=1&key=" + Key, out again));
                Assert.Equal(hits + 1, World.Pictures.Hits("/red.png"));

                Assert.True((bool)world.Post("images.html", new { cmd = "save", config = new { ImageServer = false } })["ok"]);
                // Once the server is off nothing listens, so the fetch counts as 0 instead of
                // throwing.
                Assert.Equal(0, Fetch(address + "/list?key=" + Key, out body, true));
            }
        }
    }
}
