namespace Draretix.Net.Tun2socks.Internal.Sessions;

/// <summary>
/// Per-session tuning for TCP sessions.
/// </summary>
internal sealed record TcpSessionOptions
{
    /// <summary>Capacity of the per-direction byte window each session owns.</summary>
    public int BufferSize { get; init; } = 64 * 1024;

    /// <summary>
    /// How long a session may stay idle before it is torn down.
    /// </summary>
    public TimeSpan IdleTimeout { get; init; } = TimeSpan.FromMinutes(5);
}
