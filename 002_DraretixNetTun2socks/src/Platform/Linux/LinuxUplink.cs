using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;

namespace Draretix.Net.Tun2socks.Platform.Linux;

/// <summary>
/// Finds the physical uplink on Linux: the main table's default routes (<c>/proc/net/route</c>,
/// <c>/proc/net/ipv6_route</c>), the interface index and source address of the routed interface, and
/// the DNS servers of <c>/etc/resolv.conf</c> (read before the configurator rewrites it).
/// </summary>
[SupportedOSPlatform("linux")]
internal static class LinuxUplink
{
    /// <summary>
    /// Takes the lowest-metric default route of each family whose interface is not
    /// <paramref name="excludeInterface"/>. With no IPv4 default route the IPv6 interface names the uplink;
    /// with neither, throws.
    /// </summary>
    public static PhysicalUplink Discover(string? excludeInterface)
    {
        var v4 = FindDefaultV4(excludeInterface);
        var v6 = FindDefaultV6(excludeInterface);
        var name = v4?.Interface ?? v6?.Interface
                   ?? throw new InvalidOperationException("No default route: the host has no physical uplink.");

        var interfaces = NetworkInterface.GetAllNetworkInterfaces();
        var nic4 = v4 is null ? null : interfaces.FirstOrDefault(n => n.Name == v4.Value.Interface);
        var nic6 = v6 is null ? null : interfaces.FirstOrDefault(n => n.Name == v6.Value.Interface);

        return new PhysicalUplink
        {
            Name = name,
            IndexV4 = nic4?.GetIPProperties().GetIPv4Properties()?.Index ?? -1,
            IndexV6 = nic6?.GetIPProperties().GetIPv6Properties()?.Index ?? -1,
            GatewayV4 = v4?.Gateway,
            GatewayV6 = v6?.Gateway,
            SourceV4 = PickSource(nic4, AddressFamily.InterNetwork),
            SourceV6 = PickSource(nic6, AddressFamily.InterNetworkV6),
            DnsServers = ReadResolvConf("/etc/resolv.conf"),
        };
    }

    /// <summary>
    /// The calling thread's view of /proc/net, so a thread that entered another network namespace
    /// reads that namespace's routes (/proc/net follows the process's main thread).
    /// </summary>
    private static string ProcNet => Directory.Exists("/proc/thread-self/net") ? "/proc/thread-self/net/" : "/proc/net/";

    private static (string Interface, IPAddress? Gateway)? FindDefaultV4(string? exclude)
    {
        // Columns: Iface Destination Gateway Flags RefCnt Use Metric Mask ...; addresses are
        // little-endian hex. Flag 0x1 = RTF_UP.
        (string, IPAddress?)? best = null;
        var bestMetric = int.MaxValue;
        foreach (var line in ReadLines(ProcNet + "route").Skip(1))
        {
            var f = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length < 8 || f[0] == exclude || f[1] != "00000000" || f[7] != "00000000")
                continue;
            var flags = int.Parse(f[3], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            var metric = int.Parse(f[6], CultureInfo.InvariantCulture);
            if ((flags & 0x1) == 0 || metric >= bestMetric)
                continue;
            var gw = uint.Parse(f[2], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            bestMetric = metric;
            best = (f[0], gw == 0 ? null : new IPAddress(gw));
        }

        return best;
    }

    private static (string Interface, IPAddress? Gateway)? FindDefaultV6(string? exclude)
    {
        // Columns: dest destlen src srclen nexthop metric refcnt use flags iface (hex, no colons).
        (string, IPAddress?)? best = null;
        var bestMetric = uint.MaxValue;
        foreach (var line in ReadLines(ProcNet + "ipv6_route"))
        {
            var f = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length < 10 || f[9] == exclude || f[9] == "lo" || f[1] != "00" || f[0] != new string('0', 32))
                continue;
            var flags = uint.Parse(f[8], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            var metric = uint.Parse(f[5], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            // RTF_UP and not RTF_REJECT (0x200), which marks the unreachable default of an
            // IPv6-less host.
            if ((flags & 0x1) == 0 || (flags & 0x200) != 0 || metric >= bestMetric)
                continue;
            var gw = new IPAddress(Convert.FromHexString(f[4]));
            bestMetric = metric;
            best = (f[9], gw.Equals(IPAddress.IPv6Any) ? null : gw);
        }

        return best;
    }

    private static IPAddress? PickSource(NetworkInterface? nic, AddressFamily family)
        => nic?.GetIPProperties().UnicastAddresses
            .Select(u => u.Address)
            .Where(a => a.AddressFamily == family && !a.IsIPv6LinkLocal)
            .FirstOrDefault();

    internal static IReadOnlyList<IPAddress> ReadResolvConf(string path)
    {
        var servers = new List<IPAddress>();
        foreach (var line in ReadLines(path))
        {
            var f = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            // A link-local v6 server may carry a %zone suffix, which IPAddress.TryParse accepts.
            if (f.Length >= 2 && f[0] == "nameserver" && IPAddress.TryParse(f[1], out var address))
                servers.Add(address);
        }

        return servers;
    }

    private static IEnumerable<string> ReadLines(string path)
        => File.Exists(path) ? File.ReadAllLines(path) : [];
}
