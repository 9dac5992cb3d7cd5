// Stand-in for the hidden string table. The library keeps its own texts behind ap.lp(N); this
// stand-in decodes none of them and returns the entry's number as text.
using System.Globalization;

namespace SOLNOTEC
{
    internal static class ap
    {
        internal static string lp(int n)
        {
            return n.ToString(CultureInfo.InvariantCulture);
        }
    }
}
