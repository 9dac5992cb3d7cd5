namespace SOLNOTEC.License {
    /// <summary>
    /// The fields of a licence file name. isEntry tells a parsed entry from a plain name.
    /// </summary>
    public class SkuKey {
        public string sku = string.Empty;
        public string key = string.Empty;
        public string id = string.Empty;
        public string version = string.Empty;
        public string bundle = string.Empty;
        public bool isEntry;
    }
}
