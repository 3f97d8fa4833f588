using System.Collections.Generic;
using Xunit;

namespace HSPI_IxneTec
{
    // The "Update a glance" action, from an event to the Pushover stand-in.
    public class GlanceTests
    {
        private static Dictionary<string, string> GlanceWith(string text)
        {
            Dictionary<string, string> found = null;
            // Polls until the stored glance has the wanted text; if it never does, the last value
            // read is still returned, so the assertions that follow fail on it.
            World.Eventually(delegate
            {
                found = World.Pushover.GlanceOf(World.Bob);
                return found != null && found.ContainsKey("text") && found["text"] == text;
            });
            return found;
        }

        [Fact]
        public void AnEventUpdatesTheGlanceWithFilledTextAndNumbers()
        {
            using (var world = new World(cfg => { }))
            {
                // The text's replacement variables are filled ("Closed 3"), and a percent of 150
                // is sent as 100.
                world.Action(3, 1, "-g-tobob", "1", "-g-text", "%dev:Garage Door% %eventref%", "-g-count", "3", "-g-percent", "150");
                world.House.TriggerEventByRef(3);
                Dictionary<string, string> glance = GlanceWith("Closed 3");
                Assert.Equal("3", glance["count"]);
                Assert.Equal("100", glance["percent"]);
            }
        }

        [Fact]
        public void BlankOrWordyNumbersAreLeftOut()
        {
            using (var world = new World(cfg => { }))
            {
                // A blank count and a non-numeric percent are both left out of the glance, and the
                // percent is reported in the log.
                world.Action(3, 1, "-g-tobob", "1", "-g-text", "blank and wordy", "-g-count", " ", "-g-percent", "lots");
                world.House.TriggerEventByRef(3);
                Dictionary<string, string> glance = GlanceWith("blank and wordy");
                Assert.False(glance.ContainsKey("count"));
                Assert.False(glance.ContainsKey("percent"));
                Assert.True(world.Logged("Glance percent \"lots\" is not a whole number, so it is left out."));
            }
        }
    }
}
