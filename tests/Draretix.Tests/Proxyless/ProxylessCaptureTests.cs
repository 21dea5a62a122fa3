/*
 * Tests proxyless capture end to end on Linux, only when CanRun allows. Each test builds a fresh
 * pair of network namespaces joined by a veth link and serves the captured namespace from the
 * other one. It then turns capture on, checks the tunnel's effect, and deletes everything in a
 * finally block. The first test runs the real backend inside the namespace and reads its recorded
 * exchanges from the archive. The second drives ProxylessTunnelManager through WorkspaceService by
 * publishing settings and watches its state stream. Both take a SnapshotAsync of the namespace
 * before the tunnel starts and expect the same snapshot after it stops.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Text;
using Draretix.Desktop.Services.Models;
using Draretix.Desktop.Services.Tunneling;
using Draretix.Readers;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static Draretix.Tests.Common.Namespaces;

namespace Draretix.Tests.Proxyless;

/// <summary>
/// Proxyless capture as the program joins it. Everything runs inside network namespaces made here: "tun" (the captured
/// machine, with /etc/netns/&lt;ns&gt;/resolv.conf written first) and "web" (the internet behind its veth uplink, with an
/// HTTP server and a DNS server). The captured app is curl run as nobody: the tunnel exempts its parent's uid (root).
/// </summary>
public class ProxylessCaptureTests
{
    private const string WebAddress = "203.0.113.10", DnsAddress = "203.0.113.53", BypassedAddress = "198.51.100.7";
    private const string WebName = "web.pxl.test";

    [Fact]
    public async Task Backend_records_tunnelled_traffic_of_the_namespace_but_not_bypassed_networks()
    {
        if (!CanRun)
            return;

        // Six hex characters of a GUID keep each run's namespace and veth names distinct.
        var tag = Guid.NewGuid().ToString("N")[..6];
        var (tun, web) = ("pxt" + tag, "pxw" + tag);
        var data = Directory.CreateTempSubdirectory("pxl-").FullName;
        Process? backend = null;
        UdpClient? dns = null;
        TcpListener? server = null;
        var backendLog = new StringBuilder();
        // One token bounds the whole test to three minutes and stops the HTTP and DNS servers in
        // the finally block.
        using var stop = new CancellationTokenSource(TimeSpan.FromMinutes(3));

        try
        {
            await MakeNamespacesAsync(tun, web, tag, uplink: true);
            // Each address is added as a /32 on web's lo, so web itself answers for it over the
            // veth link.
            foreach (var address in new[] { WebAddress, DnsAddress, BypassedAddress })
                Assert.Equal(0, (await RunAsync("ip", $"-n {web} addr add {address}/32 dev lo")).Exit);
            // InNamespace creates the sockets from inside web, so they bind in that namespace
            // while the test keeps using them.
            server = InNamespace(() => new TcpListener(IPAddress.Any, 8080), $"/run/netns/{web}");
            server.Start();
            _ = ServeHttpAsync(server, "pxl-hello", stop.Token);
            dns = InNamespace(() => new UdpClient(new IPEndPoint(IPAddress.Parse(DnsAddress), 53)), $"/run/netns/{web}");
            _ = ServeDnsAsync(dns, stop.Token);

            // The setting as the backend reads it under its data root: proxyless capture on, one bypassed network.
            File.WriteAllText(Path.Combine(data, "settings-draretix.json"),
                "{\"StartupSetting\":{},\"ProxylessCapture\":true,\"ProxylessBypass\":[\"198.51.100.0/24\"]}");
            // Taken before the backend starts, to show after it stops that the tunnel left the
            // namespace as it found it.
            var before = await SnapshotAsync(tun);

            backend = StartBackend(tun, data, backendLog);
            // The manager logs this once the sidecar reported READY (routes, rules and DNS in place).
            for (var i = 0; i < 600 && !backend.HasExited && !Logged(backendLog, "Proxyless tunnel started"); i++)
                await Task.Delay(100);
            // The loop above waits up to 600 × 100 ms = 60 s and stops early if the backend exits.
            // The collected log becomes the failure message.
            Assert.True(Logged(backendLog, "Proxyless tunnel started"), backendLog.ToString());
            // ip link show exits 0 only if the tunnel's draretix0 interface exists.
            Assert.Equal(0, (await RunAsync("ip", $"-n {tun} link show draretix0")).Exit);

            // No proxy option: the name comes from the tunnel's DNS, the proxy solves it on the uplink's DNS server.
            foreach (var url in new[] { $"http://{WebName}:8080/captured", $"http://{BypassedAddress}:8080/bypassed" })
            {
                // setpriv runs curl as uid and gid 65534 with no groups, a uid the tunnel does not
                // exempt, so its traffic is subject to the tunnel.
                var curl = await RunAsync("ip", $"netns exec {tun} setpriv --reuid=65534 --regid=65534 --clear-groups curl -sS --max-time 20 {url}");
                // Both requests must return the server's body, the captured one through the tunnel
                // and the bypassed one outside it.
                Assert.True(curl.Out == "pxl-hello", $"{url}: {curl.Out} {curl.Err}\n{backendLog}");
            }

            ExchangeInfo? captured = null;
            List<ExchangeInfo> exchanges = new();
            // The exchange may reach the archive after curl has its answer, so the archive is
            // polled up to 100 × 100 ms for a finished 200 exchange of /captured.
            for (var i = 0; i < 100 && captured == null; i++)
            {
                await Task.Delay(100);
                exchanges = ReadExchanges(data);
                captured = exchanges.FirstOrDefault(e => e.Path == "/captured" && e.StatusCode == 200 && !e.Pending);
            }

            Assert.True(captured != null, string.Join("\n", exchanges.Select(e => e.FullUrl)) + "\n" + backendLog);
            // The authority keeps the host name curl used, the process path ends in curl, and
            // nothing of the bypassed address was recorded.
            Assert.Equal(WebName, captured.KnownAuthority);
            Assert.EndsWith("curl", captured.ProcessInfo?.ProcessPath);
            Assert.DoesNotContain(exchanges, e => e.Path == "/bypassed" || e.KnownAuthority == BypassedAddress);

            // After SIGTERM and exit, the namespace must match the first snapshot and resolv.conf
            // must hold its original single line.
            Assert.Equal(0, (await RunAsync("kill", $"-TERM {backend.Id}")).Exit);
            await backend.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
            Assert.Equal(before, await SnapshotAsync(tun));
            Assert.Equal($"nameserver {DnsAddress}\n", File.ReadAllText($"/etc/netns/{tun}/resolv.conf"));
        }
        finally
        {
            // Cleanup runs whatever failed: servers stopped, the backend's process tree killed,
            // namespaces and the data root removed, with cleanup errors ignored.
            await stop.CancelAsync();
            try { backend?.Kill(true); backend?.WaitForExit(10000); } catch { }
            backend?.Dispose();
            server?.Stop();
            dns?.Dispose();
            await DeleteNamespacesAsync(tun, web);
            try { Directory.Delete(data, true); } catch { }
        }
    }

    [Fact]
    public async Task Setting_switches_the_tunnel_and_a_failed_start_is_reported_in_the_state()
    {
        if (!CanRun)
            return;

        var tag = Guid.NewGuid().ToString("N")[..6];
        var (tun, web) = ("pxs" + tag, "pxv" + tag);
        Process? holder = null;

        try
        {
            // No default route yet: the tunnel finds no uplink.
            await MakeNamespacesAsync(tun, web, tag, uplink: false);
            // A long sleep run by ip netns exec inside tun gives the test a process whose mount
            // namespace is the one prepared for tun.
            holder = Process.Start("ip", $"netns exec {tun} sleep 300");
            // comm reads sleep only after ip has exec'd into it, that is after it entered the
            // namespace. The check is polled up to 100 × 50 ms.
            for (var i = 0; i < 100 && File.ReadAllText($"/proc/{holder.Id}/comm").Trim() != "sleep"; i++)
                await Task.Delay(50);

            // Publishing on settings is what makes the workspace start or stop the tunnel.
            // proxyStates supplies the proxy endpoint state it receives.
            var setting = new DraretixSettingsHolder(new DraretixSetting());
            var settings = new BehaviorSubject<DraretixSettingsHolder>(setting);
            var proxyStates = new BehaviorSubject<ProxyState>(
                new ProxyState(setting.StartupSetting, new[] { new IPEndPoint(IPAddress.Any, 1080) }));
            await using var manager = new ProxylessTunnelManager(NullLogger<ProxylessTunnelManager>.Instance, new TunnelProcessInfoResolver());
            using var workspace = new WorkspaceService(manager, settings, proxyStates, NullLogger<WorkspaceService>.Instance);

            // Published from a thread inside the namespace: the sync starts the sidecar there.
            setting.ProxylessCapture = true;
            // The state task subscribes before the change is published, so the state the change
            // causes cannot be missed.
            var failed = NextState(manager, s => s.Error != null);
            // The thread joins both tun's network namespace and the holder's mount namespace, so a
            // sidecar started from it runs in tun.
            InNamespace(() => { settings.OnNext(setting); return 0; }, $"/run/netns/{tun}", $"/proc/{holder.Id}/ns/mnt");
            // Without a default route the start fails: the state is inactive, and its error names
            // the cause.
            Assert.False((await failed).Active);
            Assert.Contains("No default route", (await failed).Error);

            // The route gives the tunnel its uplink. The snapshot is taken after it, so only the
            // tunnel's own changes count.
            Assert.Equal(0, (await RunAsync("ip", $"-n {tun} route add default via 10.98.0.2")).Exit);
            var before = await SnapshotAsync(tun);
            var active = NextState(manager, s => s.Active);
            InNamespace(() => { settings.OnNext(setting); return 0; }, $"/run/netns/{tun}", $"/proc/{holder.Id}/ns/mnt");
            Assert.Null((await active).Error);
            Assert.Equal(0, (await RunAsync("ip", $"-n {tun} link show draretix0")).Exit);

            // Turning capture off is published from the test's own thread. The stopped tunnel must
            // leave no error and return the namespace to the snapshot.
            setting.ProxylessCapture = false;
            var inactive = NextState(manager, s => !s.Active);
            settings.OnNext(setting);
            Assert.Null((await inactive).Error);
            Assert.False(manager.Active);
            Assert.Equal(before, await SnapshotAsync(tun));
        }
        finally
        {
            try { holder?.Kill(); holder?.WaitForExit(5000); } catch { }
            holder?.Dispose();
            await DeleteNamespacesAsync(tun, web);
        }
    }

    /// <summary>
    /// Skips the first value the observable yields and waits up to 90 s for the first matching
    /// state. ToTask subscribes at once, so this must be called before the change.
    /// </summary>
    private static Task<ProxylessTunnelState> NextState(ProxylessTunnelManager manager, Func<ProxylessTunnelState, bool> match)
        => manager.ProvidedObservable.Skip(1).FirstAsync(match).Timeout(TimeSpan.FromSeconds(90)).ToTask();

    /// <summary>"tun" with a veth uplink to "web" (10.98.0.1 / 10.98.0.2); the default route only when asked.</summary>
    private static async Task MakeNamespacesAsync(string tun, string web, string tag, bool uplink)
    {
        // ip netns exec bind-mounts files under /etc/netns/<tun> over /etc, so processes run in
        // tun resolve through DnsAddress.
        Directory.CreateDirectory($"/etc/netns/{tun}");
        File.WriteAllText($"/etc/netns/{tun}/resolv.conf", $"nameserver {DnsAddress}\n");
        foreach (var command in new[]
                 {
                     $"netns add {tun}", $"netns add {web}",
                     $"-n {tun} link add pxa{tag} type veth peer name pxb{tag} netns {web}",
                     $"-n {tun} addr add 10.98.0.1/24 dev pxa{tag}",
                     $"-n {tun} link set pxa{tag} addrgenmode none", $"-n {tun} link set pxa{tag} up",
                     $"-n {tun} link set lo up", $"-n {web} addr add 10.98.0.2/24 dev pxb{tag}",
                     $"-n {web} link set pxb{tag} up", $"-n {web} link set lo up"
                 }.Concat(uplink ? new[] { $"-n {tun} route add default via 10.98.0.2" } : []))
            Assert.Equal(0, (await RunAsync("ip", command)).Exit);
    }

    /// <summary>The backend as /work/notes/backend-start.md starts it, inside the namespace, with its own data root.</summary>
    private static Process StartBackend(string ns, string dataRoot, StringBuilder log)
    {
        // Runs through ip netns exec, with env setting the data root. --urls with port 0 lets the
        // backend's web server pick a free port.
        var start = new ProcessStartInfo("ip")
        {
            ArgumentList =
            {
                "netns", "exec", ns, "env", $"DRARETIX_DESKTOP_DATA={dataRoot}", "dotnet",
                Backend.BackendProcess.FindBackend(), "--urls", "http://127.0.0.1:0"
            },
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        var process = Process.Start(start)!;
        // Both streams append under the log's lock, since their handlers run on other threads
        // while Logged reads the log.
        process.OutputDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    private static bool Logged(StringBuilder log, string text)
    {
        lock (log)
            return log.ToString().Contains(text);
    }

    /// <summary>The exchanges of every archive directory under the data root (the session's working directory).</summary>
    private static List<ExchangeInfo> ReadExchanges(string dataRoot)
    {
        var result = new List<ExchangeInfo>();
        // Every directory named exchanges at any depth marks an archive, and its parent directory
        // is opened with DirectoryArchiveReader.
        foreach (var exchanges in Directory.GetDirectories(dataRoot, "exchanges", SearchOption.AllDirectories))
        {
            using var reader = new DirectoryArchiveReader(Path.GetDirectoryName(exchanges)!, true);
            result.AddRange(reader.ReadAllExchanges());
        }
        return result;
    }

    /// <summary>Answers every A question with the web server's address, any other question with no record.</summary>
    private static async Task ServeDnsAsync(UdpClient udp, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            // ReceiveAsync throws once the token is canceled, which ends the loop.
            var query = await udp.ReceiveAsync(token);
            // Walks the question name from offset 12, after the 12-byte header, each length byte
            // skipping its label until the zero byte. Example: web.pxl.test steps 12 → 16 → 20 →
            // 25, then +5 for the zero byte, type and class gives end 30.
            var end = 12;
            while (query.Buffer[end] != 0)
                end += query.Buffer[end] + 1;
            end += 5;
            // Strict like BIND: bytes after the question (no additional records announced) make the query malformed.
            if (end != query.Buffer.Length)
                continue;
            // Type A is 1, stored big-endian in the two bytes right after the name.
            var isA = query.Buffer[end - 4] == 0 && query.Buffer[end - 3] == 1;
            // The reply reuses the query's header and question. Bytes 2 and 3 are the header
            // flags, byte 7 the answer count, and bytes 8 to 11 the zeroed authority and
            // additional counts.
            var reply = query.Buffer[..end];
            reply[2] = 0x81;
            reply[3] = 0x80;
            reply[6] = 0;
            reply[7] = (byte)(isA ? 1 : 0);
            reply[8] = reply[9] = reply[10] = reply[11] = 0;
            // The answer record is appended only for type A. Any other type gets the header and
            // question back with zero answers.
            byte[] answer = isA ? [0xC0, 12, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, 203, 0, 113, 10] : [];
            await udp.SendAsync(reply.Concat(answer).ToArray(), query.RemoteEndPoint, token);
        }
    }
}
