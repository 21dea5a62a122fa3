/*
 * Declares logging methods whose bodies the Microsoft.Extensions.Logging source generator emits
 * from each LoggerMessage attribute, giving the UDP relay event IDs in the range 40 to 49.
 * Template placeholders are bound to the method parameters by name, and an Exception parameter is
 * recorded as the entry's exception instead of appearing in the message text.
 */
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace Draretix.Net.Tun2socks.Internal.Udp;

/// <summary>
/// Source-generated log definitions for the UDP relay.
/// </summary>
internal static partial class RelayLog
{
    /// <summary>
    /// This is the only warning-level entry here; the template names no placeholder, so the error
    /// details come from the attached exception.
    /// </summary>
    [LoggerMessage(EventId = 40, Level = LogLevel.Warning, Message = "udp relay: upstream socket error")]
    public static partial void SocketError(ILogger logger, Exception exception);

    [LoggerMessage(EventId = 41, Level = LogLevel.Debug, Message = "udp relay: flow cap {Max} reached; dropping new flow")]
    public static partial void CapacityReached(ILogger logger, int max);

    [LoggerMessage(EventId = 42, Level = LogLevel.Information,
        Message = "udp relay: {Host} ({Fake}) -> {Real}; relaying off-tunnel")]
    public static partial void FakeResolved(ILogger logger, string host, string fake, string real);

    [LoggerMessage(EventId = 43, Level = LogLevel.Debug,
        Message = "udp relay: fake IP {Fake} has no hostname mapping; dropping")]
    public static partial void FakeNoHostname(ILogger logger, string fake);

    [LoggerMessage(EventId = 44, Level = LogLevel.Information,
        Message = "udp relay: could not resolve {Host} (fake {Fake}) off-tunnel; dropping")]
    public static partial void FakeUnresolved(ILogger logger, string host, string fake);

    [LoggerMessage(EventId = 45, Level = LogLevel.Debug, Message = "udp relay: flow opened {Client} -> {Target}")]
    public static partial void FlowOpened(ILogger logger, string client, string target);

    [LoggerMessage(EventId = 46, Level = LogLevel.Debug, Message = "udp relay: first reply from {Remote} ({Bytes} B)")]
    public static partial void ReplyReceived(ILogger logger, string remote, int bytes);

    [LoggerMessage(EventId = 48, Level = LogLevel.Debug,
        Message = "udp relay: reply dropped ({Length} B): {Reason}")]
    public static partial void ReplyDropped(ILogger logger, int length, string reason);

    /// <summary>
    /// The error is logged as a System.Net.Sockets SocketError enum value, which is why that
    /// namespace is imported.
    /// </summary>
    [LoggerMessage(EventId = 49, Level = LogLevel.Debug,
        Message = "udp relay: receive loop ended for {Remote}: {Error}")]
    public static partial void ReceiveEnded(ILogger logger, string remote, SocketError error);
}
