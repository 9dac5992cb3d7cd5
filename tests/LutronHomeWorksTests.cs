/*
 * Drives SOLNOTECHomeWorks against a local HomeWorksProcessor reached on a loopback port. Each
 * test links with or without a login, then checks the connection state, the lines the processor
 * received, and the lights' listing, addresses and levels. The onAdd and onUpdate callbacks fill
 * the shared added and updated lists, which Linked and Placed read, so a test links first and
 * places a light only after that. Waits go through Poll.Until because replies arrive
 * asynchronously. The last two theories call the static normalize and fadeTime helpers without any
 * connection.
 */
using System.Collections.Generic;
using System.Linq;
using LutronStandIns;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Device.Lutron;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>SOLNOTECHomeWorks against the HomeWorks QS processor stand-in.</summary>
    public class LutronHomeWorksTests
    {
        /// <summary>
        /// Address is the normalized form the tests expect back for the input "[1:4:12]" and its
        /// other spellings.
        /// </summary>
        const string User = "lutron", Password = "integration", Address = "[01:04:12]";
        /// <summary>
        /// xUnit builds a new class instance for each test, so these lists start empty in every
        /// test.
        /// </summary>
        readonly List<SOLNOTECBaseDevice> added = new List<SOLNOTECBaseDevice>();
        readonly List<SOLNOTECBaseDevice> updated = new List<SOLNOTECBaseDevice>();

        /// <summary>
        /// Port 0 is passed and the actual port is read back through processor.Port; without login
        /// the processor gets empty credentials.
        /// </summary>
        static HomeWorksProcessor Processor(bool login, string name = "QSE") =>
            new HomeWorksProcessor("127.0.0.1", 0, name, login ? User : "", login ? Password : "");

        /// <summary>
        /// The callbacks are set before Link, so lights added during linking are caught in added.
        /// </summary>
        SOLNOTECHomeWorks Linked(HomeWorksProcessor processor, string user, string password, int lights)
        {
            var hw = new SOLNOTECHomeWorks();
            // Both lists are written under their own lock and read under it in Placed, since the
            // callbacks can run off the test thread.
            hw.onAdd = d =>
            {
                lock (added)
                {
                    added.Add(d);
                }
            };
            hw.onUpdate = d =>
            {
                lock (updated)
                {
                    updated.Add(d);
                }
            };
            // A true result only means the link was started; callers still poll isConnected, and
            // the wrong-password test shows true even when login fails.
            Assert.True(hw.Link("127.0.0.1", processor.Port, user, password, lights));
            return hw;
        }

        /// <summary>A logged-in link with a dimmer at Address that has reported its level.</summary>
        HomeWorksLight Placed(SOLNOTECHomeWorks hw, string type = HomeWorksLight.cDimmer)
        {
            // Waits for login before assigning the address, so the first report is awaited on a
            // live session.
            Poll.Until(() => hw.isConnected, "login");
            HomeWorksLight light = hw.Lights[0];
            // An empty string from setAddress means success; a refusal returns a message, as the
            // refusal test shows.
            Assert.Equal(string.Empty, light.setAddress("[1:4:12]", type));
            // onUpdate follows the stored level; isAvailable turns true just before it.
            Poll.Until(() =>
            {
                lock (updated)
                {
                    return updated.Contains(light);
                }
            }, "the light's first report");
            return light;
        }

        /// <summary>A processor without a name sends a bare login prompt.</summary>
        [Theory]
        [InlineData("QSE")]
        [InlineData("")]
        public void LinkWithLoginGoesLive(string name)
        {
            // In both cases the login must end with user and password sent together as one
            // space-separated line.
            using (HomeWorksProcessor processor = Processor(true, name))
            using (SOLNOTECHomeWorks hw = Linked(processor, User, Password, 1))
            {
                Poll.Until(() => hw.isConnected, "GNET>");
                Assert.Contains(User + " " + Password, processor.Received);
            }
        }

        [Fact]
        public void LinkWithoutLoginGoesLiveOnTheBanner()
        {
            using (HomeWorksProcessor processor = Processor(false))
            using (SOLNOTECHomeWorks hw = Linked(processor, "", "", 1))
            {
                Poll.Until(() => hw.isConnected, "the banner");
                // With no login configured, the client answers the banner with an empty line, and
                // that is the first thing the processor records.
                Assert.Equal(string.Empty, processor.Received[0]);
            }
        }

        [Fact]
        public void WrongPasswordReachesOnInvalidLogin()
        {
            using (HomeWorksProcessor processor = Processor(true))
            using (var hw = new SOLNOTECHomeWorks())
            {
                bool invalid = false;
                hw.onInvalidLogin = () => invalid = true;
                // Link still returns true with the wrong password; the refusal shows only through
                // onInvalidLogin and isConnected staying false.
                Assert.True(hw.Link("127.0.0.1", processor.Port, User, "wrong", 1));
                Poll.Until(() => invalid, "onInvalidLogin");
                Assert.False(hw.isConnected);
            }
        }

        [Fact]
        public void LinkListsLightsOneToNAndRelinkingUnlistsAndRelistsThem()
        {
            using (HomeWorksProcessor processor = Processor(true))
            using (SOLNOTECHomeWorks hw = Linked(processor, User, Password, 3))
            {
                // Linking with 3 raises onAdd inside Link for lights numbered 1, 2 and 3, in that
                // order, before any login has been awaited.
                Assert.Equal(new[] { 1, 2, 3 }, added.Cast<HomeWorksLight>().Select(l => l.Number));
                Poll.Until(() => hw.isConnected, "login");
                // Relinking with 2 keeps light 3 as an object but unlists it and reports it
                // through onUpdate, without any new onAdd.
                hw.Link("127.0.0.1", processor.Port, User, Password, 2);
                HomeWorksLight third = hw.Lights.Single(l => l.Number == 3);
                Assert.False(third.isListed);
                Assert.Contains(third, updated);
                // Lights 1 and 2 stay listed, and added still holds only the first three adds.
                Assert.True(hw.Lights.Where(l => l.Number < 3).All(l => l.isListed));
                Assert.Equal(3, added.Count);
                // Relinking with 3 relists the same object and raises onAdd for it again, so it
                // becomes the fourth entry in added.
                hw.Link("127.0.0.1", processor.Port, User, Password, 3);
                Assert.True(third.isListed);
                Assert.Same(third, added[3]);
            }
        }

        [Fact]
        public void AssignedAddressIsPolledAndTheLightComesOnline()
        {
            using (HomeWorksProcessor processor = Processor(true))
            using (SOLNOTECHomeWorks hw = Linked(processor, User, Password, 1))
            {
                // The level is set before the address is assigned, so the 30 can reach the light
                // only through the poll that the assignment starts.
                processor.SetLevel(Address, 30);
                HomeWorksLight light = Placed(hw);
                Assert.Equal(Address, light.Address);
                Assert.Equal(30, light.Level);
                // The query uses the normalized address, not the "[1:4:12]" spelling given to
                // setAddress.
                Assert.Contains("?OUTPUT," + Address, processor.Received);
            }
        }

        [Fact]
        public void AddressAssignmentRefusesInvalidAddressWrongTypeAndTakenAddress()
        {
            using (HomeWorksProcessor processor = Processor(true))
            using (SOLNOTECHomeWorks hw = Linked(processor, User, Password, 2))
            {
                HomeWorksLight first = hw.Lights[0], second = hw.Lights[1];
                // An address that does not parse is refused with a message quoting the input
                // exactly as given.
                Assert.Equal("Invalid device 1.4.12", first.setAddress("1.4.12", HomeWorksLight.cDimmer));
                Assert.StartsWith("Device type not supported", first.setAddress("[1:4:12]", "Relay"));
                Assert.Equal(string.Empty, first.setAddress("[1:4:12]", HomeWorksLight.cDimmer));
                // "1,4,12" normalizes to the same address the first light holds, so the second
                // light is refused with a message naming the holder, and its Address stays empty.
                Assert.Equal(Address + " assigned to " + first.Name + ".", second.setAddress("1,4,12", HomeWorksLight.cDimmer));
                Assert.Equal(string.Empty, second.Address);
            }
        }

        [Fact]
        public void SwitchIsAssignedAsASwitchAndSendsFullLevel()
        {
            using (HomeWorksProcessor processor = Processor(true))
            using (SOLNOTECHomeWorks hw = Linked(processor, User, Password, 1))
            {
                HomeWorksLight light = Placed(hw, HomeWorksLight.cSwitch);
                Assert.True(light.isSwitch);
                // Assigned as a switch, the light reports cSwitch as its Model.
                Assert.Equal(HomeWorksLight.cSwitch, light.Model);
                light.I = 0.37;
                light.setI();
                Poll.Until(() => processor.Level(Address) == 100, "FADEDIM 100");
                Assert.Contains("FADEDIM,100,0,,," + Address, processor.Received);
            }
        }

        [Fact]
        public void LevelCommandSendsFadeDimAndTheOutputReportSetsTheLevel()
        {
            using (HomeWorksProcessor processor = Processor(true))
            using (SOLNOTECHomeWorks hw = Linked(processor, User, Password, 1))
            {
                HomeWorksLight light = Placed(hw);
                light.I = 0.5;
                light.TT = 1500;
                light.setI();
                Poll.Until(() => processor.Level(Address) == 50, "FADEDIM");
                Assert.Contains("FADEDIM,50,2,,," + Address, processor.Received);
                Assert.Equal(50, light.Level);
                Assert.True(light.isOn);
            }
        }

        [Fact]
        public void RefreshReadsLevelsChangedAtTheProcessor()
        {
            using (HomeWorksProcessor processor = Processor(true))
            using (SOLNOTECHomeWorks hw = Linked(processor, User, Password, 1))
            {
                HomeWorksLight light = Placed(hw);
                // The level changes at the processor only, so the light can learn 75 only from the
                // report that refresh asks for.
                processor.SetLevel(Address, 75);
                hw.refresh();
                Poll.Until(() => light.Level == 75, "~OUTPUT 75");
            }
        }

        [Fact]
        public void CheckLoginTellsRightFromWrong()
        {
            using (HomeWorksProcessor processor = Processor(true))
            using (var hw = new SOLNOTECHomeWorks())
            {
                // checkLogin needs no Link; it is tried on a bare object, once with the right
                // password and once with a wrong one.
                Assert.True(hw.checkLogin("127.0.0.1", processor.Port, User, Password));
                Assert.False(hw.checkLogin("127.0.0.1", processor.Port, User, "wrong"));
            }
        }

        /// <summary>
        /// Each part comes out as two decimal digits inside brackets, whatever the input
        /// separators: "1,4,12" and "&lt;16;1/2:3:4&gt;" both normalize, while dots, too few parts,
        /// a first part of 17 and a three-digit part all give null.
        /// </summary>
        [Theory]
        [InlineData("[1:4:12]", "[01:04:12]")]
        [InlineData("1,4,12", "[01:04:12]")]
        [InlineData("<16;1/2:3:4>", "[16:01:02:03:04]")]
        [InlineData("1.4.12", null)]
        [InlineData("[1:4]", null)]
        [InlineData("[17:4:12]", null)]
        [InlineData("[1:4:123]", null)]
        public void NormalizeWritesTwoDecimalDigitsPerPart(string address, string expected)
        {
            Assert.Equal(expected, SOLNOTECHomeWorks.normalize(address));
        }

        /// <summary>
        /// Traced: 3725 seconds is 1 hour, 2 minutes and 5 seconds, so "1:02:05"; under 60 the bare
        /// seconds are written and -5 gives "0"; 20000 seconds would be 5:33:20, but the expected
        /// "4:00:00" shows the result is capped there.
        /// </summary>
        [Theory]
        [InlineData(45, "45")]
        [InlineData(60, "0:01:00")]
        [InlineData(3725, "1:02:05")]
        [InlineData(-5, "0")]
        [InlineData(20000, "4:00:00")]
        public void FadeTimeIsSecondsUnderAMinuteElseHMmSs(int seconds, string expected)
        {
            Assert.Equal(expected, SOLNOTECHomeWorks.fadeTime(seconds));
        }
    }
}
