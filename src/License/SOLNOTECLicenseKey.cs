/*
 * Derives a license key from a driver name and the controller's MAC. Both are uppercased and
 * joined with a separator, encoded as UTF-16 little-endian and hashed to hex with CPLLCMD5. The
 * first 28 hex characters are then grouped in fours with dashes. Failures are reported through
 * onException and yield an empty string.
 */
using System;
using System.Text;

using SOLNOTEC.Support;

using Crestron.SimplSharp;

namespace SOLNOTEC.License {
    public static class SOLNOTECLicenseKey {
        public static Action<string> onConsole;
        public static Action<string, Exception> onException;
        /// <summary>
        /// Reads the MAC of adapter 0, trimmed and uppercased; an empty string comes back on
        /// failure or when none is reported.
        /// </summary>
        public static string MAC() {
            onConsole?.Invoke(ap.lp(293915415));
            try {
                string mac = (CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0) ?? string.Empty).Trim().ToUpperInvariant();
                if (mac == string.Empty) onConsole?.Invoke(ap.lp(293915441));
                return mac;
            } catch (Exception ex) {
                onException?.Invoke(ap.lp(293915415), ex);
                return string.Empty;
            }
        }
        public static string getKey(string dll, string mac) {
            onConsole?.Invoke(ap.lp(293915488) + dll);
            try {
                return dashed(hashOf(dll, mac));
            } catch (Exception ex) {
                onException?.Invoke(ap.lp(293915518), ex);
            }
            return string.Empty;
        }
        /// <summary>
        /// Encoding.Unicode uses two bytes per character, so a buffer of text.Length * 2 holds the
        /// whole string exactly.
        /// </summary>
        private static string hashOf(string dll, string mac) {
            onConsole?.Invoke(ap.lp(293915547) + dll);
            string text = dll.ToUpperInvariant() + ap.lp(293915580) + mac.ToUpperInvariant();
            Encoder encoder = Encoding.Unicode.GetEncoder();
            byte[] bytes = new byte[text.Length * 2];
            encoder.GetBytes(text.ToCharArray(), 0, text.Length, bytes, 0, true);
            return CPLLCMD5.computeHex(bytes, true);
        }
        /// <summary>
        /// Characters h0 to h27 become seven groups of four joined by six dashes, 34 characters in
        /// all. The break after the last group prevents a trailing dash. A hash shorter than 28
        /// characters throws here, and getKey catches that and returns empty.
        /// </summary>
        private static string dashed(string hash) {
            onConsole?.Invoke(ap.lp(293915589));
            StringBuilder result = new StringBuilder();
            for (int start = 0; start < 28; start += 4) {
                int i = start;
                for (i = start; i < (4 + start); i++) result.Append(hash[i]);
                if (i == 28) break;
                result.Append('-');
            }
            return result.ToString();
        }
    }
}
