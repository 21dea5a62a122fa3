using System.Buffers.Binary;
using System.Net;

namespace Draretix.Net.Tun2socks.Internal.Ip;

/// <summary>
/// Lightweight IPv4 address value type.
///
/// Wraps a single <see cref="uint"/> holding the address read big-endian from the wire,
/// so reading or writing IPv4 packet headers is a single big-endian load or store.
///
/// Intentionally not a struct-alternative to <see cref="IPAddress"/>: we need equality and hashing on
/// the raw 32-bit value without the extra boxing/caching <see cref="IPAddress"/> carries around.
/// </summary>
internal readonly struct Ipv4Address : IEquatable<Ipv4Address>
{
    public readonly uint Value;

    public Ipv4Address(uint value)
    {
        Value = value;
    }

    /// <summary>
    /// Requires at least 4 bytes; the first byte becomes the most significant byte of Value.
    /// </summary>
    public static Ipv4Address From(ReadOnlySpan<byte> bytes) => new(BinaryPrimitives.ReadUInt32BigEndian(bytes));

    public static Ipv4Address From(IPAddress address)
    {
        Span<byte> bytes = stackalloc byte[4];

        // IPv6 addresses fail here: they need 16 bytes, so the write into 4 bytes fails.
        if (!address.TryWriteBytes(bytes, out int written) || written != 4)
            throw new ArgumentException("Address is not IPv4.", nameof(address));

        return From(bytes);
    }

    public void WriteTo(Span<byte> bytes) => BinaryPrimitives.WriteUInt32BigEndian(bytes, Value);

    public IPAddress ToIPAddress()
    {
        Span<byte> bytes = stackalloc byte[4];
        WriteTo(bytes);
        return new IPAddress(bytes);
    }

    public bool Equals(Ipv4Address other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is Ipv4Address other && Equals(other);

    public override int GetHashCode() => unchecked((int)Value);

    public override string ToString()
    {
        Span<byte> bytes = stackalloc byte[4];
        WriteTo(bytes);
        // Built from big-endian bytes so the dotted form follows wire order, e.g. Value 0xC0A80001
        // prints 192.168.0.1.
        return $"{bytes[0]}.{bytes[1]}.{bytes[2]}.{bytes[3]}";
    }

    public static bool operator ==(Ipv4Address left, Ipv4Address right) => left.Equals(right);

    public static bool operator !=(Ipv4Address left, Ipv4Address right) => !left.Equals(right);
}
