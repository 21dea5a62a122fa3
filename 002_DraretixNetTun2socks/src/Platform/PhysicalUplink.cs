using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Draretix.Net.Tun2socks.Platform.Macos;
using Draretix.Net.Tun2socks.Platform.Windows;

namespace Draretix.Net.Tun2socks.Platform;

/// <summary>
/// A snapshot of the currently-active physical uplink — interface, gateway and DNS servers
/// — captured before the tunnel is installed, so a tunneled host can keep a route to its
/// upstream proxy and direct DNS queries can be answered off-tunnel.
/// </summary>
public sealed record PhysicalUplink
{
    /// <summary>Gets the display name of the uplink interface.</summary>
    public required string Name { get; init; }

    /// <summary>
    /// Gets the IPv4 interface index (<c>IP_UNICAST_IF</c> value). <c>-1</c> when the host
    /// has no viable IPv4 default route.
    /// </summary>
    public int IndexV4 { get; init; } = -1;

    /// <summary>Gets the IPv6 interface index. <c>-1</c> when no viable IPv6 default route.</summary>
    public int IndexV6 { get; init; } = -1;

    /// <summary>Gets the IPv4 default gateway, or <c>null</c> when absent.</summary>
    public IPAddress? GatewayV4 { get; init; }

    /// <summary>Gets the IPv6 default gateway, or <c>null</c> when absent.</summary>
    public IPAddress? GatewayV6 { get; init; }

    /// <summary>Gets the DNS servers configured on this uplink. May be empty.</summary>
    public IReadOnlyList<IPAddress> DnsServers { get; init; } = Array.Empty<IPAddress>();

    /// <summary>
    /// Gets the IPv4 address the kernel would select as the <em>local</em> source for a
    /// socket egressing through this uplink — i.e. the address of the unicast entry on
    /// <see cref="IndexV4" />. Used by capture downgrades to bind upstream sockets explicitly
    /// rather than rely on the netstack's bind-time source selection (which, post
    /// mode-switch, may pick a since-removed adapter's address).
    /// </summary>
    public IPAddress? SourceV4 { get; init; }

    /// <summary>
    /// Gets the IPv6 address the kernel would select as the <em>local</em> source for a
    /// socket egressing through this uplink. See <see cref="SourceV4" />.
    /// </summary>
    public IPAddress? SourceV6 { get; init; }

    /// <summary>
    /// Restricts a socket's <em>outbound</em> traffic to this uplink so its payload bypasses
    /// the packet tunnel: an <c>IP_UNICAST_IF</c> / <c>IPV6_UNICAST_IF</c> interface bind on
    /// Windows, an <c>IP_BOUND_IF</c> / <c>IPV6_BOUND_IF</c> bind on macOS, or — on Linux,
    /// where no kernel pin to a physical NIC survives the tunnel's takeover — a bind to this
    /// uplink's source address.
    /// </summary>
    /// <remarks>
    /// <para>On Linux the socket is bound only when it is not bound yet and a source address
    /// of its address family is known; otherwise it keeps its kernel default local address.</para>
    /// </remarks>
    public void Protect(Socket socket)
    {
        ArgumentNullException.ThrowIfNull(socket);

        // Platform checks run in order and the first match returns, so exactly one strategy
        // applies per call.
        if (OperatingSystem.IsWindows())
        {
            // Both indices are passed even when one is -1; how -1 is treated is left to the
            // platform helper.
            WindowsUplink.Protect(socket, IndexV4, IndexV6);
            return;
        }

        if (OperatingSystem.IsLinux())
        {
            // Linux pins by source address rather than by interface index, so IndexV4 and IndexV6
            // are not used here.
            ProtectLinux(socket);
            return;
        }

        if (OperatingSystem.IsMacOS())
        {
            MacosUplink.Protect(socket, IndexV4, IndexV6);
            return;
        }

        // Any other OS throws instead of leaving the socket unprotected silently, so a caller
        // cannot assume tunnel bypass where none happened.
        throw new PlatformNotSupportedException(
            $"{nameof(PhysicalUplink)}.{nameof(Protect)} is only implemented on "
            + "Windows, Linux and macOS today.");
    }

    /// <summary>
    /// Pins a Linux upstream socket by binding it to this uplink's source address, matching
    /// the socket's address family.
    /// </summary>
    private void ProtectLinux(Socket socket)
    {
        // Rebinding a bound socket would throw, and an existing bind already fixes the source
        // address, so the socket is left as is.
        if (socket.IsBound)
            // The caller (or the runtime, at Connect time) already chose an endpoint; never
            // second-guess an explicit source.
            return;

        // A dual-mode IPv6 socket reports InterNetworkV6 and gets SourceV6, even if it later
        // connects to an IPv4 address.
        var source = socket.AddressFamily switch
        {
            AddressFamily.InterNetwork => SourceV4,
            AddressFamily.InterNetworkV6 => SourceV6,
            _ => null
        };

        // No source for this family means no bind; the socket then routes by the kernel default,
        // which may enter the tunnel.
        if (source is null)
            return;

        try
        {
            socket.Bind(new IPEndPoint(source, 0));
        }
        catch (SocketException)
        {
            // The uplink can vanish between the snapshot and the bind (adapter drop); a socket
            // left to route by the kernel default is still better than a failed connect.
        }
    }
}
