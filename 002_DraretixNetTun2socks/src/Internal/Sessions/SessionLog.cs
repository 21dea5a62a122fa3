/*
 * Defines one warning-level log entry, event 100, for a failed TCP session splice.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Draretix.Net.Tun2socks.Internal.Sessions;

/// <summary>
/// Source-generator-backed logging for the session layer.
/// </summary>
internal static partial class SessionLog
{
    /// <summary>
    /// The flowKey argument fills the {FlowKey} placeholder, and the exception is attached to the
    /// entry rather than written into the message.
    /// </summary>
    [LoggerMessage(EventId = 100, Level = LogLevel.Warning, Message = "tcp session splice error on {FlowKey}")]
    public static partial void SpliceError(ILogger logger, string flowKey, Exception exception);
}
