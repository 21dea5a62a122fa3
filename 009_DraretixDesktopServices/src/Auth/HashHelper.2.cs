/*
 * Computes the SHA-1 digest of a string's UTF-8 bytes and returns it as 40 uppercase hex
 * characters, two for each of the 20 bytes.
 */
using System.Security.Cryptography;
using System.Text;

namespace Draretix.Desktop.Services.Auth;

public static class HashHelper
{
    public static string GetHash(string input)
    {
        using var sha = SHA1.Create();

        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(input));

        var builder = new StringBuilder(hash.Length * 2);

        foreach (var b in hash)
            builder.Append(b.ToString("X2"));

        return builder.ToString();
    }
}
