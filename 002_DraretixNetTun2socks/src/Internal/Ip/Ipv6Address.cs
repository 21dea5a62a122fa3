using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace Draretix.Net.Tun2socks.Internal.Ip;

/// <summary>
/// Lightweight IPv6 address value type, the 128-bit counterpart of <see cref="Ipv4Address"/>.
///
/// Holds the address read big-endian from the wire as two <see cref="ulong"/> halves: <see cref="High"/> is
/// bytes 0..7 and <see cref="Low"/> is bytes 8..15, so equality and hashing work on the raw value.
/// </summary>
internal readonly struct Ipv6Address : IEquatable<Ipv6Address>
{
    public readonly ulong High;
    public readonly ulong Low;

    public Ipv6Address(ulong high, ulong low)
    {
        High = high;
        Low = low;
    }

    /// <summary>Requires at least 16 bytes; the first byte becomes the most significant byte of High.</summary>
    public static Ipv6Address From(ReadOnlySpan<byte> bytes)
        => new(BinaryPrimitives.ReadUInt64BigEndian(bytes), BinaryPrimitives.ReadUInt64BigEndian(bytes.Slice(8, 8)));

    public static Ipv6Address From(IPAddress address)
    {
        if (address.AddressFamily != AddressFamily.InterNetworkV6)
            throw new ArgumentException("Address is not IPv6.", nameof(address));

        Span<byte> bytes = stackalloc byte[16];
        address.TryWriteBytes(bytes, out _);
        return From(bytes);
    }

    public void WriteTo(Span<byte> bytes)
    {
        BinaryPrimitives.WriteUInt64BigEndian(bytes, High);
        BinaryPrimitives.WriteUInt64BigEndian(bytes.Slice(8, 8), Low);
    }

    public IPAddress ToIPAddress()
    {
        Span<byte> bytes = stackalloc byte[16];
        WriteTo(bytes);
        return new IPAddress(bytes);
    }

    public bool Equals(Ipv6Address other) => High == other.High && Low == other.Low;

    public override bool Equals(object? obj) => obj is Ipv6Address other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(High, Low);

    /// <summary>The usual IPv6 text form, e.g. <c>fd00:7::1</c>.</summary>
    public override string ToString() => ToIPAddress().ToString();

    public static bool operator ==(Ipv6Address left, Ipv6Address right) => left.Equals(right);

    public static bool operator !=(Ipv6Address left, Ipv6Address right) => !left.Equals(right);
}
