using System.Net;
using System.Net.Sockets;
using Draretix.Net.Tun2socks.Internal.Tcp;
using Draretix.Net.Tun2socks.Platform.Linux;
using Xunit;

namespace Draretix.Tests.Tunnel;

/// <summary>Linux device parts inside a network namespace the test makes (root).</summary>
public class LinuxTunTests
{
    [Fact]
    public async Task Tun_device_carries_a_kernel_tcp_connection_to_the_stack()
    {
        using var ns = new NetNamespace();
        // Created on a thread inside the namespace, so the device appears there and not in the
        // host's namespace.
        var adapter = ns.Invoke(() => LinuxTunAdapter.Create("drxtun0", 1500));
        using var _ = adapter;
        ns.Ip($"addr add 10.9.0.2/24 dev {adapter.InterfaceName}");
        ns.Ip($"link set {adapter.InterfaceName} up");

        // The stack pump: every packet the kernel routes into the tun goes to the endpoint, every
        // packet the endpoint emits goes back through the tun.
        var channel = adapter.Channel;
        // The endpoint hands each outgoing packet to this callback, which copies it to an array
        // and blocks until the tun write finishes.
        using var endpoint = new TcpEndpoint(p => channel.WritePacketAsync(p.ToArray()).AsTask().Wait(), new TcpFlowOptions());
        // Continuations run asynchronously, so the test's await does not resume inline on the pump
        // thread that raises FlowAccepted.
        var accepted = new TaskCompletionSource<TcpFlow>(TaskCreationOptions.RunContinuationsAsynchronously);
        endpoint.FlowAccepted += f => accepted.TrySetResult(f);
        // One 20-second budget covers the connect, every read and the pump loop.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var pump = Task.Run(async () =>
        {
            var buffer = new byte[2048];
            while (!stop.IsCancellationRequested)
            {
                var n = await channel.ReadPacketAsync(buffer, stop.Token);
                // Only the n bytes actually read are passed on, stamped with the current tick
                // count.
                endpoint.OnInboundIpPacket(buffer.AsSpan(0, n), Environment.TickCount64);
            }
        });

        using var client = ns.Invoke(() => new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp));
        // The kernel's SYN reaches the endpoint through the pump, and the endpoint's SYN-ACK goes
        // back through the callback to complete the connect.
        await client.ConnectAsync(new IPEndPoint(IPAddress.Parse("10.9.0.1"), 8080), stop.Token);
        var flow = await accepted.Task.WaitAsync(stop.Token);
        // The flow key's LocalAddressV4 must be the client's source address, and its RemotePort
        // the port the client dialed.
        Assert.Equal((IPAddress.Parse("10.9.0.2"), (ushort)8080), (flow.Key.LocalAddressV4.ToIPAddress(), flow.Key.RemotePort));

        await client.SendAsync("ping"u8.ToArray(), stop.Token);
        var buffer = new byte[16];
        Assert.Equal("ping", System.Text.Encoding.ASCII.GetString(buffer, 0, await flow.ReadAsync(buffer, stop.Token)));

        await flow.SendAsync("pong"u8.ToArray(), stop.Token);
        // Shutdown sends the FIN, which makes ReceiveAsync return 0 and ends the loop below.
        flow.Shutdown();
        var reply = new MemoryStream();
        int read;
        while ((read = await client.ReceiveAsync(buffer, stop.Token)) > 0)
            reply.Write(buffer, 0, read);
        Assert.Equal("pong", System.Text.Encoding.ASCII.GetString(reply.ToArray()));

        stop.Cancel();
        // Cancelling makes ReadPacketAsync end the pump with a cancellation; awaiting a
        // ContinueWith waits for the pump without rethrowing that.
        await pump.ContinueWith(_ => { });
    }

    [Fact]
    public void Discover_reports_the_namespace_uplink()
    {
        using var ns = new NetNamespace();
        ns.Ip("link add vup type veth peer name vpeer");
        ns.Ip("addr add 192.0.2.2/24 dev vup");
        ns.Ip("link set vup up");
        ns.Ip("link set vpeer up");
        // Discover is expected to report this route's gateway and vup's own address.
        ns.Ip("route add default via 192.0.2.1 dev vup");

        var uplink = ns.Invoke(() => LinuxUplink.Discover("drxtun0"));

        Assert.Equal("vup", uplink.Name);
        Assert.Equal(IPAddress.Parse("192.0.2.1"), uplink.GatewayV4);
        Assert.Equal(IPAddress.Parse("192.0.2.2"), uplink.SourceV4);
        Assert.True(uplink.IndexV4 > 0);
        Assert.Throws<InvalidOperationException>(() => ns.Invoke(() => LinuxUplink.Discover("vup")));
    }
}
