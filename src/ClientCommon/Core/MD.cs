/*
 * Hashes a byte array with MD5 and returns the 16-byte digest as 32 lowercase hexadecimal
 * characters.
 */
using System.Security.Cryptography;
using System.Text;

namespace Obvilin.ClientCommon.Core
{
    public static class MD
    {
        /// <summary>
        /// MD5 of the bytes as hexadecimal text.
        /// </summary>
        public static string GetMD5Hash(byte[] input)
        {
            byte[] hash;
            using (var md5 = MD5.Create())
            {
                hash = md5.ComputeHash(input);
            }
            var sb = new StringBuilder(hash.Length * 2);
            foreach (var b in hash)
            {
                // x2 writes each byte as two lowercase digits, zero-padded, so 0x0A becomes 0a.
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }
    }
}
