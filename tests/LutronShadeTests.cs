/*
 * Tests SOLNOTECLutron against a local ShadeController that serves the shades and groups of
 * DbXmlInfo.xml, read from the test output folder, and then takes a login. Linked wires onAdd into
 * added and, with the right password, waits for login and for the first report of every shade, so
 * commands and feedback can be checked at once. Shade finds a shade by IntegrationID. The tests
 * drive moves, tilt, groups and refresh, and read what went out through the controller's Level,
 * Tilt and Received.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LutronStandIns;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Device.Lutron;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// SOLNOTECLutron against the shade controller stand-in. Each controller serves HTTP on port 80
    /// of its own loopback address, so each test has its own.
    /// </summary>
    public class LutronShadeTests
    {
        const string User = "lutron", Password = "integration";
        readonly List<SOLNOTECBaseDevice> added = new List<SOLNOTECBaseDevice>();

        /// <summary>
        /// Port 0 is passed and the actual port is read back through controller.Port.
        /// </summary>
        static ShadeController Controller(string host) =>
            new ShadeController(host, 0, User, Password, Path.Combine(AppContext.BaseDirectory, "DbXmlInfo.xml"));

        SOLNOTECLutron Linked(ShadeController controller, string host, string password = Password)
        {
            var lutron = new SOLNOTECLutron();
            lutron.onAdd = d => added.Add(d);
            Assert.True(lutron.Link(host, controller.Port, User, password));
            // A wrong password never logs in, so waiting here would only time out; such tests
            // watch onInvalidLogin instead.
            if (password == Password)
            {
                Poll.Until(() => lutron.isLoggedIn && lutron.Shades.All(s => s.isAvailable), "login and first reports");
            }
            return lutron;
        }

        /// <summary>
        /// Single fails the test if the ID is missing or appears more than once among the shades.
        /// </summary>
        static LutronShade Shade(SOLNOTECLutron lutron, int id) => lutron.Shades.Single(s => s.IntegrationID == id);

        [Fact]
        public void LinkImportsShadesAndGroupsThenLogsIn()
        {
            using (ShadeController controller = Controller("127.0.31.1"))
            using (SOLNOTECLutron lutron = Linked(controller, "127.0.31.1"))
            {
                // Groups arrive through onAdd as well, flagged isGroup, and their Members hold
                // member IntegrationIDs: group 21 holds 11 and 12, and group 22 holds 13 and 14.
                var shades = added.Cast<LutronShade>().Where(s => !s.isGroup).Select(s => s.IntegrationID).OrderBy(i => i);
                var groups = added.Cast<LutronShade>().Where(s => s.isGroup).ToDictionary(g => g.IntegrationID, g => g.Members);
                Assert.Equal(new[] { 11, 12, 13, 14 }, shades);
                Assert.Equal(new[] { 11, 12 }, groups[21]);
                Assert.Equal(new[] { 13, 14 }, groups[22]);
                Assert.Equal("MyLink-Kitchen Left", Shade(lutron, 11).Name);
                // User and password are recorded by the controller as separate received items.
                Assert.Contains(User, controller.Received);
                Assert.Contains(Password, controller.Received);
            }
        }

        [Fact]
        public void ShadeCommandsReachTheControllerAndFeedbackMovesTheShade()
        {
            using (ShadeController controller = Controller("127.0.31.2"))
            using (SOLNOTECLutron lutron = Linked(controller, "127.0.31.2"))
            {
                LutronShade shade = Shade(lutron, 11);
                shade.setOpen();
                Poll.Until(() => shade.state == SOLNOTECMoveState.open && controller.Level(11) == 100, "open");
                // A position between the ends leaves the state interrupted; 0.3 goes out as level
                // 30.
                shade.setPosition(0.3);
                Poll.Until(() => Math.Abs(shade.position - 0.3) < 0.001 && controller.Level(11) == 30, "position 30");
                Assert.Equal(SOLNOTECMoveState.interrupted, shade.state);
                shade.setClose();
                Poll.Until(() => shade.state == SOLNOTECMoveState.closed && controller.Level(11) == 0, "closed");
                shade.setStop();
                // Stop changes no level, so it is checked by the exact text "#?=11,4" in Received.
                Poll.Until(() => controller.Received.Contains("#?=11,4"), "stop");
            }
        }

        [Fact]
        public void TiltCommandsAndTiltFeedbackOnABlind()
        {
            using (ShadeController controller = Controller("127.0.31.3"))
            using (SOLNOTECLutron lutron = Linked(controller, "127.0.31.3"))
            {
                // No imported device type is a blind (LutronShade takes SHADE or BLIND), so the test
                // makes one to reach the tilt path.
                LutronShade shade = Shade(lutron, 13);
                // Tilt at the controller is half the percentage: a tilt of 0.5 goes out as 25, and
                // a reported 10 reads back as 0.2.
                shade.setBlind(true);
                shade.setTiltPosition(0.5);
                Poll.Until(() => controller.Tilt(13) == 25, "tilt 25");
                Assert.Equal(0.5, shade.tilt, 3);
                shade.setStop();
                // On a blind, stop sends two lines, "#?=13,13" and "?,13,9", and both must arrive.
                Poll.Until(() => controller.Received.Contains("#?=13,13") && controller.Received.Contains("?,13,9"), "tilt stop");
                // Sets level 0 and tilt 10 for shade 13 at the controller only; the shade sees the
                // change only after refresh.
                controller.Set(13, 0, 10);
                lutron.refresh();
                Poll.Until(() => Math.Abs(shade.tilt - 0.2) < 0.001, "tilt report 10");
            }
        }

        [Fact]
        public void AnImportedGroupMovesToAPositionWithItsMembers()
        {
            using (ShadeController controller = Controller("127.0.31.4"))
            using (SOLNOTECLutron lutron = Linked(controller, "127.0.31.4"))
            {
                LutronShade bedroom = lutron.Groups.Single(g => g.IntegrationID == 22), left = Shade(lutron, 13), right = Shade(lutron, 14);
                bedroom.setPosition(0.5);
                // The group command carries the group's ID 22 and level 50; the members then move
                // to 0.5, and the group's position follows them.
                Poll.Until(() => controller.Received.Contains("#:=22,1,50"), "the group command");
                Poll.Until(() => left.position == 0.5 && right.position == 0.5 && bedroom.position == 0.5, "members and group at 50");
                right.setClose();
                // Traced: with member 13 at 0.5 and member 14 at 0, the group shows their mean,
                // 0.25, and its state turns interrupted.
                Poll.Until(() => right.position == 0 && Math.Abs(bedroom.position - 0.25) < 0.001, "the group at the members' mean");
                Assert.Equal(SOLNOTECMoveState.interrupted, bedroom.state);
            }
        }

        [Fact]
        public void RefreshReadsLevelsChangedAtTheController()
        {
            using (ShadeController controller = Controller("127.0.31.5"))
            using (SOLNOTECLutron lutron = Linked(controller, "127.0.31.5"))
            {
                // Level 40 with tilt 0 is set at the controller, and refresh is expected to map it
                // to position 0.4.
                controller.Set(14, 40, 0);
                lutron.refresh();
                Poll.Until(() => Math.Abs(Shade(lutron, 14).position - 0.4) < 0.001, "level 40");
            }
        }

        [Fact]
        public void CheckLoginTellsRightFromWrong()
        {
            using (ShadeController controller = Controller("127.0.31.6"))
            using (var lutron = new SOLNOTECLutron())
            {
                // checkLogin works on an unlinked object, against the same controller both times.
                Assert.True(lutron.checkLogin("127.0.31.6", controller.Port, User, Password));
                Assert.False(lutron.checkLogin("127.0.31.6", controller.Port, User, "wrong"));
            }
        }

        [Fact]
        public void WrongLoginReachesOnInvalidLogin()
        {
            using (ShadeController controller = Controller("127.0.31.7"))
            using (var lutron = new SOLNOTECLutron())
            {
                bool invalid = false;
                lutron.onInvalidLogin = () => invalid = true;
                // Link returns true although the login fails; only the callback and isLoggedIn
                // show the failure.
                Assert.True(lutron.Link("127.0.31.7", controller.Port, User, "wrong"));
                Poll.Until(() => invalid, "onInvalidLogin");
                Assert.False(lutron.isLoggedIn);
            }
        }

        [Fact]
        public void AFailedImportOnRelinkLeavesTheLinkDown()
        {
            using (ShadeController controller = Controller("127.0.31.8"))
            using (SOLNOTECLutron lutron = Linked(controller, "127.0.31.8"))
            {
                // Nothing serves the import on 127.0.31.9.
                Assert.False(lutron.Link("127.0.31.9", controller.Port, User, Password));
                // The failed relink must also have closed the first, working connection, so the
                // controller counts none.
                Poll.Until(() => controller.Connections == 0, "the old link dropped");
            }
        }

        /// <summary>
        /// Cases by expected output: plain bytes pass through, a doubled 255 becomes a single one,
        /// three-byte runs starting with 255 are removed, the run from 255 250 through 255 240 is
        /// removed, and a lone trailing 255 is dropped.
        /// </summary>
        [Theory]
        [InlineData(new byte[] { 65, 66 }, new byte[] { 65, 66 })]
        [InlineData(new byte[] { 65, 255, 255, 66 }, new byte[] { 65, 255, 66 })]
        [InlineData(new byte[] { 255, 253, 1, 65, 255, 251, 3, 66 }, new byte[] { 65, 66 })]
        [InlineData(new byte[] { 65, 255, 250, 24, 1, 255, 240, 66 }, new byte[] { 65, 66 })]
        [InlineData(new byte[] { 65, 255 }, new byte[] { 65 })]
        public void StripTelnetCommandsKeepsOnlyData(byte[] data, byte[] expected)
        {
            using (var tcp = new SOLNOTECTcp())
            {
                // StripTelnetCommands is static; it is given a new, unconnected SOLNOTECTcp and
                // null as its other arguments.
                Assert.Equal(expected, SOLNOTECLutron.StripTelnetCommands(tcp, data, null));
            }
        }
    }
}
