/*
 * Tests the tun2socks sidecar and its helpers. One test starts the built sidecar DLL with dotnet
 * and checks the exit code of each kind of bad command line. Another checks, on Linux only, that
 * ProcessRouter sends a real loopback flow owned by this process through the proxy only when the
 * process is allowlisted. The last two feed hand-built byte buffers to the kernel connect-event
 * parser and round-trip origin lines through TunnelOriginMessage.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Draretix.Interop.Tun2socks.Cli;
using Draretix.Interop.Tun2socks.Cli.Clients;
using Draretix.Net.Tun2socks;
using Xunit;

namespace Draretix.Tests.Sidecar;

public class SidecarTests
{
    /// <summary>
    /// Each row gives four arguments (or none) with exactly one of them malformed: no arguments at
    /// all, then a non-numeric first field, an unparsable address, and a non-numeric port. Each
    /// case must exit with its own code and write something to stderr.
    /// </summary>
    [Theory]
    [InlineData(1, new string[0])]
    [InlineData(2, new[] { "pid", "pipe", "127.0.0.1", "1080" })]
    [InlineData(3, new[] { "1", "pipe", "not-an-ip", "1080" })]
    [InlineData(4, new[] { "1", "pipe", "127.0.0.1", "port" })]
    public async Task Usage_errors_give_their_exit_codes(int expected, string[] args)
    {
        // The sidecar is looked up next to the TunnelHost assembly in the test output folder.
        var sidecar = Path.Combine(Path.GetDirectoryName(typeof(TunnelHost).Assembly.Location)!,
            "Draretix.Interop.Tun2socks.Cli.dll");
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardError = true, RedirectStandardOutput = true };
        psi.ArgumentList.Add(sidecar);
        foreach (var arg in args)
            psi.ArgumentList.Add(arg);

        using var process = Process.Start(psi)!;
        // Reading stderr starts before the wait, so a full stderr pipe cannot stall the child
        // while the test waits for it to exit.
        var stderr = process.StandardError.ReadToEndAsync();
        // The wait is capped at 60 seconds, so a sidecar that never exits fails the test instead
        // of hanging it.
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));

        Assert.Equal(expected, process.ExitCode);
        Assert.NotEmpty(await stderr);
    }

    [Fact]
    public void ProcessRouter_sends_only_allowlisted_owners_through_the_proxy()
    {
        // On other systems the test returns early and passes without checking anything.
        if (!OperatingSystem.IsLinux())
            return;

        // A real loopback connection opened by this process, so the flow's source endpoint belongs
        // to the test process itself.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var client = new TcpClient();
        client.Connect((IPEndPoint)listener.LocalEndpoint);
        var flow = new TunnelFlowContext((IPEndPoint)client.Client.LocalEndPoint!, (IPEndPoint)listener.LocalEndpoint);
        // The executable's file name is taken from the /proc/self/exe link target.
        var ownName = Path.GetFileName(new FileInfo("/proc/self/exe").LinkTarget!);

        // The allowlist entry is upper-cased and given an .exe suffix, yet it must still match.
        // Matching therefore ignores case and that suffix.
        using var allowed = new ProcessRouter([ownName.ToUpperInvariant() + ".exe"]);
        using var other = new ProcessRouter(["some-other-app"]);
        // Entries that are only blank or empty do not count, so this router reports no allowlist
        // at all.
        using var blank = new ProcessRouter([" ", ""]);

        Assert.Equal(FlowRoute.Proxy, allowed.Decide(flow));
        Assert.Equal(FlowRoute.Direct, other.Decide(flow));
        Assert.False(blank.HasAllowlist);
    }

    [Fact]
    public void Kernel_connect_events_give_pid_and_source_port()
    {
        // IPv4 layout, 28 bytes: a little-endian pid at offset 0 and two big-endian ports at 16
        // and 18. The parser must return the second port (50123), not 443, as the source port.
        var v4 = new byte[4 + 4 + 4 + 4 + 2 + 2 + 8];
        BinaryPrimitives.WriteUInt32LittleEndian(v4, 4321);
        BinaryPrimitives.WriteUInt16BigEndian(v4.AsSpan(16), 443);
        BinaryPrimitives.WriteUInt16BigEndian(v4.AsSpan(18), 50123);
        // IPv6 layout, 44 bytes: the pid again at offset 0 and the two ports at 40 and 42.
        var v6 = new byte[4 + 4 + 16 + 16 + 2 + 2];
        BinaryPrimitives.WriteUInt32LittleEndian(v6, 99);
        BinaryPrimitives.WriteUInt16BigEndian(v6.AsSpan(40), 443);
        BinaryPrimitives.WriteUInt16BigEndian(v6.AsSpan(42), 61000);

        Assert.True(KernelNetworkConnectEvent.TryParse(12, v4, out var pid, out var port));
        Assert.Equal((4321, 50123), (pid, port));
        Assert.True(KernelNetworkConnectEvent.TryParse(28, v6, out pid, out port));
        Assert.Equal((99, 61000), (pid, port));
        // Each layout is accepted only with its own first argument: 12 with the IPv4 buffer and 28
        // with the IPv6 one. A mismatched or unknown value makes TryParse return false.
        Assert.False(KernelNetworkConnectEvent.TryParse(28, v4, out _, out _));
        Assert.False(KernelNetworkConnectEvent.TryParse(13, v6, out _, out _));
    }

    [Fact]
    public void Origin_lines_round_trip_and_other_lines_do_not_parse()
    {
        // An IPv6 origin, so the round trip must keep an address that contains colons. A plain
        // "READY" line and an ORIGIN line whose first field is not a number must both be rejected.
        var origin = new IPEndPoint(IPAddress.Parse("fd00:7::2"), 40000);

        Assert.True(TunnelOriginMessage.TryParse(TunnelOriginMessage.Format(51000, origin), out var port, out var parsed));
        Assert.Equal((51000, origin), (port, parsed));
        Assert.False(TunnelOriginMessage.TryParse("READY", out _, out _));
        Assert.False(TunnelOriginMessage.TryParse("ORIGIN x 10.7.0.2:1", out _, out _));
    }
}
