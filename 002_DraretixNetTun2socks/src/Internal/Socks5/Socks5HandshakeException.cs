using System;

namespace Draretix.Net.Tun2socks.Internal.Socks5;

/// <summary>
/// Thrown when the SOCKS5 method negotiation or CONNECT reply violates protocol or
/// when the underlying transport fails mid-handshake.
/// </summary>
internal sealed class Socks5HandshakeException : Exception
{
    public Socks5HandshakeException(string message) : base(message)
    {
    }

    public Socks5HandshakeException(string message, Exception inner) : base(message, inner)
    {
    }
}

/// <summary>
/// Server returned a non-Succeeded reply to a CONNECT request (RFC 1928 §6).
/// </summary>
internal sealed class Socks5ConnectException : Exception
{
    public Socks5ReplyCode Code { get; }

    public Socks5ConnectException(Socks5ReplyCode code, string message) : base(message)
    {
        Code = code;
    }
}
