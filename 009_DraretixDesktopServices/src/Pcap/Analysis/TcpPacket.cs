using System.Net;

namespace Draretix.Desktop.Services.Pcap.Analysis;

/// <summary>
/// One TCP segment, decoded from a capture frame.
/// </summary>
public sealed class TcpPacket
{
    public int FrameNumber { get; init; }

    public DateTime TimestampUtc { get; init; }

    /// <summary>Captured length of the frame, in bytes.</summary>
    public int FrameLength { get; init; }

    public IPAddress SourceAddress { get; init; } = IPAddress.None;

    public IPAddress DestinationAddress { get; init; } = IPAddress.None;

    public ushort SourcePort { get; init; }

    public ushort DestinationPort { get; init; }

    public uint SequenceNumber { get; init; }

    public uint AcknowledgmentNumber { get; init; }

    public TcpFlags Flags { get; init; }

    /// <summary>Raw (unscaled) receive window advertised by the sender.</summary>
    public ushort Window { get; init; }

    /// <summary>IP TTL (or hop limit for IPv6) of the sending host.</summary>
    public byte Ttl { get; init; }

    public ReadOnlyMemory<byte> Payload { get; init; }

    /// <summary>
    /// Derived from the captured payload, so it is 0 for a segment whose payload was not captured.
    /// </summary>
    public int PayloadLength => Payload.Length;

    /// <summary>MSS advertised on a SYN/SYN-ACK, when present.</summary>
    public ushort? MaximumSegmentSize { get; init; }

    /// <summary>Window-scale shift advertised on a SYN/SYN-ACK, when present.</summary>
    public byte? WindowScale { get; init; }

    public bool SackPermitted { get; init; }

    public int SackBlockCount { get; init; }

    public uint? TimestampValue { get; init; }

    public uint? TimestampEchoReply { get; init; }

    /// <summary>
    /// True only when all bits of the given flag value are set. Passing a combination requires
    /// every flag in it.
    /// </summary>
    public bool Has(TcpFlags flag) => (Flags & flag) == flag;

    /// <summary>
    /// A bare acknowledgement: no payload, and none of SYN, FIN or RST. A segment with PSH or URG
    /// still qualifies.
    /// </summary>
    public bool IsPureAck => PayloadLength == 0 && Has(TcpFlags.Ack) && !Has(TcpFlags.Syn) && !Has(TcpFlags.Fin) && !Has(TcpFlags.Rst);

    /// <summary>
    /// Flag names come out in a fixed order, comma-separated. A segment with no flags yields an
    /// empty string.
    /// </summary>
    public string FlagString()
    {
        var parts = new List<string>(4);

        if (Has(TcpFlags.Syn)) parts.Add("SYN");
        if (Has(TcpFlags.Fin)) parts.Add("FIN");
        if (Has(TcpFlags.Rst)) parts.Add("RST");
        if (Has(TcpFlags.Psh)) parts.Add("PSH");
        if (Has(TcpFlags.Ack)) parts.Add("ACK");
        if (Has(TcpFlags.Urg)) parts.Add("URG");
        if (Has(TcpFlags.Ece)) parts.Add("ECE");
        if (Has(TcpFlags.Cwr)) parts.Add("CWR");

        return string.Join(",", parts);
    }
}
