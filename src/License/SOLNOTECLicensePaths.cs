/*
 * Shared constants for license storage: folders under the controller's user data area, file-name
 * pieces and markers, and the separator SOLNOTECLicenseFiles uses to join and split entry names.
 */
namespace SOLNOTEC.License {
    public static class SOLNOTECLicensePaths {
        /// <summary>
        /// The bundle names isBundle accepts; it holds one entry.
        /// </summary>
        public static readonly string[] cBundles = new string[]{ap.lp(293915621)};
        public const string cRoot = "/user/Data/ThirdParty/SOLNOTEC";
        public const string cExtensions = "/user/Data/ThirdParty/SOLNOTEC/extensions";
        public const string cForce = "/user/Data/ThirdParty/SOLNOTEC/force";
        public const string cDebug = "/user/Data/ThirdParty/SOLNOTEC/debug";
        public const string cDevelopment = "SOLNOTEC.Development.flag";
        public const string cBundlePrefix = "SOLNOTEC.SOLNOTEC.";
        public const string cSiteSku = "SOLNOTEC.SOLNOTEC.Site";
        public const string cAll = "ALL";
        public const string cToolkit = "Toolkit";
        /// <summary>
        /// fileKey rejects this character and fileId and fileVersion drop it, so it cannot appear
        /// inside those parts.
        /// </summary>
        public const char cSep = '~';
        public const string cBadKey = "INVALID-KEY";
        public const string cNoKey = "NO-KEY";
        public const string cFreeKey = "FREE";
    }
}
