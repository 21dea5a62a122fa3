namespace Draretix.Desktop.Services.Pcap.Analysis;

/// <summary>
/// TCP control flags carried by a captured segment. Values mirror the on-the-wire TCP
/// header flag byte (RFC 9293, extended with ECN/NS from RFC 3168), so the family maps
/// directly from a decoded segment with no reinterpretation.
/// </summary>
[Flags]
public enum TcpFlags : ushort
{
    /// <summary>
    /// Combine members with bitwise OR; None means no flag is set.
    /// </summary>
    None = 0,
    Fin = 0x01,
    Syn = 0x02,
    Rst = 0x04,
    Psh = 0x08,
    Ack = 0x10,
    /// <summary>
    /// Ns is 0x100 and does not fit in a byte, which is why the underlying type is ushort.
    /// </summary>
    Urg = 0x20,

    /// <summary>ECN-Echo (RFC 3168).</summary>
    Ece = 0x40,

    /// <summary>Congestion Window Reduced (RFC 3168).</summary>
    Cwr = 0x80,

    /// <summary>Nonce Sum, experimental ECN nonce (RFC 3540).</summary>
    Ns = 0x100,
}
