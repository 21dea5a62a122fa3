/*
 * Returns the SHA-1 digest of a string's UTF-8 bytes as 40 uppercase hexadecimal characters.
 */
using System.Security.Cryptography;
using System.Text;

namespace Draretix.Desktop.Services.Auth
{
    public static class HashHelper
    {
        public static string GetHash(string input)
        {
            using var sha1 = SHA1.Create();
            var bytes = sha1.ComputeHash(Encoding.UTF8.GetBytes(input));

            var sb = new StringBuilder(bytes.Length * 2);

            // Each byte adds two digits; for example, 0x0A appends "0A".
            foreach (var b in bytes)
                sb.Append(b.ToString("X2"));

            return sb.ToString();
        }
    }
}
