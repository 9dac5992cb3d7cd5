using System;
using System.Security.Cryptography;

namespace SOLNOTEC.Support
{
    public static class CPLLCMD5
    {
        /// <summary>MD5 of data as hex, upper- or lower-case.</summary>
        public static string computeHex(byte[] data, bool upper)
        {
            byte[] hash = MD5.HashData(data);
            return upper ? Convert.ToHexString(hash) : Convert.ToHexStringLower(hash);
        }
    }
}
