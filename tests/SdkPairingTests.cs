/*
 * Pairs SOLNOTEC devices with the SDK through CPLLCSDKPlatform and the paired entity classes, then
 * reads back configuration items, properties and raised events the way the host would. The nested
 * Relay, ListDevice and Door classes count or record the calls that paired entities forward, and
 * Door reports its state from inside the command. Each test builds a paired object, calls Link,
 * then apply to run its configuration controller; properties and commands are checked after that
 * step, and events only once events has subscribed.
 */
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.Domain;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.Infrastructure;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Device.Lutron;
using SOLNOTEC.SDK.Platform;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// Pairing devices with the host SDK, each through the host's path: the platform, a paired
    /// class, its ConfigurationController, commands by name, properties and events read back.
    /// </summary>
    public class SdkPairingTests
    {
        /// <summary>
        /// Counts each forwarded call so a test can tell on, off and poll traffic apart, as the
        /// relay-as-light test does with (2, 2, 1).
        /// </summary>
        class Relay : SOLNOTECRelayDevice
        {
            public int on, off, polls;
            public override void setOn() => on++;
            public override void setOff() => off++;
            public override void pollingUpdate() => polls++;
        }

        class ListDevice : SOLNOTECListButtonsDevice
        {
            /// <summary>
            /// Records each press with its values array as passed, so tests can compare the index
            /// and the values of each call.
            /// </summary>
            public readonly List<(int index, string[] values)> presses = new List<(int, string[])>();
            public override void setPress(int index, string[] values) => presses.Add((index, values));
        }

        /// <summary>
        /// A cover that reports its new state to the platform at once, inside the command.
        /// </summary>
        class Door : SOLNOTECCoverDevice
        {
            readonly CPLLCSDKPlatform platform;
            public Door(CPLLCSDKPlatform platform) => this.platform = platform;
            void report(SOLNOTECMoveState now)
            {
                // The state is set before platform.update, so the new state is published while
                // ExecuteCommand is still running.
                state = now;
                platform.update(this);
            }
            public override void setOpen() => report(SOLNOTECMoveState.open);
            public override void setClose() => report(SOLNOTECMoveState.closed);
            public override void setStop() { }
            public override void setPosition(double value) { }
            public override void setTiltOpen() { }
            public override void setTiltClose() { }
            public override void setTiltPosition(double value) { }
        }

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own platform.
        /// </summary>
        readonly CPLLCSDKPlatform platform = new CPLLCSDKPlatform();

        /// <summary>
        /// Runs the controller's Apply action on "config" with the given values, or null for none;
        /// a null result means no errors, which most tests assert.
        /// </summary>
        static ConfigurationItemErrors apply(ReflectedAttributeDriverEntity entity, Dictionary<string, DriverEntityValue?> values = null)
        {
            return entity.ConfigurationController.Apply(DataDrivenConfigurationController.ApplyConfigurationAction.Apply, "config", values);
        }

        static List<(string name, object value)> events(ReflectedAttributeDriverEntity entity)
        {
            var list = new List<(string, object)>();
            // The handler appends under a lock and catches only events raised after this call, so
            // tests subscribe before the commands they check.
            entity.EventRaised += (name, value) => { lock (list) list.Add((name, value)); };
            return list;
        }

        [Fact]
        public void CoverPairsShadeAndCurtainAndServesCommands()
        {
            using var lutron = new SOLNOTECLutron();
            var shade = new LutronShade(lutron, 1) { Name = "Blind" };
            // Category curtain still gives UxCategory Shade, as asserted below.
            var curtain = new LutronShade(lutron, 2) { Name = "Drape", Category = SOLNOTECCoverCat.curtain };
            var pShade = new CPLLCSDKPairedCover(platform, shade, true);
            var pCurtain = new CPLLCSDKPairedCover(platform, curtain, true);
            Assert.Equal(DeviceUxCategory.Shade, pCurtain.UxCategory);
            var items = pCurtain.ConfigurationController.Items;
            Assert.Equal("Drape", items["Name"].Value);
            // Defaults before any apply: defAuto is "5s" and hasStop is true.
            Assert.Equal("5s", items["defAuto"].Value);
            Assert.Equal(true, items["hasStop"].Value);

            pShade.Link();
            pCurtain.Link();
            int changed = 0;
            // Subscribed after Link, so the single counted change comes from applying the new name
            // and defAuto to the curtain.
            pCurtain.DefinitionChanged += (s, e) => changed++;
            Assert.Null(apply(pShade));
            Assert.Null(apply(pCurtain, new Dictionary<string, DriverEntityValue?>
            {
                ["Name"] = new DriverEntityValue("Lounge Drape"),
                ["defAuto"] = new DriverEntityValue("5m")
            }));
            Assert.Equal(1, changed);
            Assert.Equal("Lounge Drape", curtain.Name);
            // After apply, the properties follow the category: shade and curtain publish different
            // coverType, icon and title values, and defAuto carries the applied "5m".
            Assert.Equal("shade", pShade.Properties["coverType"]);
            Assert.Equal("ShadeOpen1", pShade.Properties["iconOpen"]);
            Assert.Equal("curtain", pCurtain.Properties["coverType"]);
            Assert.Equal("Curtain Panel Control", pCurtain.Properties["uiTitle"]);
            Assert.Equal("5m", pCurtain.Properties["defAuto"]);

            // Position 100, reported and pushed through platform.update, reads as state open and
            // display Open.
            curtain.reportPosition(100);
            platform.update(curtain);
            Assert.Equal("open", pCurtain.Properties["state"]);
            Assert.Equal("Open", pCurtain.Properties["display"]);
            Assert.True(pCurtain.ExecuteCommand("close"));
            // Right after the close command and before any report, display is already Closing; the
            // state turns closed only with the reported position 0.
            Assert.Equal("Closing", pCurtain.Properties["display"]);
            curtain.reportPosition(0);
            platform.update(curtain);
            Assert.Equal("closed", pCurtain.Properties["state"]);
            Assert.Equal("Close", pCurtain.Properties["display"]);
            Assert.True(pCurtain.ExecuteCommand("stop"));

            // Door starts open and reports closed inside the close command, so state and display
            // are checked straight after ExecuteCommand with no update call.
            var door = new Door(platform) { ID = "d1", Name = "Door", Category = SOLNOTECCoverCat.curtain, state = SOLNOTECMoveState.open };
            var pDoor = new CPLLCSDKPairedCover(platform, door, true);
            pDoor.Link();
            Assert.Null(apply(pDoor));
            Assert.True(pDoor.ExecuteCommand("close"));
            Assert.Equal("closed", pDoor.Properties["state"]);
            Assert.Equal("Close", pDoor.Properties["display"]);
        }

        [Fact]
        public void EmptyNameIsAnsweredWithItsErrorAndNothingIsBuilt()
        {
            using var lutron = new SOLNOTECLutron();
            var shade = new LutronShade(lutron, 9) { Name = "Blind" };
            var paired = new CPLLCSDKPairedCover(platform, shade);
            paired.Link();
            int changed = 0;
            paired.DefinitionChanged += (s, e) => changed++;

            // A name made of a single space is refused like an empty one.
            var errors = apply(paired, new Dictionary<string, DriverEntityValue?> { ["Name"] = new DriverEntityValue(" ") });

            // The single error carries "Name is required"; no definition change follows, commands
            // fail, no cover properties are published and the device keeps its name.
            Assert.Equal("Name is required", Assert.Single(errors).Value);
            Assert.Equal(0, changed);
            Assert.False(paired.ExecuteCommand("open"));
            Assert.False(paired.Properties.ContainsKey("coverType"));
            Assert.Equal("Blind", shade.Name);
        }

        [Fact]
        public void EntryOpensAndClosesAGarageDoorAndPublishesStatesAndEvents()
        {
            using var lutron = new SOLNOTECLutron();
            var garage = new Door(platform) { ID = "g1", Name = "Garage", Category = SOLNOTECCoverCat.garagedoor };
            var window = new LutronShade(lutron, 4) { Name = "Window", hasPosition = true };
            var pGarage = new CPLLCSDKPairedEntry(platform, garage);
            var pWindow = new CPLLCSDKPairedEntry(platform, window);
            // Category garagedoor gives GarageDoor, while a shade with hasPosition set gives
            // Window.
            Assert.Equal(DeviceUxCategory.GarageDoor, pGarage.UxCategory);
            Assert.Equal(DeviceUxCategory.Window, pWindow.UxCategory);
            // Entries expose no configuration items; apply is still run on them with no values.
            Assert.Empty(pGarage.ConfigurationController.Items);
            Assert.Empty(pWindow.ConfigurationController.Items);
            pGarage.Link();
            pWindow.Link();
            var raised = events(pGarage);
            Assert.Null(apply(pGarage));
            Assert.Null(apply(pWindow));
            Assert.False(pGarage.Properties.ContainsKey("coverType"));

            Assert.True(pGarage.ExecuteCommand("open"));
            Assert.Equal("open", pGarage.Properties["state"]);
            Assert.True(pGarage.ExecuteCommand("close"));
            Assert.Equal("closed", pGarage.Properties["state"]);
            // Each state change of the garage raises one event, opened then closed, in the order
            // of the commands.
            Assert.Equal(new[] { "opened", "closed" }, raised.Select(e => e.name));

            // The position command is accepted; the state then comes from the report, where 50
            // reads as position 0.5 and state interrupted.
            Assert.True(pWindow.ExecuteCommand("position", 0.5));
            window.reportPosition(50);
            platform.update(window);
            Assert.Equal("interrupted", pWindow.Properties["state"]);
            Assert.Equal(0.5, (double)pWindow.Properties["position"], 3);
        }

        [Fact]
        public void BinarySensorPublishesRelayStateAndPollsAfterApply()
        {
            var relay = new Relay { ID = "r1", Name = "Contact", hasPolling = true, isAvailable = true };
            var paired = new CPLLCSDKPairedBinarySensor(platform, relay);
            Assert.Equal(DeviceUxCategory.Sensor, paired.UxCategory);
            paired.Link();

            // With hasPolling set, apply polls the relay once, and state starts from isOn, which
            // is false.
            Assert.Null(apply(paired));
            Assert.Equal(1, relay.polls);
            Assert.Equal(false, paired.Properties["state"]);

            relay.isOn = true;
            // isOn true is published only after platform.update; available follows isAvailable.
            platform.update(relay);
            Assert.Equal(true, paired.Properties["state"]);
            Assert.Equal(true, paired.Properties["available"]);
        }

        [Fact]
        public void ButtonTriggerAndClickRaiseTriggeredAndOfflineReachesTheHost()
        {
            var button = new SOLNOTECButtonDevice { ID = "b1", Name = "Doorbell", isAvailable = true };
            var paired = new CPLLCSDKPairedButton(platform, button);
            paired.Link();
            Assert.Null(apply(paired));
            var raised = events(paired);

            // A trigger from the platform by device ID and the click command each raise one
            // triggered event.
            platform.trigger("b1", "alice");
            Assert.True(paired.ExecuteCommand("click"));

            Assert.Equal(new[] { "triggered", "triggered" }, raised.Select(e => e.name));

            Assert.Equal(true, paired.Properties["available"]);
            // Going offline reaches the host only through platform.update.
            button.isAvailable = false;
            platform.update(button);
            Assert.Equal(false, paired.Properties["available"]);
        }

        [Fact]
        public void ButtonListPressesReachTheDeviceAndInterlockKeepsCurrent()
        {
            // Each entry is a label followed by values: "Movie" with "m1", and an empty entry with
            // no label at all.
            var items = new List<string[]> { new[] { "Movie", "m1" }, new string[0] };
            var device = new ListDevice { ID = "l1", Name = "Scenes", isAvailable = true };
            // With a count of 3, entries without a label fall back to the prefix and the 1-based
            // position: the empty second entry gives "Scene 2" and the missing third gives "Scene
            // 3".
            var paired = new CPLLCSDKPairedButtonList(platform, device, "open", "Scene", null, 3, false, items);
            paired.Link();
            Assert.Null(apply(paired));
            Assert.Equal(new[] { "Movie", "Scene 2", "Scene 3" }, (string[])paired.Properties["list"]);

            // The command and press reach the device but pressedAtDevice does not, which is why
            // two presses are recorded, the second with empty values.
            Assert.True(paired.ExecuteCommand("press", 0));
            paired.press(1);
            paired.pressedAtDevice(0);
            Assert.Equal(2, device.presses.Count);
            Assert.Equal(0, device.presses[0].index);
            Assert.Equal(new[] { "Movie", "m1" }, device.presses[0].values);
            Assert.Equal(1, device.presses[1].index);
            Assert.Empty(device.presses[1].values);
            device.isAvailable = false;
            platform.update(device);
            Assert.Equal(false, paired.Properties["available"]);

            var modes = new ListDevice { ID = "l2", Name = "Modes" };
            // The initial "Movie" matches a label, so current is "Movie"; "Party" matches none, so
            // unmatched shows an empty current even without Link or apply.
            var interlock = new CPLLCSDKPairedButtonList(platform, modes, "open", "Mode", "Movie", 2, false, items);
            var unmatched = new CPLLCSDKPairedButtonList(platform, new ListDevice { ID = "l3" }, "open", "Mode", "Party", 2, false, items);
            interlock.Link();
            Assert.Null(apply(interlock));
            Assert.Equal("Movie", interlock.Properties["current"]);
            Assert.Equal(string.Empty, unmatched.Properties["current"]);
            // pressedAtDevice moves current to "Mode 2" without pressing the device, so the later
            // command press 0 is the only press recorded.
            interlock.pressedAtDevice(1);
            Assert.Equal("Mode 2", interlock.Properties["current"]);
            Assert.True(interlock.ExecuteCommand("press", 0));
            Assert.Equal("Movie", interlock.Properties["current"]);
            Assert.Equal(new[] { 0 }, modes.presses.Select(p => p.index));
        }

        [Fact]
        public void ApplianceAlertsAndReportsApplied()
        {
            // The device name "CPPPLLCWasher" is expected to give the title "Washing Machine" and
            // coverType "Washer" after apply.
            var washer = new SOLNOTECApplianceDevice { ID = "a1", Name = "CPPPLLCWasher" };
            var paired = new CPLLCSDKPairedAppliance(platform, washer);
            CPLLCSDKPairedAppliance applied = null;
            // onApplied receives the paired object itself once apply succeeds.
            paired.onApplied = x => applied = x;
            paired.Link();
            var raised = events(paired);

            Assert.Null(apply(paired));
            Assert.Same(paired, applied);
            Assert.Equal(DeviceUxCategory.Appliance, paired.UxCategory);
            Assert.Equal("Washing Machine", paired.Properties["uiTitle"]);
            Assert.Equal("Washer", paired.Properties["coverType"]);

            Assert.True(paired.alert("Cycle done"));
            // An empty alert returns false and raises nothing, so only the first alert appears in
            // raised.
            Assert.False(paired.alert(string.Empty));
            Assert.Equal(new[] { ("alert", (object)"Cycle done") }, raised);
        }

        [Fact]
        public void RelayShownAsLightSyncsAndDrivesTheRelay()
        {
            var relay = new Relay { ID = "r2", Name = "Lamp", isOn = true, isAvailable = true };
            var light = new SOLNOTECRelayAsLight(relay);
            Assert.Equal(1, light.I);
            Assert.False(light.isDimmable);

            relay.isOn = false;
            relay.Name = "Hall lamp";
            light.sync();
            Assert.Equal(0, light.I);
            Assert.False(light.isOn);
            Assert.Equal("Hall lamp", light.Name);

            // Traced: setOn and setOff each forward once, setI forwards 0.3 as on and 0 as off,
            // and pollingUpdate polls once, giving (2, 2, 1).
            light.setOn();
            light.setOff();
            light.I = 0.3;
            light.setI();
            light.I = 0;
            light.setI();
            light.pollingUpdate();
            Assert.Equal((2, 2, 1), (relay.on, relay.off, relay.polls));
        }
    }
}
