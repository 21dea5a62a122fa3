namespace Draretix.Net.Tun2socks.Internal.Tcp;

/// <summary>
/// Wrap-safe ordering predicates for 32-bit TCP sequence numbers (RFC 9293 section 3.4,
/// "sequence number arithmetic"). A 32-bit ordering relation cannot be a true total order because the
/// sequence space wraps, so it is modular: a is considered earlier than b when (a - b) reads negative
/// as a signed 32-bit number, which holds for any pair that lies within 2^31 of each other. Use these
/// everywhere a raw unsigned compare would be wrong near sequence wrap.
/// </summary>
internal static class SequenceArithmetic
{
    /// <summary>True when sequence <paramref name="a"/> is strictly earlier than <paramref name="b"/> (mod 2^32).</summary>
    public static bool Lt(uint a, uint b) => (int)(a - b) < 0;

    /// <summary>True when sequence <paramref name="a"/> is earlier than or equal to <paramref name="b"/> (mod 2^32).</summary>
    public static bool Le(uint a, uint b) => (int)(a - b) <= 0;

    /// <summary>True when sequence <paramref name="a"/> is strictly later than <paramref name="b"/> (mod 2^32).</summary>
    public static bool Gt(uint a, uint b) => (int)(a - b) > 0;

    /// <summary>True when sequence <paramref name="a"/> is later than or equal to <paramref name="b"/> (mod 2^32).</summary>
    public static bool Ge(uint a, uint b) => (int)(a - b) >= 0;
}
