using Xunit;
using System.Diagnostics;
using Draretix.Net.Tun2socks.Internal.Ip;
using Draretix.Net.Tun2socks.Internal.Tcp;
using Draretix.Tests.Common;

namespace Draretix.Tests.Tunnel;

/// <summary>Shared helpers of the tunnel tests: IP packets an app behind the tunnel would send, and a network namespace.</summary>
internal static class TunnelPackets
{
    public static readonly Ipv4Address App = new(0x0A000002);     // 10.0.0.2
    public static readonly Ipv4Address Server = new(0x5DB8D822);  // 93.184.216.34
    public const ushort ServerPort = 80;

    /// <summary>An IPv4 TCP segment from App:appPort to Server:80 (built with the tuple reversed).</summary>
    public static byte[] FromApp(ushort appPort, uint seq, uint ack, TcpFlags flags, ushort window = 65535,
        byte[]? payload = null, byte[]? options = null)
    {
        var key = TcpFlowKey.FromV4(Server, ServerPort, App, appPort);
        var buffer = new byte[120 + (payload?.Length ?? 0)];
        var length = TcpEgressBuilder.Build(buffer, key, seq, ack, flags, window, options, payload);
        return buffer[..length];
    }

    public static byte[] MssOption(ushort mss) => [2, 4, (byte)(mss >> 8), (byte)mss];

    public readonly record struct Segment(TcpFlags Flags, uint Seq, uint Ack, ushort Window, byte[] Payload, ReadOnlyMemory<byte> Options);

    /// <summary>Parses an IPv4 TCP packet the stack sent, checking both checksums.</summary>
    public static Segment Parse(byte[] ip)
    {
        Assert.True(Ipv4.TryParse(ip, out var hl, out var tl));
        Assert.True(Ipv4.VerifyChecksum(ip));
        var tcp = ip[hl..tl];
        Span<byte> pseudo = stackalloc byte[12];
        Ipv4.WritePseudoHeader(pseudo, Ipv4.Source(ip), Ipv4.Destination(ip), IpProtocol.Tcp, (ushort)tcp.Length);
        Assert.True(TcpHeader.VerifyChecksum(tcp, pseudo));
        var offset = TcpHeader.DataOffset(tcp);
        return new Segment(TcpHeader.Flags(tcp), TcpHeader.SequenceNumber(tcp), TcpHeader.AcknowledgmentNumber(tcp),
            TcpHeader.Window(tcp), tcp[offset..], tcp[20..offset]);
    }

    public static string Run(string file, string args)
    {
        using var process = Process.Start(new ProcessStartInfo(file, args)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        Assert.True(process.WaitForExit(10_000), $"{file} {args} timed out");
        Assert.True(process.ExitCode == 0, $"{file} {args}: {output}");
        return output;
    }
}

/// <summary>A network namespace made for one test (root); <see cref="Invoke{T}"/> runs code on a thread inside it.</summary>
internal sealed class NetNamespace : IDisposable
{
    public string Name { get; } = "drxt" + Guid.NewGuid().ToString("N")[..8];

    public NetNamespace() => TunnelPackets.Run("ip", $"netns add {Name}");

    public void Ip(string args) => TunnelPackets.Run("ip", $"-n {Name} {args}");

    public T Invoke<T>(Func<T> action) => Namespaces.InNamespace(action, $"/var/run/netns/{Name}");

    public void Dispose() => TunnelPackets.Run("ip", $"netns del {Name}");
}
