namespace Draretix.Net.Tun2socks;

/// <summary>
/// Contains the values of <see cref="FlowRoute"/>.
/// </summary>
public enum FlowRoute : int
{
    /// <summary>
    /// Proxied.
    /// </summary>
    Proxy = 0,

    /// <summary>
    /// Direct.
    /// </summary>
    Direct = 1,

    /// <summary>
    /// Block.
    /// </summary>
    Block = 2
}
