/*
 * Drives the Help page through World.Post, which passes JSON commands to the plug-in's page
 * handler. It also calls MessageTokens.Expand directly, with an HsTokenHost over the HomeSeer data
 * that the World loads. The expand command fills a text for a named event. The tokens command
 * returns one row for each entry of MessageTokens.Reference, with a sample value. The second test
 * expands at a fixed time, so the time tokens give exact text.
 */
using System;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HSPI_IxneTec
{
    // The Help page's tester and samples, and the token rules they show.
    public class HelpPageTests
    {
        /// <summary>
        /// Linear search of the tokens rows for the row whose token matches exactly. Returns null
        /// when none does, so a missing token makes the assert that follows fail.
        /// </summary>
        private static string Sample(JArray rows, string token)
        {
            foreach (JToken row in rows) if ((string)row["token"] == token) return (string)row["sample"];
            return null;
        }

        [Fact]
        public void TheTesterFillsTokensForAPickedEvent()
        {
            using (var world = new World())
            {
                JObject answer = world.Post("help.html", new { cmd = "expand", text = "%event% (%eventgroup%): %dev:Garage Door%", @event = "Garage left open" });
                Assert.Equal("Garage left open (Security): Closed", (string)answer["text"]);

                JArray rows = (JArray)world.Post("help.html", new { cmd = "tokens" })["rows"];
                Assert.Equal(MessageTokens.Reference().Count, rows.Count);
                Assert.Equal("Locked", Sample(rows, "%dev:REF%"));
                Assert.Equal(Environment.MachineName, Sample(rows, "%host%"));
                Assert.Matches(@"\d:\d\d:\d\d", Sample(rows, "%timesec%"));
                Assert.NotEqual(Sample(rows, "%date%"), Sample(rows, "%longdate%"));
                Assert.DoesNotMatch("AM|PM", Sample(rows, "%time24%"));
            }
        }

        [Fact]
        public void TokenRulesHoldAgainstHomeSeersData()
        {
            using (var world = new World())
            {
                var host = new HsTokenHost(world.House);
                var now = new DateTime(2026, 3, 5, 14, 7, 9);
                Func<string, string> expand = text => MessageTokens.Expand(text, 0, host, now);
                // Unknown tokens stay as written, a doubled percent becomes one, and a bare
                // %custom% is left untouched.
                Assert.Equal("%nope:x% 100% %custom%", expand("%nope:x% 100%% %custom%"));
                Assert.Equal("14:07 03 Thu", expand("%time24% %monthnum% %custom:ddd%"));
                // Three spellings of the device key (a ref, a lower-case name and a longer name)
                // all give the same status; %devvalue% gives the number and %devname% the name.
                Assert.Equal("Closed|Closed|Closed|21.5|Outside Temp", expand("%dev:2%|%dev:garage door%|%dev:Garage Garage Door%|%devvalue:3%|%devname:Outside Temp%"));
                // An unknown ref, an unknown name and an empty key all expand to nothing.
                Assert.Equal("||", expand("%dev:999%|%dev:Nothing Here%|%dev:%"));
                // With event ref 0, the event tokens are empty, while %var% still reads the
                // variable.
                Assert.Equal("Away||", expand("%var:example%|%event%|%eventref%"));
                // The $$DSR:ref: form is replaced with the device's status as well.
                Assert.Equal("Garage is Closed", expand("Garage is $$DSR:2:"));
                // With event ref 2 the name and ref fill in but %eventlast% is empty; for ref 1 it
                // is not.
                Assert.Equal("2 Garage left open ", MessageTokens.Expand("%eventref% %event% %eventlast%", 2, host, now));
                Assert.NotEqual(string.Empty, MessageTokens.Expand("%eventlast%", 1, host, now));
            }
        }
    }
}
