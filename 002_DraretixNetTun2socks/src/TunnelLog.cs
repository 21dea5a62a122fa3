/*
 * Declares static partial methods whose bodies the LoggerMessage source generator supplies, each
 * tied to a fixed event id, level and template. Template placeholders are matched to the method's
 * parameters by name. Event ids fall in bands: lifecycle from 1, sessions from 10, egress from 20
 * and direct flows from 30.
 */
using Microsoft.Extensions.Logging;

namespace Draretix.Net.Tun2socks;

/// <summary>
/// Source-generated logging entry points for the tunnel engine. Each entry point does
/// nothing when its message's level is not enabled.
/// </summary>
internal static partial class TunnelLog
{
    // ---- lifecycle ----

    [LoggerMessage(EventId = 1, Level = LogLevel.Debug,
        Message = "tun2socks started (mtu={Mtu}, upstream={Upstream})")]
    public static partial void Started(ILogger logger, int mtu, string upstream);

    [LoggerMessage(EventId = 2, Level = LogLevel.Debug, Message = "tun2socks stopped")]
    public static partial void Stopped(ILogger logger);

    // ---- sessions ----

    [LoggerMessage(EventId = 10, Level = LogLevel.Debug, Message = "session opened {FlowKey}")]
    public static partial void SessionOpened(ILogger logger, string flowKey);

    /// <summary>
    /// Uses the same FlowKey placeholder as SessionOpened, so a flow's open and close entries can
    /// be matched by that key.
    /// </summary>
    [LoggerMessage(EventId = 11, Level = LogLevel.Debug, Message = "session closed {FlowKey}")]
    public static partial void SessionClosed(ILogger logger, string flowKey);

    /// <summary>
    /// The exception is not named in the template; the generator attaches it to the entry as its
    /// exception instead of formatting it into the message.
    /// </summary>
    [LoggerMessage(EventId = 12, Level = LogLevel.Warning, Message = "session error {FlowKey}")]
    public static partial void SessionError(ILogger logger, string flowKey, Exception exception);

    [LoggerMessage(EventId = 20, Level = LogLevel.Warning, Message = "egress write failed")]
    public static partial void WriteError(ILogger logger, Exception exception);

    // ---- Draretix engine: direct flow ----

    [LoggerMessage(EventId = 30, Level = LogLevel.Debug, Message = "direct flow: resolved {Hostname} -> {Address}")]
    public static partial void DirectResolved(ILogger logger, string hostname, string address);

    [LoggerMessage(EventId = 31, Level = LogLevel.Warning,
        Message = "direct flow: could not resolve {Hostname} off-tunnel; aborting")]
    public static partial void DirectUnresolved(ILogger logger, string hostname);

    /// <summary>
    /// The address arrives as a string, so callers format the fake IP before logging.
    /// </summary>
    [LoggerMessage(EventId = 32, Level = LogLevel.Warning,
        Message = "direct flow: fake IP {Address} has no hostname mapping; aborting")]
    public static partial void DirectNoHostname(ILogger logger, string address);

    [LoggerMessage(EventId = 33, Level = LogLevel.Warning,
        Message = "direct flow: no off-tunnel resolver for {Hostname}; aborting")]
    public static partial void DirectNoResolver(ILogger logger, string hostname);
}
