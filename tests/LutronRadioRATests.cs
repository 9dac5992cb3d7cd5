/*
 * Runs SOLNOTECRadioRA against a local RadioRARepeater, over TCP and once over the serial
 * callbacks. The tests check that the zone map creates, lists and unlists lights, that zone and
 * system reports switch lights and take them offline, and that commands reach the repeater. Radio
 * wires onAdd into the shared added list, and Linked waits for the single light, so most tests
 * start from one available light for zone 2 of system 0. The map strings hold one character per
 * zone: with "X1" only zone 2 is present, and it is on, while "X0" keeps it but off.
 */
using System.Collections.Generic;
using System.Linq;
using LutronStandIns;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Device.Lutron;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// SOLNOTECRadioRA against the repeater stand-in. Light IDs and light commands come from the
    /// hidden string table, whose stand-in gives the entry's number: every zone of a system has
    /// the same ID, so each test uses one zone (zone 2 of system 0).
    /// </summary>
    public class LutronRadioRATests
    {
        /// <summary>
        /// Written under a lock because onAdd can run off the test thread; Radio casts each added
        /// device to RadioRALight.
        /// </summary>
        readonly List<RadioRALight> added = new List<RadioRALight>();

        SOLNOTECRadioRA Radio()
        {
            var radio = new SOLNOTECRadioRA();
            radio.onAdd = d =>
            {
                lock (added)
                {
                    added.Add((RadioRALight)d);
                }
            };
            return radio;
        }

        RadioRALight Linked(SOLNOTECRadioRA radio, RadioRARepeater repeater)
        {
            Assert.True(radio.Link("127.0.0.1", repeater.Port));
            // Requires exactly one light that is also available; an extra light would fail the
            // Count check until the wait times out.
            Poll.Until(() => radio.Lights.Count == 1 && radio.Lights[0].isAvailable, "the zone's light");
            return radio.Lights[0];
        }

        [Fact]
        public void LinkOverTcpAddsTheZoneMapsLights()
        {
            using (var repeater = new RadioRARepeater("127.0.0.1", 0, "X1"))
            using (SOLNOTECRadioRA radio = Radio())
            {
                RadioRALight light = Linked(radio, repeater);
                Poll.Until(() => added.Count == 1, "onAdd");
                Assert.Same(light, added[0]);
                // Zone 2 of system 0 is the only zone present in "X1", and its 1 makes the light
                // start on.
                Assert.Equal(new[] { 0, 2 }, new[] { light.SystemNumber, light.Zone });
                Assert.True(light.isOn);
                Assert.True(radio.isConnected);
            }
        }

        [Fact]
        public void LzcFeedbackSwitchesTheLight()
        {
            using (var repeater = new RadioRARepeater("127.0.0.1", 0, "X1"))
            using (SOLNOTECRadioRA radio = Radio())
            {
                RadioRALight light = Linked(radio, repeater);
                // Switching zone 2 off at the repeater reaches the light only through its LZC
                // report, which also sets Level to 0.
                repeater.SetZone(0, 2, false);
                Poll.Until(() => !light.isOn && light.Level == 0, "LZC off");
            }
        }

        [Fact]
        public void SysOfflineTakesTheSystemsLightsOfflineAndOnlineBringsThemBack()
        {
            using (var repeater = new RadioRARepeater("127.0.0.1", 0, "X1"))
            using (SOLNOTECRadioRA radio = Radio())
            {
                RadioRALight light = Linked(radio, repeater);
                var updates = new List<SOLNOTECBaseDevice>();
                // Subscribed after Linked, so the only updates counted for the light are the
                // offline and the online transitions, two in all.
                radio.onUpdate = d =>
                {
                    lock (updates)
                    {
                        updates.Add(d);
                    }
                };
                repeater.SetSystemOnline(0, false);
                Poll.Until(() => !light.isAvailable, "offline");
                repeater.SetSystemOnline(0, true);
                Poll.Until(() => light.isAvailable, "online");
                lock (updates)
                {
                    Assert.Equal(2, updates.Count(d => d == light));
                }
            }
        }

        [Fact]
        public void LightCommandGoesOutAndSetsTheLocalLevel()
        {
            using (var repeater = new RadioRARepeater("127.0.0.1", 0, "X1"))
            using (SOLNOTECRadioRA radio = Radio())
            {
                RadioRALight light = Linked(radio, repeater);
                light.I = 0.5;
                light.setI();
                // Level is already set when setI returns, before the repeater has seen anything,
                // so it is asserted without polling.
                Assert.Equal(50, light.Level);
                // The command text is a hidden string: the stand-in table gives its number.
                Poll.Until(() => repeater.Received.Contains(ap.lp(293913434)), "the level command");
            }
        }

        [Fact]
        public void RefreshReadsTheZoneMapAgain()
        {
            using (var repeater = new RadioRARepeater("127.0.0.1", 0, "X1"))
            using (SOLNOTECRadioRA radio = Radio())
            {
                RadioRALight light = Linked(radio, repeater);
                // The map changes at the repeater only; refresh has to fetch it again before the
                // light can go off.
                repeater.SetMap(0, "X0");
                radio.refresh();
                Poll.Until(() => !light.isOn, "the refreshed map");
            }
        }

        [Fact]
        public void AbsentZoneUnlistsItsLightAndReturningRelistsIt()
        {
            using (var repeater = new RadioRARepeater("127.0.0.1", 0, "X1"))
            using (SOLNOTECRadioRA radio = Radio())
            {
                RadioRALight light = Linked(radio, repeater);
                // Zone 1 keeps system 0 in the report; zone 2 is absent.
                repeater.SetMap(0, "1X");
                radio.refresh();
                Poll.Until(() => !light.isListed && !light.isAvailable, "unlisted");
                // setOn on the unlisted light must send no command; the DoesNotContain check at
                // the end catches one if it does.
                light.setOn();
                repeater.SetMap(0, "X1");
                radio.refresh();
                // Relisting raises onAdd for the same light again, so added reaches 2.
                Poll.Until(() => light.isListed && light.isAvailable && added.Count == 2, "relisted with onAdd");
                // An unlisted light sends nothing.
                Assert.DoesNotContain(ap.lp(293913434), repeater.Received);
            }
        }

        [Fact]
        public void SerialPathLinksThroughOnSendAndReceived()
        {
            using (var repeater = new RadioRARepeater("127.0.0.1", 0, "X1"))
            using (SOLNOTECRadioRA radio = Radio())
            {
                // Both directions are wired before LinkSerial: the repeater's serial output feeds
                // radio.Received and radio.onSend feeds the repeater, with no TCP link.
                repeater.onSerial = radio.Received;
                radio.onSend = repeater.Receive;
                Assert.True(radio.LinkSerial());
                Poll.Until(() => added.Count == 1 && added[0].isAvailable, "the zone's light");
                Assert.True(radio.isSerial);
                repeater.SetZone(0, 2, false);
                Poll.Until(() => !added[0].isOn, "LZC over the serial path");
            }
        }

        [Fact]
        public void UnLinkDropsTheConnectionAndTakesLightsOffline()
        {
            using (var repeater = new RadioRARepeater("127.0.0.1", 0, "X1"))
            using (SOLNOTECRadioRA radio = Radio())
            {
                RadioRALight light = Linked(radio, repeater);
                Assert.Equal(1, repeater.Connections);
                radio.UnLink();
                // UnLink leaves the light offline and the radio disconnected by the time it
                // returns; only the repeater's side of the close has to be polled.
                Assert.False(light.isAvailable);
                Assert.False(radio.isConnected);
                Poll.Until(() => repeater.Connections == 0, "the closed connection");
            }
        }
    }
}
