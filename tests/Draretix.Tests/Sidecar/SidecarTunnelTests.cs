using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Draretix.Interop.Tun2socks.Cli;
using Draretix.Interop.Tun2socks.Cli.Clients;
using Xunit;
using static Draretix.Tests.Common.Namespaces;

namespace Draretix.Tests.Sidecar;

/// <summary>
/// Runs the built sidecar through TunnelHost inside a network namespace made here ("tun"), whose
/// uplink is a veth pair to a second namespace ("web") that plays the internet. The host's own
/// routes, rules and resolv.conf are never touched: the sidecar is forked from a thread that
/// entered the namespace's network and mount namespaces (the mount view `ip netns exec` sets up,
/// with /etc/netns/&lt;ns&gt;/resolv.conf over /etc/resolv.conf).
/// </summary>
public class SidecarTunnelTests
{
    private const string WebAddress = "203.0.113.10";
    private const string WebName = "web.t3.test";

    [Fact]
    public async Task Sidecar_tunnels_curl_through_socks_and_restores_the_namespace()
    {
        if (!CanRun)
            return;

        var tag = Guid.NewGuid().ToString("N")[..6];
        var (tun, web) = ("t3tun" + tag, "t3web" + tag);
        var netnsDir = "/etc/netns/" + tun;
        var hostsFile = Path.Combine(Path.GetTempPath(), $"t3-{tag}-hosts");
        const string resolv = "# t3 test namespace\nnameserver 203.0.113.53\n";
        var socksLog = new ConcurrentQueue<string>();
        var origins = new ConcurrentQueue<IPEndPoint>();
        var hostLog = new ConcurrentQueue<string>();
        Process? socks = null, holder = null;
        TcpListener? server = null;
        using var stop = new CancellationTokenSource(TimeSpan.FromMinutes(3));

        try
        {
            // resolv.conf first, so no `ip netns exec` ever falls back to the host's file.
            Directory.CreateDirectory(netnsDir);
            File.WriteAllText(Path.Combine(netnsDir, "resolv.conf"), resolv);
            File.WriteAllText(hostsFile, $"127.0.0.1 localhost\n{WebAddress} {WebName}\n");
            foreach (var command in new[]
                     {
                         $"netns add {tun}", $"netns add {web}",
                         $"-n {tun} link add t3a{tag} type veth peer name t3b{tag} netns {web}",
                         $"-n {tun} addr add 10.99.0.1/24 dev t3a{tag}",
                         // No link-local address appearing late in the routes compared below.
                         $"-n {tun} link set t3a{tag} addrgenmode none", $"-n {tun} link set t3a{tag} up",
                         $"-n {tun} link set lo up", $"-n {tun} route add default via 10.99.0.2",
                         $"-n {web} addr add 10.99.0.2/24 dev t3b{tag}", $"-n {web} link set t3b{tag} up",
                         $"-n {web} link set lo up", $"-n {web} addr add {WebAddress}/32 dev lo"
                     })
                Assert.Equal(0, (await RunAsync("ip", command)).Exit);

            server = InNamespace(() => new TcpListener(IPAddress.Any, 8080), $"/run/netns/{web}");
            server.Start();
            _ = ServeHttpAsync(server, "t3-hello", stop.Token);

            // The SOCKS server resolves the test name itself (its own /etc/hosts), so the tunnelled
            // app can only learn it through the tunnel's fake DNS.
            socks = Start("ip", $"netns exec {tun} unshare -m sh -c \"mount --bind {hostsFile} /etc/hosts && exec microsocks -i 127.0.0.1 -p 1080\"", socksLog);
            holder = Start("ip", $"netns exec {tun} sleep 300", null);
            for (var i = 0; i < 100 && (File.ReadAllText($"/proc/{holder.Id}/comm").Trim() != "sleep"
                                        || !(await RunAsync("ip", $"netns exec {tun} ss -ltn")).Out.Contains("127.0.0.1:1080")); i++)
                await Task.Delay(100);

            var before = await SnapshotAsync(tun);
            await using (var host = new TunnelHost())
            {
                var started = InNamespace(() => host.StartAsync(new IPEndPoint(IPAddress.Loopback, 1080),
                        log: hostLog.Enqueue, onOrigin: (_, origin) => origins.Enqueue(origin)),
                    $"/run/netns/{tun}", $"/proc/{holder.Id}/ns/mnt");
                Assert.True(await started.WaitAsync(TimeSpan.FromSeconds(120)), string.Join("\n", hostLog));
                Assert.NotEqual(0, (await RunAsync("ip", "link show draretix0")).Exit);

                foreach (var url in new[] { $"http://{WebName}:8080/", $"http://{WebAddress}:8080/" })
                {
                    var curl = await RunAsync("ip", $"netns exec {tun} setpriv --reuid=65534 --regid=65534 --clear-groups curl -sS --max-time 20 {url}");
                    Assert.True(curl.Out == "t3-hello", $"{url}: {curl.Out} {curl.Err}\n{string.Join("\n", hostLog)}");
                }

                for (var i = 0; i < 50 && origins.Count < 2; i++)
                    await Task.Delay(100);
                Assert.Contains(socksLog, line => line.Contains($"connected to {WebName}:8080"));
                Assert.Contains(socksLog, line => line.Contains($"connected to {WebAddress}:8080"));
                Assert.True(origins.Count >= 2);
                // The tun's own addresses: curl may take the fake AAAA answer for the name.
                Assert.All(origins, origin => Assert.Contains(origin.Address.ToString(), new[] { "10.7.0.2", "fd00:7::2" }));
            }

            Assert.Equal(before, await SnapshotAsync(tun));
            Assert.Equal(resolv, File.ReadAllText(Path.Combine(netnsDir, "resolv.conf")));
        }
        finally
        {
            await stop.CancelAsync();
            server?.Stop();
            foreach (var process in new[] { socks, holder })
            {
                try { process?.Kill(); process?.WaitForExit(5000); } catch { }
                process?.Dispose();
            }
            await DeleteNamespacesAsync(tun, web);
            File.Delete(hostsFile);
        }
    }

    private static Process Start(string file, string arguments, ConcurrentQueue<string>? output)
    {
        var process = Process.Start(new ProcessStartInfo(file, arguments)
            { RedirectStandardOutput = output != null, RedirectStandardError = output != null })!;
        if (output != null)
        {
            process.OutputDataReceived += (_, e) => { if (e.Data != null) output.Enqueue(e.Data); };
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) output.Enqueue(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }
        return process;
    }
}
