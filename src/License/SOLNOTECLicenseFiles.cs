/*
 * Builds, parses and manages license entry files whose names join key, sku, id, version and bundle
 * with SOLNOTECLicensePaths.cSep. Each part is sanitized before joining, and parse splits a name
 * back into a SkuKey. Flag and folder operations go through SOLNOTECFile, and driver metadata is
 * read from an embedded manifest resource. File and resource errors are reported through
 * onException, and the method returns a default instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;

using SOLNOTEC.Support;

namespace SOLNOTEC.License {
    public static class SOLNOTECLicenseFiles {
        public static Action<string> onConsole;
        public static Action<string, Exception> onException;
        /// <summary>
        /// One try covers all three directories, so a failure on one skips the ones after it.
        /// </summary>
        public static void ensureDirs() {
            onConsole?.Invoke(ap.lp(293914026));
            try {
                SOLNOTECFile.EnsureDirectory(ap.lp(293914061));
                SOLNOTECFile.EnsureDirectory(ap.lp(293914106));
                SOLNOTECFile.EnsureDirectory(ap.lp(293913597));
            } catch (Exception ex) {
                onException?.Invoke(ap.lp(293914026), ex);
            }
        }
        /// <summary>
        /// delete catches its own errors, so one failed delete does not stop the rest.
        /// </summary>
        public static void clearFolder(string folder) {
            onConsole?.Invoke(ap.lp(293914146) + folder);
            try {
                string[] names = SOLNOTECFile.List(folder, ap.lp(293924781));
                foreach (string name in names) delete(folder, name);
            } catch (Exception ex) {
                onException?.Invoke(ap.lp(293914183), ex);
            }
        }
        public static string entryName(string sku, string key, string id = "", string version = "", string bundle = "") {
            onConsole?.Invoke(ap.lp(293914219) + sku + ap.lp(293921055) + id + ap.lp(293921055) + version + ap.lp(293921055) + bundle);
            return makeName(fileKey(key), sku, id, version, bundle);
        }
        /// <summary>
        /// Later parts keep earlier slots: a bundle always brings id and version slots, and a
        /// version brings an id slot, even when empty. This keeps each part at the index parse
        /// expects, with the id in part 2 and the version in part 3. A bundle not in cBundles is
        /// dropped.
        /// </summary>
        private static string makeName(string key, string sku, string id, string version, string bundle) {
            onConsole?.Invoke(ap.lp(293914254) + sku + ap.lp(293921055) + id + ap.lp(293921055) + version + ap.lp(293921055) + bundle);
            string baseName = string.Format(ap.lp(293914285), (object)key, (object)SOLNOTECLicensePaths.cSep, (object)sku);
            string idPart = fileId(id);
            string versionPart = fileVersion(version);
            string bundlePart = isBundle(bundle) ? bundle : string.Empty;
            if (bundlePart != string.Empty) return string.Format(ap.lp(293914301), new object[]{baseName, SOLNOTECLicensePaths.cSep, idPart, SOLNOTECLicensePaths.cSep, versionPart, SOLNOTECLicensePaths.cSep, bundlePart});
            if (versionPart != string.Empty) return string.Format(ap.lp(293914329), new object[]{baseName, SOLNOTECLicensePaths.cSep, idPart, SOLNOTECLicensePaths.cSep, versionPart});
            if (idPart != string.Empty) return string.Format(ap.lp(293914285), (object)baseName, (object)SOLNOTECLicensePaths.cSep, (object)idPart);
            return baseName;
        }
        /// <summary>
        /// Keeps only digits and dots, stopping at 16 characters; " v1.2.3-beta" gives "1.2.3".
        /// </summary>
        public static string fileVersion(string version) {
            onConsole?.Invoke(ap.lp(293914351));
            string result = string.Empty;
            string text = (version ?? string.Empty).Trim();
            for (int i = 0; i < text.Length; i++) {
                char c = text[i];
                if (result.Length == 16) break;
                if (c == '.' || (c >= '0' && c <= '9')) result += c.ToString();
            }
            return result;
        }
        /// <summary>
        /// Keeps only ASCII letters and digits, stopping at 32 characters; "AB-12_c" gives "AB12c".
        /// </summary>
        public static string fileId(string id) {
            onConsole?.Invoke(ap.lp(293914387));
            string result = string.Empty;
            string text = (id ?? string.Empty).Trim();
            for (int i = 0; i < text.Length; i++) {
                char c = text[i];
                if (result.Length == 32) break;
                if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')) result += c.ToString();
            }
            return result;
        }
        /// <summary>
        /// The key is trimmed and uppercased. An empty key maps to the no-key marker, which parse
        /// turns back into an empty key. Anything over 64 characters, or containing a character
        /// other than a hex digit or dash, maps to the invalid marker. "ab12-cd" gives "AB12-CD"
        /// and "xyz" is invalid.
        /// </summary>
        public static string fileKey(string key) {
            onConsole?.Invoke(ap.lp(293914418));
            string result = (key ?? string.Empty).Trim().ToUpper();
            if (result == string.Empty) return ap.lp(293914450);
            if (result.Length > 64) return ap.lp(293914463);
            foreach (char c in result) {
                if (c == '-') continue;
                if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'F')) continue;
                return ap.lp(293914463);
            }
            return result;
        }
        /// <summary>
        /// The key slot gets the fixed free marker without passing through fileKey, and no bundle
        /// is added; isFree checks for that same marker.
        /// </summary>
        public static string freeName(string sku, string id = "", string version = "") {
            onConsole?.Invoke(ap.lp(293914481) + sku + ap.lp(293921055) + id + ap.lp(293921055) + version);
            return makeName(ap.lp(293914515), sku, id, version, string.Empty);
        }
        public static bool isFree(SkuKey sk) {
            onConsole?.Invoke(ap.lp(293914526) + sk.sku);
            return sk.isEntry && string.Equals(sk.key, ap.lp(293914515), StringComparison.Ordinal);
        }
        public static string siteName(string key) {
            onConsole?.Invoke(ap.lp(293914558));
            return entryName(ap.lp(293914591), key);
        }
        /// <summary>
        /// Exact, case-sensitive membership in cBundles.
        /// </summary>
        public static bool isBundle(string bundle) {
            onConsole?.Invoke(ap.lp(293914614) + bundle);
            return !string.IsNullOrEmpty(bundle) && Array.IndexOf<string>(SOLNOTECLicensePaths.cBundles, bundle) >= 0;
        }
        public static string bundleSku(string bundle) {
            onConsole?.Invoke(ap.lp(293914648) + bundle);
            if (!isBundle(bundle)) return string.Empty;
            return ap.lp(293914683) + bundle;
        }
        /// <summary>
        /// Inverse of bundleSku; returns empty when the sku is not a prefixed known bundle.
        /// </summary>
        public static string bundleOfSku(string sku) {
            onConsole?.Invoke(ap.lp(293914702) + sku);
            foreach (string bundle in SOLNOTECLicensePaths.cBundles) {
                if (string.Equals(sku, ap.lp(293914683) + bundle, StringComparison.Ordinal)) return bundle;
            }
            return string.Empty;
        }
        public static string bundleName(string bundle, string key) {
            onConsole?.Invoke(ap.lp(293914739) + bundle);
            return entryName(bundleSku(bundle), key);
        }
        /// <summary>
        /// Creates an empty file only when none exists, so an existing file's content is left
        /// alone.
        /// </summary>
        public static void writeFlag(string folder, string name) {
            onConsole?.Invoke(ap.lp(293914775) + folder + ap.lp(293921055) + name);
            touch(folder, name);
        }
        private static void touch(string folder, string name) {
            onConsole?.Invoke(ap.lp(293914810) + folder + ap.lp(293921055) + name);
            try {
                if (SOLNOTECFile.Exists(folder, name)) return;
                SOLNOTECFile.WriteAtomic(folder, name, string.Empty);
            } catch (Exception ex) {
                onException?.Invoke(ap.lp(293914842), ex);
            }
        }
        public static void delete(string folder, string name) {
            onConsole?.Invoke(ap.lp(293914873) + folder + ap.lp(293921055) + name);
            try {
                SOLNOTECFile.Delete(folder, name);
            } catch (Exception ex) {
                onException?.Invoke(ap.lp(293914905), ex);
            }
        }
        /// <summary>
        /// A name with 2 to 5 separated parts counts as an entry; "K~S~ID" gives key K, sku S and
        /// id ID. Any other name becomes a non-entry whose sku is the whole name and whose other
        /// fields are empty.
        /// </summary>
        public static SkuKey parse(string name) {
            onConsole?.Invoke(ap.lp(293914936) + name);
            string[] parts = (name ?? string.Empty).Split(SOLNOTECLicensePaths.cSep);
            bool isEntry = parts.Length >= 2 && parts.Length <= 5;
            SkuKey result = new SkuKey();
            result.sku = isEntry ? parts[1] : name ?? string.Empty;
            result.key = isEntry && parts[0] != ap.lp(293914450) ? parts[0] : string.Empty;
            result.id = isEntry && parts.Length >= 3 ? parts[2] : string.Empty;
            result.version = isEntry && parts.Length >= 4 ? parts[3] : string.Empty;
            result.bundle = isEntry && parts.Length == 5 ? parts[4] : string.Empty;
            result.isEntry = isEntry;
            return result;
        }
        /// <summary>
        /// When listing fails, the error is reported and an empty list comes back.
        /// </summary>
        public static List<SkuKey> list(string folder) {
            onConsole?.Invoke(ap.lp(293914967) + folder);
            List<SkuKey> result = new List<SkuKey>();
            try {
                string[] names = SOLNOTECFile.List(folder, ap.lp(293924781));
                foreach (string name in names) result.Add(parse(name));
            } catch (Exception ex) {
                onException?.Invoke(ap.lp(293914997), ex);
            }
            return result;
        }
        public static string driverVersion(Assembly assembly) {
            onConsole?.Invoke(ap.lp(293915026));
            Match match = Regex.Match(readManifest(assembly), ap.lp(293915064));
            if (!match.Success) return string.Empty;
            return match.Groups[1].Value;
        }
        /// <summary>
        /// Returns null when the manifest has no matching field. Otherwise it returns true only for
        /// one specific value, compared ignoring case.
        /// </summary>
        public static bool? licenseRequired(Assembly assembly) {
            onConsole?.Invoke(ap.lp(293915102));
            Match match = Regex.Match(readManifest(assembly), ap.lp(293915142), RegexOptions.IgnoreCase);
            if (!match.Success) return null;
            return string.Equals(match.Groups[1].Value, ap.lp(293915185), StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Reads the first resource whose name ends with the assembly name plus a fixed suffix. It
        /// returns empty when none matches or reading fails.
        /// </summary>
        private static string readManifest(Assembly assembly) {
            onConsole?.Invoke(ap.lp(293915196));
            try {
                string suffix = assembly.GetName().Name + ap.lp(293915231);
                string[] resources = assembly.GetManifestResourceNames();
                foreach (string resource in resources) {
                    if (!resource.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) continue;
                    using (System.IO.Stream stream = assembly.GetManifestResourceStream(resource)) {
                        using (System.IO.StreamReader reader = new System.IO.StreamReader(stream)) return reader.ReadToEnd();
                    }
                }
            } catch (Exception ex) {
                onException?.Invoke(ap.lp(293915196), ex);
            }
            return string.Empty;
        }
        public static bool isDevelopment() {
            onConsole?.Invoke(ap.lp(293915243));
            try {
                return SOLNOTECFile.Exists(ap.lp(293915281), ap.lp(293915315));
            } catch (Exception ex) {
                onException?.Invoke(ap.lp(293915243), ex);
            }
            return false;
        }
        /// <summary>
        /// True when either the per-sku file or the shared flag file exists in the folder; errors
        /// count as false.
        /// </summary>
        public static bool flagExists(string folder, string sku) {
            onConsole?.Invoke(ap.lp(293915344) + folder + ap.lp(293921055) + sku);
            try {
                if (SOLNOTECFile.Exists(folder, sku)) return true;
                if (SOLNOTECFile.Exists(folder, ap.lp(293913637))) return true;
            } catch (Exception ex) {
                onException?.Invoke(ap.lp(293915380), ex);
            }
            return false;
        }
    }
}
