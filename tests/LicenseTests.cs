/*
 * Unit tests for the license file helpers, the license key, the control-system version check and
 * the debug switch, using xUnit. The file-name tests build names from fileKey, fileId and
 * fileVersion and parse them back into their fields. The folder test works in a fresh temporary
 * folder that it removes in a finally block. The debug-switch test turns the switch on and off
 * through a flag file, which it creates and deletes itself, and it waits with Poll.Until for each
 * change instead of asserting at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using SOLNOTEC;
using SOLNOTEC.License;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class LicenseFilesTests
    {
        /// <summary>
        /// Each call gives a new folder under the system temp path, named with a 32-digit GUID
        /// without dashes, so no two tests share files.
        /// </summary>
        static string TempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "solnotec-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void EntryNamesParseBackIntoTheirFields()
        {
            // The five parts are joined with '~' after each is normalised: "ab-12" becomes
            // "AB-12", " id-9 " becomes "id9" and "v1.2" becomes "1.2". The name is then parsed
            // back.
            SkuKey sk = SOLNOTECLicenseFiles.parse(SOLNOTECLicenseFiles.fileKey("ab-12") + "~SKU~" + SOLNOTECLicenseFiles.fileId(" id-9 ") + "~" + SOLNOTECLicenseFiles.fileVersion("v1.2") + "~B");
            Assert.True(sk.isEntry);
            // The parsed fields come back in the order the name was joined: key, sku, id, version,
            // bundle.
            Assert.Equal(new[] { "AB-12", "SKU", "id9", "1.2", "B" }, new[] { sk.key, sk.sku, sk.id, sk.version, sk.bundle });

            // The marker for an empty key maps back to an empty key.
            Assert.Equal(string.Empty, SOLNOTECLicenseFiles.parse(SOLNOTECLicenseFiles.fileKey("  ") + "~SKU").key);

            // One field or more than five is no entry: the whole name is the sku.
            SkuKey plain = SOLNOTECLicenseFiles.parse("A~B~C~D~E~F");
            Assert.False(plain.isEntry);
            Assert.Equal("A~B~C~D~E~F", plain.sku);
            Assert.False(SOLNOTECLicenseFiles.parse("single").isEntry);

            // entryName builds its text from the hidden string table, whose stand-in returns the
            // entry's number: the name is that number and parses as no entry.
            Assert.Equal(ap.lp(293914329), SOLNOTECLicenseFiles.entryName("SKU", "ab-12", "id", "1.2"));
            Assert.False(SOLNOTECLicenseFiles.parse(SOLNOTECLicenseFiles.siteName("ab")).isEntry);
        }

        [Theory]
        [InlineData(" ab-12 ", "AB-12")]
        [InlineData("0123456789abcdef-", "0123456789ABCDEF-")]
        public void FileKeyUppercasesHexKeys(string key, string expected)
        {
            // fileKey trims the key and uppercases it, and the second case shows that the digits 0
            // to 9 and the dash pass through unchanged.
            Assert.Equal(expected, SOLNOTECLicenseFiles.fileKey(key));
        }

        [Fact]
        public void FileKeyMarksEmptyAndInvalidKeysApart()
        {
            // A null key and an empty key give the same marker. A key with a non-hex character, or
            // one longer than 64 characters, gives a different marker. A key of exactly 64
            // characters is still kept and uppercased.
            string none = SOLNOTECLicenseFiles.fileKey(null);
            string bad = SOLNOTECLicenseFiles.fileKey("xyz");
            Assert.NotEqual(none, bad);
            Assert.Equal(none, SOLNOTECLicenseFiles.fileKey(""));
            Assert.Equal(bad, SOLNOTECLicenseFiles.fileKey(new string('A', 65)));
            Assert.Equal(new string('A', 64), SOLNOTECLicenseFiles.fileKey(new string('a', 64)));
        }

        [Fact]
        public void FileIdAndVersionKeepOnlyTheirCharactersUpToTheirLength()
        {
            // fileId drops spaces and dashes, so " ab-12 c " gives "ab12c", and it cuts 40
            // characters down to 32; null gives an empty string.
            Assert.Equal("ab12c", SOLNOTECLicenseFiles.fileId(" ab-12 c "));
            Assert.Equal(32, SOLNOTECLicenseFiles.fileId(new string('x', 40)).Length);
            Assert.Equal(string.Empty, SOLNOTECLicenseFiles.fileId(null));
            // fileVersion drops the leading v and the "-beta" tail, and it cuts the 20-character
            // "1234567890.123456789" to its first 16 characters.
            Assert.Equal("1.2.3", SOLNOTECLicenseFiles.fileVersion("v1.2.3-beta"));
            Assert.Equal("1234567890.12345", SOLNOTECLicenseFiles.fileVersion("1234567890.123456789"));
            Assert.Equal(string.Empty, SOLNOTECLicenseFiles.fileVersion(null));
        }

        [Fact]
        public void BundleSkusMapBothWaysAndFreeEntriesNeedTheFreeKey()
        {
            // The first entry of cBundles is taken as a known bundle; appending one character, or
            // passing null, makes isBundle false.
            string bundle = SOLNOTECLicensePaths.cBundles[0];
            Assert.True(SOLNOTECLicenseFiles.isBundle(bundle));
            Assert.False(SOLNOTECLicenseFiles.isBundle(bundle + "x"));
            Assert.False(SOLNOTECLicenseFiles.isBundle(null));
            // bundleSku and bundleOfSku undo each other for a known bundle, and both give an empty
            // string for an unknown one. bundleName for an unknown bundle equals entryName with an
            // empty sku.
            Assert.Equal(bundle, SOLNOTECLicenseFiles.bundleOfSku(SOLNOTECLicenseFiles.bundleSku(bundle)));
            Assert.Equal(string.Empty, SOLNOTECLicenseFiles.bundleSku("other"));
            Assert.Equal(string.Empty, SOLNOTECLicenseFiles.bundleOfSku("other"));
            Assert.Equal(SOLNOTECLicenseFiles.entryName(string.Empty, "ab"), SOLNOTECLicenseFiles.bundleName("other", "ab"));

            // A name parsed with the free key in its key field counts as free. A SkuKey that only
            // has that key set, and was not parsed from a name, does not count, so isFree depends
            // on more than the key field.
            SkuKey free = SOLNOTECLicenseFiles.parse(ap.lp(293914515) + "~SKU");
            Assert.True(SOLNOTECLicenseFiles.isFree(free));
            Assert.False(SOLNOTECLicenseFiles.isFree(SOLNOTECLicenseFiles.parse("AB~SKU")));
            Assert.False(SOLNOTECLicenseFiles.isFree(new SkuKey { key = ap.lp(293914515) }));
            Assert.Equal(ap.lp(293914285), SOLNOTECLicenseFiles.freeName("SKU"));
        }

        [Fact]
        public void FlagsAreWrittenFoundListedAndCleared()
        {
            string folder = TempFolder();
            try
            {
                // list and clearFolder take the files that match the hidden pattern, which the
                // string stand-in makes that entry's number.
                string listed = ap.lp(293924781);
                // Two flags are written, but list returns only the one whose name matches its
                // pattern. A plain sku flag such as SKU is therefore found by flagExists yet not
                // listed.
                SOLNOTECLicenseFiles.writeFlag(folder, "SKU");
                SOLNOTECLicenseFiles.writeFlag(folder, listed);
                Assert.True(SOLNOTECLicenseFiles.flagExists(folder, "SKU"));
                Assert.False(SOLNOTECLicenseFiles.flagExists(folder, "OTHER"));
                Assert.Equal(new[] { listed }, SOLNOTECLicenseFiles.list(folder).Select(x => x.sku));

                // The shared flag counts for every sku.
                SOLNOTECLicenseFiles.writeFlag(folder, ap.lp(293913637));
                Assert.True(SOLNOTECLicenseFiles.flagExists(folder, "OTHER"));

                // delete removes that sku's file, and clearFolder then leaves nothing for list to
                // report. Listing a folder that does not exist gives an empty result rather than
                // throwing.
                SOLNOTECLicenseFiles.delete(folder, "SKU");
                Assert.False(File.Exists(Path.Combine(folder, "SKU")));
                SOLNOTECLicenseFiles.clearFolder(folder);
                Assert.Empty(SOLNOTECLicenseFiles.list(folder));
                Assert.Empty(SOLNOTECLicenseFiles.list(Path.Combine(folder, "missing")));
            }
            finally
            {
                // The recursive delete removes whatever flags the test left, even after a failed
                // assertion.
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void AnAssemblyWithoutManifestHasNoVersionAndNoLicenceEntry()
        {
            // The assembly that holds the license classes is expected to carry no driver version
            // and no licence requirement, so the version comes back empty and licenseRequired
            // gives null.
            Assembly assembly = typeof(SOLNOTECLicenseFiles).Assembly;
            Assert.Equal(string.Empty, SOLNOTECLicenseFiles.driverVersion(assembly));
            Assert.Null(SOLNOTECLicenseFiles.licenseRequired(assembly));
            Assert.False(SOLNOTECLicenseFiles.isDevelopment());
        }
    }

    public class LicenseKeyTests
    {
        [Fact]
        public void KeyIsSevenGroupsOfFourAndIgnoresLetterCase()
        {
            // The pattern accepts either an empty string or six uppercase hex pairs joined by
            // colons.
            string mac = SOLNOTECLicenseKey.MAC();
            Assert.Matches("^(([0-9A-F]{2}:){5}[0-9A-F]{2})?$", mac);

            // The key is expected to be seven four-digit hex groups joined by dashes. It must be
            // the same whatever the letter case of the file name and the MAC, change when the last
            // MAC byte changes from ff to 00, and be empty for a null file name.
            string key = SOLNOTECLicenseKey.getKey("Driver.dll", "aa:bb:cc:dd:ee:ff");
            Assert.Matches("^([0-9A-F]{4}-){6}[0-9A-F]{4}$", key);
            Assert.Equal(key, SOLNOTECLicenseKey.getKey("DRIVER.DLL", "AA:BB:CC:DD:EE:FF"));
            Assert.NotEqual(key, SOLNOTECLicenseKey.getKey("Driver.dll", "aa:bb:cc:dd:ee:00"));
            Assert.Equal(string.Empty, SOLNOTECLicenseKey.getKey(null, mac));
        }
    }

    public class HomeVersionTests
    {
        [Fact]
        public void WithoutControlSystemTheVersionIsUnknown()
        {
            // With an unknown version, even atLeast(0, 0) must be false, while the call that
            // passes true as its third argument expects true.
            Assert.Equal(string.Empty, SOLNOTECHomeVersion.version());
            Assert.True(SOLNOTECHomeVersion.atLeast(1, 5, true));
            Assert.False(SOLNOTECHomeVersion.atLeast(0, 0));
        }
    }

    public class DebugSwitchTests
    {
        [Fact]
        public void AtStartLogsFromTheBeginningToTheDisplay()
        {
            // Passing true as the third argument turns logging on at once, so a message logged
            // straight away reaches displayMessage. EndsWith is used because the displayed line
            // may carry text before the message.
            using (SOLNOTECDebugSwitch debug = new SOLNOTECDebugSwitch(typeof(DebugSwitchTests).Assembly, "test", true))
            {
                Assert.True(debug.isOn);
                List<string> shown = new List<string>();
                debug.Logger.displayMessage = shown.Add;
                debug.Log("hello");
                Assert.Contains(shown, x => x.EndsWith("hello"));
            }
        }

        [Fact]
        public void FlagFilesTurnItOnAndOffAndAlsoOnIsPolled()
        {
            // The flag folder comes from the string table and the flag file is named after the
            // test assembly. Any leftover flag is deleted first so that the switch starts off.
            string folder = Path.GetFullPath(ap.lp(293913597));
            string flag = Path.Combine(folder, typeof(DebugSwitchTests).Assembly.GetName().Name);
            Directory.CreateDirectory(folder);
            File.Delete(flag);
            List<bool> changes = new List<bool>();
            try
            {
                using (SOLNOTECDebugSwitch debug = new SOLNOTECDebugSwitch(typeof(DebugSwitchTests).Assembly, "test", false))
                {
                    List<string> shown = new List<string>();
                    debug.Logger.displayMessage = shown.Add;
                    // onChanged may run on another thread, so the list is locked both when it is
                    // filled and when it is read.
                    debug.onChanged = x => { lock (changes) changes.Add(x); };
                    debug.Start();
                    debug.Log("before");
                    Assert.False(debug.isOn);

                    File.WriteAllText(flag, string.Empty);
                    // Creating the flag file must turn the switch on, and the test then waits for
                    // exactly one onChanged(true) call.
                    Poll.Until(() => debug.isOn, "the flag turning it on");
                    Poll.Until(() => { lock (changes) return changes.SequenceEqual(new[] { true }); }, "onChanged");
                    debug.Log("after");
                    // Only messages logged while the switch is on are displayed, so "before" was
                    // dropped and "after" was shown.
                    Assert.Equal(new[] { false, true }, new[] { "before", "after" }.Select(m => shown.Any(x => x.EndsWith(m))));

                    // Deleting the flag must turn the switch off and add onChanged(false), after
                    // which "gone" must not be displayed.
                    File.Delete(flag);
                    Poll.Until(() => !debug.isOn, "the flag turning it off");
                    Poll.Until(() => { lock (changes) return changes.SequenceEqual(new[] { true, false }); }, "onChanged(false)");
                    debug.Log("gone");
                    Assert.DoesNotContain(shown, x => x.EndsWith("gone"));
                }
                // With the flag already present before Start, the switch must be on, and must have
                // called onChanged(true), by the time Start returns, without any polling.
                File.WriteAllText(flag, string.Empty);
                using (SOLNOTECDebugSwitch early = new SOLNOTECDebugSwitch(typeof(DebugSwitchTests).Assembly, "test", false))
                {
                    bool turnedOn = false;
                    early.onChanged = x => turnedOn = x;
                    early.Start();
                    Assert.True(early.isOn && turnedOn);
                }
                using (SOLNOTECDebugSwitch polled = new SOLNOTECDebugSwitch(typeof(DebugSwitchTests).Assembly, "test", false))
                {
                    polled.alsoOn = () => true;
                    polled.Start();
                    Assert.True(polled.isOn);
                }
            }
            finally
            {
                // The flag is removed however the test ends, so later runs start with the switch
                // off.
                File.Delete(flag);
            }
        }
    }
}
