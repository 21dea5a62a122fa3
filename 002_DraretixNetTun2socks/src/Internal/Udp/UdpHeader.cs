using System.Buffers.Binary;

namespace Draretix.Net.Tun2socks.Internal.Udp;

/// <summary>
/// UDP header (RFC 768) readers. These readers assume at least <see cref="HeaderLength"/> bytes.
/// </summary>
internal static class UdpHeader
{
    public const int HeaderLength = 8;

    public static ushort SourcePort(ReadOnlySpan<byte> header) => BinaryPrimitives.ReadUInt16BigEndian(header[0..2]);

    public static ushort DestinationPort(ReadOnlySpan<byte> header) => BinaryPrimitives.ReadUInt16BigEndian(header[2..4]);

    /// <summary>Length of the UDP header plus its payload, as the sender wrote it.</summary>
    public static ushort Length(ReadOnlySpan<byte> header) => BinaryPrimitives.ReadUInt16BigEndian(header[4..6]);

    public static ushort Checksum(ReadOnlySpan<byte> header) => BinaryPrimitives.ReadUInt16BigEndian(header[6..8]);
}
