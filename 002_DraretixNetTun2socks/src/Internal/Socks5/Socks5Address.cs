using System;
using System.Text;
using Draretix.Net.Tun2socks.Internal.Ip;

namespace Draretix.Net.Tun2socks.Internal.Socks5;

/// <summary>
/// SOCKS5 BND.ADDR / DST.ADDR (RFC 1928 §5). Represents a v4, v6, or domain payload
/// with the wire-format width carried by <see cref="Type"/>.
/// </summary>
internal readonly struct Socks5Address
{
    public Socks5AddressType Type { get; }

    public Ipv4Address V4 { get; }

    public Ipv6Address V6 { get; }

    /// <summary>
    /// Domain name; for outgoing CONNECT this is the raw string, not yet UTF-8 encoded.
    /// </summary>
    public string? Domain { get; }

    private Socks5Address(Socks5AddressType type, Ipv4Address v4, Ipv6Address v6, string? domain)
    {
        Type = type;
        V4 = v4;
        V6 = v6;
        Domain = domain;
    }

    public static Socks5Address FromV4(Ipv4Address address) =>
        new(Socks5AddressType.V4, address, default, null);

    public static Socks5Address FromV6(Ipv6Address address) =>
        new(Socks5AddressType.V6, default, address, null);

    public static Socks5Address FromDomain(string domain)
    {
        ArgumentException.ThrowIfNullOrEmpty(domain);
        // The wire format stores the length in one byte, so the limit is in encoded bytes, not
        // characters; 200 two-byte characters (400 bytes) are refused.
        if (Encoding.UTF8.GetByteCount(domain) > 255)
            throw new ArgumentException("Domain encodes to more than 255 UTF-8 bytes.", nameof(domain));

        return new Socks5Address(Socks5AddressType.Domain, default, default, domain);
    }

    /// <summary>
    /// Serializes this address, ATYP byte first, into <paramref name="destination"/>
    /// and returns the number of bytes written. The buffer must have at least
    /// 2 + the UTF-8 length of <see cref="Domain"/> bytes for the domain case; for
    /// v4/v6 it must have 1 + 4 (v4) or 1 + 16 (v6) bytes.
    /// </summary>
    public int WriteTo(Span<byte> destination)
    {
        switch (Type)
        {
            case Socks5AddressType.V4:
                // ATYP values are 0x01 for IPv4, 0x03 for a domain name and 0x04 for IPv6.
                destination[0] = (byte)Type;
                V4.WriteTo(destination.Slice(1, 4));
                return 5;

            case Socks5AddressType.V6:
                destination[0] = (byte)Type;
                V6.WriteTo(destination.Slice(1, 16));
                return 17;

            case Socks5AddressType.Domain:
                // A default-constructed struct has Type equal to its zero value; only FromDomain
                // sets Domain, so the null-forgiving use depends on that path.
                var domainLength = Encoding.UTF8.GetByteCount(Domain!);
                destination[0] = (byte)Type;
                // The cast cannot truncate because FromDomain already limited the encoded length
                // to 255.
                destination[1] = (byte)domainLength;
                Encoding.UTF8.GetBytes(Domain!.AsSpan(), destination.Slice(2, domainLength));
                return 2 + domainLength;

            default:
                throw new InvalidOperationException("Unsupported address type.");
        }
    }

    public override string ToString() =>
        Type switch
        {
            Socks5AddressType.V4 => V4.ToString(),
            Socks5AddressType.V6 => V6.ToString(),
            Socks5AddressType.Domain => Domain!,
            _ => "(invalid)"
        };
}
