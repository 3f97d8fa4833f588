using System;
using System.Collections.Generic;
using HomeSeer.PluginSdk.Devices;
using Pushover.StandIn;
using Xunit;

namespace HSPI_IxneTec
{
    // An emergency sent by an event, followed until it is answered, on both stand-ins.
    public class EmergencyTests
    {
        private static string SendEmergency(World world, string followUp, string when = "-ack-event")
        {
            string id = Guid.NewGuid().ToString("N");
            world.Action(2, 0, "-toalice", "1", "-message", "Water leak " + id, "-p-emerg", "1", when, followUp);
            world.House.TriggerEventByRef(2);
            PushoverApi.Message m = World.Arrived(World.Alice, "Water leak " + id);
            Assert.NotEqual(string.Empty, m.Receipt);
            return m.Receipt;
        }

        private static object Feature(World world, string address, EProperty property)
        {
            return world.House.GetPropertyByRef(world.House.GetFeatureByAddress(address).Ref, property);
        }

        private static bool Shows(World world, EmergencyState state)
        {
            // The state feature holds the EmergencyState as its numeric value, so the comparison
            // is between doubles.
            return (double)Feature(world, EmergencyDevice.StateAddress, EProperty.Value) == (double)state;
        }

        [Fact]
        public void AnAcknowledgementAtPushoverShowsOnTheDeviceAndRunsTheFollowUp()
        {
            using (var world = new World(cfg => { }))
            {
                // Event 3's last run time before the send; the test relies on event 3 being "Shut
                // off the water", so a later time shows the follow-up ran.
                DateTime before = world.LastRun(3);
                string receipt = SendEmergency(world, "Shut off the water");
                Assert.True(World.Eventually(() => Shows(world, EmergencyState.Waiting)));
                // The From feature shows the sending event, event 2, named "Garage left open", the
                // same name the refused-follow-up test uses.
                Assert.Equal("Garage left open", Feature(world, EmergencyDevice.FromAddress, EProperty.StatusString));

                string error;
                Assert.True(World.Pushover.Acknowledge(receipt, World.Alice, "tablet", out error), error);
                Assert.True(World.Eventually(() => Shows(world, EmergencyState.Acknowledged)));
                // The Who feature shows the acknowledging user key followed by the device in
                // parentheses.
                Assert.Equal(World.Alice + " (tablet)", Feature(world, EmergencyDevice.WhoAddress, EProperty.StatusString));
                Assert.True(World.Eventually(() => world.LastRun(3) > before));

                // The button pressed after the answer does not run the follow-up again.
                DateTime ran = world.LastRun(3);
                // Button value 2 on the state feature is the one that cancels, as the next test
                // shows; after an acknowledgement it must not run the follow-up a second time.
                world.House.PressButton(world.House.GetFeatureByAddress(EmergencyDevice.StateAddress).Ref, 2);
                Assert.Equal(ran, world.LastRun(3));
            }
        }

        [Fact]
        public void AReplacedAlertIsCancelledUnderItsOwnSendingEvent()
        {
            using (new World(cfg => { }))
            {
                var published = new List<string>();
                // The watcher is built without a world device, using a 60-second poll, and records
                // each published state together with its sender. Tracking a second receipt
                // replaces the first, which is published as Cancelled under its own sending event
                // before the new Waiting.
                var watcher = new EmergencyWatcher(() => World.Token, () => 60,
                    delegate (EmergencyState state, string who, string sentBy) { lock (published) published.Add(state + " " + sentBy); }, null);
                watcher.Track("receipt1", "Water leak", 2, "Garage left open", string.Empty, string.Empty);
                watcher.Track("receipt2", "Door open", 1, "Front door opened", string.Empty, string.Empty);
                watcher.Stop();
                Assert.Equal(new[] { "Waiting Garage left open", "Cancelled Garage left open", "Waiting Front door opened" }, published.ToArray());
            }
        }

        [Fact]
        public void TheDevicesButtonStopsPushoversRetries()
        {
            using (var world = new World(cfg => { }))
            {
                string receipt = SendEmergency(world, "(nothing)");
                Assert.True(World.Eventually(() => Shows(world, EmergencyState.Waiting)));
                // Pressing the button cancels the receipt at Pushover and shows the emergency as
                // acknowledged by "HomeSeer".
                world.House.PressButton(world.House.GetFeatureByAddress(EmergencyDevice.StateAddress).Ref, 2);
                Assert.True(World.Pushover.ReceiptOf(receipt).Cancelled);
                Assert.True(Shows(world, EmergencyState.Acknowledged));
                Assert.Equal("HomeSeer", Feature(world, EmergencyDevice.WhoAddress, EProperty.StatusString));
            }
        }

        [Fact]
        public void AFollowUpThatIsTheSendingEventIsRefused()
        {
            using (var world = new World(cfg => { }))
            {
                string receipt = SendEmergency(world, "Garage left open");
                string error;
                Assert.True(World.Pushover.Acknowledge(receipt, World.Alice, "phone", out error), error);
                Assert.True(world.Logged("Refused to run \"Garage left open\"", 20));
            }
        }

        [Fact]
        public void NobodyAnsweringRunsTheExpiryFollowUp()
        {
            using (var world = new World(cfg => { }))
            {
                DateTime before = world.LastRun(3);
                SendEmergency(world, "Shut off the water", "-exp-event");
                try
                {
                    World.Pushover.ClockAhead = TimeSpan.FromHours(2);
                    Assert.True(World.Eventually(() => Shows(world, EmergencyState.Expired)));
                    Assert.True(World.Eventually(() => world.LastRun(3) > before));
                }
                finally { World.Pushover.ClockAhead = TimeSpan.Zero; }
            }
        }

        [Fact]
        public void SwitchedOffThereIsNoDeviceAndNoFollowing()
        {
            using (var world = new World(cfg => { cfg.EmergencyDevice = false; }))
            {
                // With the device switched off, no state feature exists and the receipt is logged
                // as not followed.
                Assert.Null(world.House.GetFeatureByAddress(EmergencyDevice.StateAddress));
                string receipt = SendEmergency(world, "Shut off the water");
                Assert.True(world.Logged("Emergency receipt " + receipt + " is not followed", 5));
            }
        }
    }
}
