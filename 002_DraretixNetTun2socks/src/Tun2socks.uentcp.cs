namespace Draretix.Net.Tun2socks;

/// <summary>
/// Contains the values of <see cref="UnsniffedPolicy"/>.
/// </summary>
public enum UnsniffedPolicy : int
{
    /// <summary>
    /// Tunnel by IP.
    /// </summary>
    TunnelByIp = 0,

    /// <summary>
    /// Drop.
    /// </summary>
    Drop = 1,

    /// <summary>
    /// Bypass non-HTTP traffic.
    /// </summary>
    BypassNonHttp = 2
}
