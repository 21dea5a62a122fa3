/*
 * Drives a TcpEndpoint with hand-built segments as if sent by an app at App:40000. Every packet it
 * emits is captured in _sent, and the ISN is fixed at 1000 so sequence numbers can be asserted
 * exactly. Connect runs the three-way handshake and returns the accepted flow. The tests then
 * cover reassembly of out-of-order data with a passive close, a send limited by the peer window
 * with retransmission, RST sequence checks, an RST for a segment that has no flow, and double
 * disposal of a receive queue.
 */
using Xunit;
using System.Buffers;
using System.Text;
using Draretix.Net.Tun2socks.Internal.Tcp;
using static Draretix.Tests.Tunnel.TunnelPackets;

namespace Draretix.Tests.Tunnel;

public class TcpEndpointTests
{
    private const uint Isn = 1000;
    /// <summary>
    /// The app's initial sequence number; its SYN consumes one, so its data starts at Irs + 1.
    /// </summary>
    private const uint Irs = 5000;
    private const ushort AppPort = 40000;

    private readonly List<byte[]> _sent = new();
    private readonly TcpEndpoint _endpoint;
    private TcpFlow? _accepted;
    private TcpFlow? _closed;

    public TcpEndpointTests()
    {
        // Every emitted packet is copied into _sent under the same lock that TakeSent takes to
        // drain it.
        _endpoint = new TcpEndpoint(p => { lock (_sent) _sent.Add(p.ToArray()); }, new TcpFlowOptions(), isnGenerator: () => Isn);
        _endpoint.FlowAccepted += f => _accepted = f;
        _endpoint.FlowClosed += f => _closed = f;
    }

    private static long Now => Environment.TickCount64;

    private void Feed(byte[] packet) => _endpoint.OnInboundIpPacket(packet, Now);

    /// <summary>
    /// Parses and clears everything emitted so far, so each assertion sees only the packets sent
    /// since the previous call.
    /// </summary>
    private Segment[] TakeSent()
    {
        lock (_sent)
        {
            var segments = _sent.Select(Parse).ToArray();
            _sent.Clear();
            return segments;
        }
    }

    private TcpFlow Connect(ushort mss = 1000, ushort window = 65535)
    {
        Feed(FromApp(AppPort, Irs, 0, TcpFlags.Syn, 65535, options: MssOption(mss)));
        var synAck = Assert.Single(TakeSent());
        Assert.Equal(TcpFlags.Syn | TcpFlags.Ack, synAck.Flags);
        // The SYN-ACK starts at the fixed ISN and acknowledges the app's SYN, giving 5001.
        Assert.Equal((Isn, Irs + 1), (synAck.Seq, synAck.Ack));
        // The stack advertises an MSS of 1460 in its own SYN-ACK, whatever the app offered.
        Assert.Equal(1460, TcpOptions.GetMss(synAck.Options.Span, 0));

        // The final ACK of the handshake, which also sets the peer window the stack may use.
        Feed(FromApp(AppPort, Irs + 1, Isn + 1, TcpFlags.Ack, window));
        Assert.True(_accepted!.Established.Wait(5000) && _accepted.Established.Result);
        Assert.Equal(TcpFlowState.Established, _accepted.State);
        return _accepted;
    }

    [Fact]
    public async Task Handshake_out_of_order_data_and_fin_close()
    {
        var flow = Connect();

        // "world" arrives before "hello": kept aside and acknowledged only up to the gap.
        Feed(FromApp(AppPort, Irs + 6, Isn + 1, TcpFlags.Ack | TcpFlags.Psh, payload: "world"u8.ToArray()));
        Assert.Equal(Irs + 1, Assert.Single(TakeSent()).Ack);
        Feed(FromApp(AppPort, Irs + 1, Isn + 1, TcpFlags.Ack | TcpFlags.Psh, payload: "hello"u8.ToArray()));
        // Filling the gap releases both payloads, so 10 bytes are acknowledged, up to 5011.
        Assert.Equal(Irs + 11, Assert.Single(TakeSent()).Ack);

        // The app closes its side; the reader gets everything in order, then EOF.
        Feed(FromApp(AppPort, Irs + 11, Isn + 1, TcpFlags.Fin | TcpFlags.Ack));
        // The FIN consumes one sequence number, so the ACK advances to 5012.
        Assert.Equal(Irs + 12, Assert.Single(TakeSent()).Ack);
        var received = new MemoryStream();
        var buffer = new byte[64];
        using var timeout = new CancellationTokenSource(5000);
        int n;
        // ReadAsync returns 0 once the buffered data is drained after the FIN, which ends the
        // loop.
        while ((n = await flow.ReadAsync(buffer, timeout.Token)) > 0)
            received.Write(buffer, 0, n);
        Assert.Equal("helloworld", Encoding.ASCII.GetString(received.ToArray()));
        Assert.Equal(TcpFlowState.CloseWait, flow.State);

        // Our FIN, its ACK, and the endpoint reaps the closed flow.
        flow.Shutdown();
        var fin = Assert.Single(TakeSent());
        // No data was sent, so our FIN takes sequence 1001.
        Assert.Equal((TcpFlags.Fin | TcpFlags.Ack, Isn + 1), (fin.Flags, fin.Seq));
        Feed(FromApp(AppPort, Irs + 12, Isn + 2, TcpFlags.Ack));
        // The tick is what reaps the closed flow and raises FlowClosed.
        _endpoint.OnTick(Now);
        Assert.Same(flow, _closed);
        Assert.True(flow.Closed.IsCompleted);
        Assert.False(flow.WasReset);
        Assert.Equal(0, _endpoint.FlowCount);
    }

    [Fact]
    public async Task Send_stays_within_peer_window_and_retransmits_unacknowledged_data()
    {
        var flow = Connect(mss: 1000, window: 1500);
        var data = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();

        // SendAsync returns even though the 1500-byte window lets only half the data go out.
        await flow.SendAsync(data).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        var first = TakeSent();
        // MSS 1000 splits the 1500-byte window into 1000 + 500.
        Assert.Equal(new[] { 1000, 500 }, first.Select(s => s.Payload.Length));
        Assert.Equal(new[] { Isn + 1, Isn + 1001 }, first.Select(s => s.Seq));
        Assert.Equal(data[..1500], first.SelectMany(s => s.Payload));

        // Nothing acknowledged within the RTO: the oldest segment goes out again, unchanged.
        _endpoint.OnTick(Now + 1100);
        var resent = Assert.Single(TakeSent());
        Assert.Equal((Isn + 1, 1000), (resent.Seq, resent.Payload.Length));

        // The ACK of the first 1000 bytes slides the window: 1000 more bytes go out.
        Feed(FromApp(AppPort, Irs + 1, Isn + 1001, TcpFlags.Ack, 1500));
        var next = TakeSent();
        Assert.Equal(Isn + 1501, next[0].Seq);
        Assert.Equal(data[1500..2500], next.SelectMany(s => s.Payload));
    }

    [Fact]
    public async Task Only_an_rst_at_the_expected_sequence_resets_the_flow()
    {
        var flow = Connect();
        // Read started before the reset; it must complete with 0 once the flow is reset.
        var read = flow.ReadAsync(new byte[16]).AsTask();

        // In the window but not at RCV.NXT: a challenge ACK, the flow lives on (RFC 5961).
        Feed(FromApp(AppPort, Irs + 100, 0, TcpFlags.Rst));
        var challenge = Assert.Single(TakeSent());
        Assert.Equal((TcpFlags.Ack, Irs + 1), (challenge.Flags, challenge.Ack));
        Assert.Equal(TcpFlowState.Established, flow.State);

        Feed(FromApp(AppPort, Irs + 1, 0, TcpFlags.Rst));
        Assert.Equal(0, await read.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.True(flow.WasReset);
        Assert.Equal(TcpFlowState.Closed, flow.State);
        // After a reset, sending fails with IOException.
        await Assert.ThrowsAsync<IOException>(() => flow.SendAsync(new byte[1]).AsTask());
    }

    [Fact]
    public void Segment_for_no_flow_is_answered_with_rst_but_a_rst_is_not()
    {
        // ACK 4242 with 3 bytes at 777, for a port that has no flow.
        Feed(FromApp(AppPort, 777, 4242, TcpFlags.Ack, payload: [1, 2, 3]));

        var rst = Assert.Single(TakeSent());
        // The RST takes the segment's ACK as its sequence and acknowledges 777 + 3 = 780.
        Assert.Equal((TcpFlags.Rst | TcpFlags.Ack, 4242u, 780u), (rst.Flags, rst.Seq, rst.Ack));
        Assert.Equal(0, _endpoint.FlowCount);

        // A RST for no flow is never answered.
        Feed(FromApp(AppPort, 780, 4242, TcpFlags.Rst | TcpFlags.Ack));
        Assert.Empty(TakeSent());
    }

    [Fact]
    public void Receive_queue_disposed_twice_gives_its_buffer_back_once()
    {
        var queue = new TcpReceiveQueue(4096);
        queue.Dispose();
        queue.Dispose();

        // Returned twice, the one buffer would be handed to both renters.
        Assert.NotSame(ArrayPool<byte>.Shared.Rent(4096), ArrayPool<byte>.Shared.Rent(4096));
    }
}
