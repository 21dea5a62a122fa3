using System;
using Draretix.Net.Tun2socks.Internal.Ip;

namespace Draretix.Net.Tun2socks.Internal.Tcp;

/// <summary>
/// Immutable flow tuple for the per-connection TCP state machine.
///
/// Both addresses are kept in a canonical 16-byte form so IPv4 and IPv6
/// flows share the same comparison code.
/// </summary>
internal readonly struct TcpFlowKey : IEquatable<TcpFlowKey>
{
    /// <summary>
    /// Local (tunnel-side) address in canonical 16-byte form. For IPv4
    /// flows the bytes are stored in the IPv4-mapped-IPv6 format
    /// (`::ffff:a.b.c.d`) so the same comparison code works for both.
    /// </summary>
    public readonly Ipv6Address LocalAddress;

    public readonly Ipv6Address RemoteAddress;

    public readonly ushort LocalPort;
    public readonly ushort RemotePort;

    /// <summary>
    /// Part of equality and the hash, so a mapped-IPv4 address under V6 never matches the same
    /// bytes under V4.
    /// </summary>
    public readonly IpVersion Version;

    public TcpFlowKey(IpVersion version, Ipv6Address localAddress, ushort localPort,
        Ipv6Address remoteAddress, ushort remotePort)
    {
        Version = version;
        LocalAddress = localAddress;
        LocalPort = localPort;
        RemoteAddress = remoteAddress;
        RemotePort = remotePort;
    }

    public static TcpFlowKey FromV4(Ipv4Address localAddress, ushort localPort,
        Ipv4Address remoteAddress, ushort remotePort)
        => new(IpVersion.V4, MapV4(localAddress), localPort, MapV4(remoteAddress), remotePort);

    public static TcpFlowKey FromV6(Ipv6Address localAddress, ushort localPort,
        Ipv6Address remoteAddress, ushort remotePort)
        => new(IpVersion.V6, localAddress, localPort, remoteAddress, remotePort);

    /// <summary>
    /// Local (tunnel-side) address, extracted from the canonical 16-byte
    /// form on each call.
    /// </summary>
    public Ipv4Address LocalAddressV4 => UnmapV4(LocalAddress);

    /// <summary>
    /// Remote (proxy/upstream-side) address — counterpart to
    /// <see cref="LocalAddressV4"/>.
    /// </summary>
    public Ipv4Address RemoteAddressV4 => UnmapV4(RemoteAddress);

    private static Ipv6Address MapV4(Ipv4Address v4)
        => new(0, 0xffff_0000_0000UL | v4.Value);

    /// <summary>
    /// Only meaningful for V4 keys; on an IPv6 key it returns the low 32 bits of Low, not a real
    /// address.
    /// </summary>
    private static Ipv4Address UnmapV4(Ipv6Address mapped)
        // MapV4 stores the IPv4 value in the low 32 bits of `Low`.
        => new((uint)(mapped.Low & 0xffff_ffffUL));

    /// <inheritdoc />
    public bool Equals(TcpFlowKey other)
        => Version == other.Version
           && LocalPort == other.LocalPort
           && RemotePort == other.RemotePort
           && LocalAddress == other.LocalAddress
           && RemoteAddress == other.RemoteAddress;

    /// <inheritdoc />
    public override bool Equals(object? obj)
        => obj is TcpFlowKey other && Equals(other);

    /// <inheritdoc />
    public override int GetHashCode()
        => HashCode.Combine(LocalAddress, RemoteAddress, LocalPort, RemotePort, Version);

    /// <inheritdoc />
    public override string ToString()
        => Version == IpVersion.V4
            ? $"{LocalAddressV4}:{LocalPort} ↔ {RemoteAddressV4}:{RemotePort}"
            : $"[{LocalAddress}]:{LocalPort} ↔ [{RemoteAddress}]:{RemotePort}";

    /// <summary>
    /// Compares field by field through Equals, so two keys built separately from the same tuple are
    /// equal.
    /// </summary>
    public static bool operator ==(TcpFlowKey left, TcpFlowKey right) => left.Equals(right);
    public static bool operator !=(TcpFlowKey left, TcpFlowKey right) => !left.Equals(right);
}
