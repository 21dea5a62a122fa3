/*
 * Finds the Mac's physical network uplink and can pin sockets to it. Discover runs the route
 * command once for IPv4 and once for IPv6, and takes the interface name and gateway from each
 * output. It then looks up each interface by name to get its index and source address. DNS servers
 * come from the interface found first. Protect takes per-family interface indices, such as the
 * ones Discover reports, and binds a socket's egress to one of them.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;

namespace Draretix.Net.Tun2socks.Platform.Macos;

/// <summary>
/// The physical uplink on macOS: default routes from <c>route -n get [-inet6] default</c>, index and
/// source address of the routed interface, DNS servers of that interface; and the <c>IP_BOUND_IF</c> pin.
/// </summary>
[SupportedOSPlatform("macos")]
internal static class MacosUplink
{
    private const int IPPROTO_IP = 0;
    private const int IPPROTO_IPV6 = 41;
    private const int IP_BOUND_IF = 25;
    private const int IPV6_BOUND_IF = 125;

    /// <summary>
    /// Pins the socket's egress to the uplink interface of its family; an index of -1 leaves it as is.
    /// </summary>
    public static void Protect(Socket socket, int indexV4, int indexV6)
    {
        // Only IPv6 sockets take the IPv6 option and index; every other family falls through to
        // the IPv4 path.
        var (level, option, index) = socket.AddressFamily == AddressFamily.InterNetworkV6
            ? (IPPROTO_IPV6, IPV6_BOUND_IF, indexV6)
            : (IPPROTO_IP, IP_BOUND_IF, indexV4);
        // Discover reports -1 when no interface was found for a family, so such a socket stays
        // unpinned.
        if (index < 0)
            return;

        // The index goes in as a 4-byte int in host byte order.
        socket.SetRawSocketOption(level, option, BitConverter.GetBytes(index));
    }

    /// <summary>Throws when neither family has a default route outside <paramref name="excludeInterface"/>.</summary>
    public static PhysicalUplink Discover(string? excludeInterface)
    {
        var v4 = RouteGetDefault(false, excludeInterface);
        var v6 = RouteGetDefault(true, excludeInterface);
        var name = v4?.Interface ?? v6?.Interface
                   ?? throw new InvalidOperationException("No default route: the host has no physical uplink.");

        var interfaces = NetworkInterface.GetAllNetworkInterfaces();
        var nic4 = v4 is null ? null : interfaces.FirstOrDefault(n => n.Name == v4.Value.Interface);
        var nic6 = v6 is null ? null : interfaces.FirstOrDefault(n => n.Name == v6.Value.Interface);
        // DNS servers come from the IPv4 interface when there is one, else from the IPv6 one.
        var nic = nic4 ?? nic6;

        return new PhysicalUplink
        {
            Name = name,
            IndexV4 = nic4?.GetIPProperties().GetIPv4Properties()?.Index ?? -1,
            IndexV6 = nic6?.GetIPProperties().GetIPv6Properties()?.Index ?? -1,
            GatewayV4 = v4?.Gateway,
            GatewayV6 = v6?.Gateway,
            SourceV4 = PickSource(nic4, AddressFamily.InterNetwork),
            SourceV6 = PickSource(nic6, AddressFamily.InterNetworkV6),
            DnsServers = nic?.GetIPProperties().DnsAddresses.ToArray() ?? Array.Empty<IPAddress>(),
        };
    }

    private static (string Interface, IPAddress? Gateway)? RouteGetDefault(bool ipv6, string? exclude)
    {
        string output;
        try
        {
            // -n keeps the output numeric, so the gateway line can parse as an IP address.
            var psi = new ProcessStartInfo("route", ipv6 ? "-n get -inet6 default" : "-n get default")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            using var process = Process.Start(psi)!;
            output = process.StandardOutput.ReadToEnd();
            // Output has already been read to the end here, so this only waits up to 5 seconds for
            // the process to exit.
            process.WaitForExit(5000);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // If route cannot be started or run, that family counts as having no default route.
            return null;
        }

        string? iface = null;
        IPAddress? gateway = null;
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith("interface:", StringComparison.Ordinal))
                iface = line["interface:".Length..].Trim();
            else if (line.StartsWith("gateway:", StringComparison.Ordinal)
                     && IPAddress.TryParse(line["gateway:".Length..].Trim(), out var gw))
                gateway = gw;
        }

        // A default route through the excluded interface counts as no route for that family; no
        // other route is looked for.
        if (iface is null || iface == exclude)
            return null;

        return (iface, gateway);
    }

    /// <summary>
    /// Returns the first non-link-local unicast address of the family, or null when there is no
    /// interface or no such address.
    /// </summary>
    private static IPAddress? PickSource(NetworkInterface? nic, AddressFamily family)
        => nic?.GetIPProperties().UnicastAddresses
            .Select(u => u.Address)
            .Where(a => a.AddressFamily == family && !a.IsIPv6LinkLocal)
            .FirstOrDefault();
}
