/*
 * Reduces a value to a 64-bit number made from the hashes of its two halves and from its length.
 */
using System;

namespace Draretix.SecurityAnalysis.Parsing;

/// <summary>
/// Fingerprint of a sensitive value, for the capture key. Not secret itself.
/// </summary>
public static class SecretHash
{
    /// <summary>
    /// Fingerprint of a sensitive value, to build the capture key. Not a security
    /// hash: it only has to keep the same token on all the exchanges of the host in
    /// the same group, so the total length and two half-length hashes are enough.
    /// A collision only blurs two counters on one endpoint.
    /// </summary>
    public static ulong Compute(ReadOnlySpan<char> secret)
    {
        // An odd length puts the extra character in the second half, so 7 characters split 3 and
        // 4. string.GetHashCode on spans is randomised per process, so the same value gives the
        // same number only within one run.
        var half = secret.Length / 2;
        var high = unchecked((uint)string.GetHashCode(secret[..half]));
        var low = unchecked((uint)string.GetHashCode(secret[half..]));

        // The two hashes fill the top and bottom 32 bits, and the length is XORed into the bottom
        // half only.
        return ((ulong)high << 32 | low) ^ (uint)secret.Length;
    }
}
