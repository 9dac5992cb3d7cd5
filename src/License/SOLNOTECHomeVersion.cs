/*
 * Lazily reads the control system's firmware version by sending a console command and matching its
 * output against a regex. The result is cached for the process. Failed reads are retried on later
 * calls, but after three attempts at most one attempt per 60 seconds is made. All callers go
 * through the sync lock, so load never runs concurrently.
 */
using System;
using System.Text.RegularExpressions;

using Crestron.SimplSharp;

namespace SOLNOTEC.License {
    public static class SOLNOTECHomeVersion {
        private static readonly object sync = new object();
        /// <summary>
        /// Empty means the version is not known yet; load keeps retrying until this is filled.
        /// </summary>
        private static string versionText = string.Empty;
        private static int majorVersion;
        private static int minorVersion;
        private static int attempts;
        private static int lastAttempt;
        public static Action<string> onConsole;
        public static Action<string, Exception> onException;
        public static string version() {
            onConsole?.Invoke(ap.lp(293913725));
            lock (sync) {
                load();
                return versionText;
            }
        }
        /// <summary>
        /// Returns the unknown argument when the version could not be read. With version 2.7,
        /// atLeast(2, 5) is true and atLeast(3, 0) is false.
        /// </summary>
        public static bool atLeast(int major, int minor, bool unknown = false) {
            onConsole?.Invoke(string.Format(ap.lp(293913756), major, minor));
            lock (sync) {
                load();
                if (versionText == string.Empty) return unknown;
                return majorVersion > major || (majorVersion == major && minorVersion >= minor);
            }
        }
        private static void load() {
            if (versionText != string.Empty) return;
            // The first three attempts run on every call. After that, with the last attempt at T,
            // a call at T+30000 ms is skipped and a call at T+61000 ms makes attempt 4.
            if (attempts >= 3 && Environment.TickCount - lastAttempt < 60000) return;
            attempts++;
            lastAttempt = Environment.TickCount;
            onConsole?.Invoke(string.Format(ap.lp(293913795), attempts));
            try {
                string output = string.Empty;
                bool sent = CrestronConsole.SendControlSystemCommand(ap.lp(293913835), ref output);
                // The output is parsed whatever sent returns.
                Match match = findVersion(output);
                onConsole?.Invoke(string.Format(ap.lp(293913848), sent, match.Success));
                if (!match.Success) return;
                // Group 1 is the stored version text, and groups 2 and 3 are the major and minor
                // numbers. If either parse throws, the exception is caught and versionText stays
                // empty, so a later call retries.
                majorVersion = int.Parse(match.Groups[2].Value);
                minorVersion = int.Parse(match.Groups[3].Value);
                versionText = match.Groups[1].Value;
            } catch (Exception ex) {
                onException?.Invoke(ap.lp(293913895), ex);
            }
        }
        /// <summary>
        /// Each prefix is escaped and followed by the same pattern. Prefixes are tried in order,
        /// and the first successful match wins; a failed match is returned when none succeed.
        /// </summary>
        private static Match findVersion(string output) {
            onConsole?.Invoke(ap.lp(293913923));
            Match match = Match.Empty;
            string[] prefixes = new string[]{ap.lp(293913952), ap.lp(293913963)};
            foreach (string prefix in prefixes) {
                match = Regex.Match(output ?? string.Empty, Regex.Escape(prefix) + ap.lp(293913992));
                if (match.Success) break;
            }
            return match;
        }
    }
}
