using System.Buffers.Binary;

namespace Draretix.Net.Tun2socks.Internal.Ip;

/// <summary>
/// Stateless RFC 1071 checksum computation used by IPv4 headers and TCP/UDP/ICMP.
///
/// Two interfaces are offered:
/// - the convenience one-shot <see cref="Compute"/> returning a finalized checksum;
/// - the composable <see cref="Accumulate(uint, ReadOnlySpan{byte})"/> + <see cref="Finalize"/> used when
///   combining a pseudo-header with a header+payload, which is the standard way to compute TCP/UDP checksums.
///
/// All operations work on big-endian 16-bit words, matching the on-wire byte order.
/// </summary>
internal static class InternetChecksum
{
    /// <summary>One's-complement 16-bit checksum of <paramref name="data"/> (RFC 1071).</summary>
    public static ushort Compute(ReadOnlySpan<byte> data)
    {
        // Starting from 0 means the result covers only data; for pseudo-headers use Accumulate and
        // Finalize.
        uint sum = Accumulate(0, data);
        return Finalize(sum);
    }

    /// <summary>Adds <paramref name="data"/> in big-endian 16-bit words to <paramref name="sum"/>.</summary>
    public static uint Accumulate(uint sum, ReadOnlySpan<byte> data)
    {
        int i = 0;
        int n = data.Length;
        while (i + 1 < n)
        {
            // Each word is the high byte shifted left 8 plus the low byte, e.g. bytes 0x45 0x00
            // add 0x4500, so the result does not depend on host endianness.
            sum += ((uint)data[i] << 8) | data[i + 1];
            i += 2;
        }

        // An odd trailing byte is padded with a zero low byte, e.g. 0xAB adds 0xAB00; empty data
        // leaves sum unchanged.
        if (i < n)
            sum += (uint)data[i] << 8;

        return sum;
    }

    /// <summary>Adds a 16-bit value to <paramref name="sum"/>.</summary>
    public static uint Accumulate(uint sum, ushort value) => sum + value;

    /// <summary>
    /// Folds <paramref name="sum"/>'s carries down to 16 bits, complements it, and returns the result.
    /// </summary>
    public static ushort Finalize(uint sum)
    {
        // Repeats because one fold can carry again, e.g. 0x1FFFF folds to 0x10000, then to 0x0001.
        while ((sum >> 16) != 0)
            sum = (sum & 0xFFFF) + (sum >> 16);

        // Returns 0xFFFF when the folded sum is zero, e.g. for empty data.
        return (ushort)(~sum & 0xFFFF);
    }

    /// <summary>Returns true when <paramref name="data"/> produces zero when summed (RFC 1071 check form).</summary>
    public static bool Verify(ReadOnlySpan<byte> data)
    {
        uint sum = Accumulate(0, data);
        while ((sum >> 16) != 0)
            sum = (sum & 0xFFFF) + (sum >> 16);

        // Data that includes its own stored checksum folds to 0xFFFF, so the complement is zero.
        return (ushort)(~sum & 0xFFFF) == 0;
    }
}
