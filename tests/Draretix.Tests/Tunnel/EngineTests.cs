/*
 * Tests the tun2socks engine packet by packet. MemoryChannel stands in for the tunnel device: the
 * test writes IPv4 packets built by Packets.Ipv4 into the engine and reads the engine's replies
 * from the same object. FakeTcpApp runs the app's side of one TCP connection over that channel,
 * and HttpServer is the real destination; it records the request bytes and the peer endpoint it
 * saw. Direct and proxied flows are told apart by comparing that peer with the session's reported
 * UpstreamLocalEndPoint: they are equal only when the engine connected itself rather than through
 * the shared microsocks fixture.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using Draretix.Net.Tun2socks;
using Xunit;
using static Draretix.Tests.Common.Namespaces;

namespace Draretix.Tests.Tunnel;

/// <summary>
/// Drives the tun2socks engine with hand-made IPv4 packets through an in-memory packet channel,
/// against microsocks and a small HTTP server, all on loopback.
/// </summary>
public sealed class EngineTests : IClassFixture<EngineTests.Microsocks>
{
    /// <summary>
    /// The source address of every packet the test sends, and so the address in each reported
    /// Origin.
    /// </summary>
    private static readonly IPAddress App = IPAddress.Parse("10.7.0.2");
    /// <summary>
    /// The mapped DNS listen address passed to the engine; ResolveAsync sends its queries here.
    /// </summary>
    private static readonly IPAddress DnsListen = IPAddress.Parse("10.7.0.1");
    /// <summary>
    /// The upper bound on every wait for the channel or the server, so a stuck engine fails a test
    /// instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    private readonly Microsocks _socks;

    /// <summary>
    /// xUnit creates the Microsocks fixture once for the whole class, so all tests share one
    /// microsocks process.
    /// </summary>
    public EngineTests(Microsocks socks) => _socks = socks;

    [Fact]
    public async Task ProxiedHttpExchangeOfPacketsComesBackIntactAndIsReported()
    {
        // The 300,000-byte response and the 100,000-byte request body are both larger than a
        // 65535-byte window. Both directions must therefore go through many windows of ACKs.
        using var server = new HttpServer(responseLength: 300_000);
        var reported = new List<TunnelSessionInfo>();
        var channel = new MemoryChannel();
        await using var engine = Start(channel, UnsniffedPolicy.BypassNonHttp, sink: reported.Add);

        var body = Pattern(100_000);
        // The Content-Length header tells HttpServer where the request ends, so the request bytes
        // it records must equal this array exactly.
        var request = Encoding.ASCII.GetBytes($"POST /up HTTP/1.1\r\nHost: x\r\nContent-Length: {body.Length}\r\n\r\n")
            .Concat(body).ToArray();
        // Each test uses its own local port. Segments are matched to the app by that port, and it
        // appears in the reported Origin (App:40001).
        var app = new FakeTcpApp(channel, IPAddress.Loopback, (ushort)server.Port, 40001);
        Assert.True(await app.ConnectAsync());
        await app.SendAsync(request);
        await app.ReadToEndAsync();

        Assert.False(app.Reset);
        Assert.Equal(request, await server.Request.WaitAsync(Timeout));
        var response = app.Received.ToArray();
        // Index just past the blank line that ends the headers; the bytes from there on are the
        // body.
        var headerEnd = response.AsSpan().IndexOf("\r\n\r\n"u8) + 4;
        Assert.StartsWith("HTTP/1.1 200 OK", Encoding.ASCII.GetString(response, 0, headerEnd));
        Assert.Equal(Pattern(300_000), response[headerEnd..]);

        // One connection must give exactly one reported session.
        var session = Assert.Single(reported);
        Assert.Equal(new IPEndPoint(App, 40001), session.Origin);
        Assert.Equal(new IPEndPoint(IPAddress.Loopback, server.Port), session.Destination);
        // Proxied: the server is reached by microsocks, not by the reported upstream socket.
        Assert.NotNull(session.UpstreamLocalEndPoint);
        Assert.NotEqual(session.UpstreamLocalEndPoint, await server.Peer.WaitAsync(Timeout));
    }

    [Fact]
    public async Task NameFromFakeDnsIsConnectedThroughSocks5ByName()
    {
        using var server = new HttpServer(responseLength: 10);
        var channel = new MemoryChannel();
        await using var engine = Start(channel, UnsniffedPolicy.TunnelByIp);

        // The engine's DNS must answer the A query with an address from the fake range configured
        // in Start.
        var fakeIp = await channel.ResolveAsync("localhost");
        Assert.True(IPNetwork.Parse("198.18.0.0/15").Contains(fakeIp));

        // The fake address leads nowhere: only the name given to microsocks reaches the server.
        var app = new FakeTcpApp(channel, fakeIp, (ushort)server.Port, 40002);
        Assert.True(await app.ConnectAsync());
        await app.SendAsync("GET / HTTP/1.1\r\nHost: localhost\r\n\r\n"u8.ToArray());
        await app.ReadToEndAsync();

        Assert.False(app.Reset);
        // Only the body is checked: the response must end with the blank line followed by the 10
        // pattern bytes.
        Assert.EndsWith("\r\n\r\n" + Encoding.ASCII.GetString(Pattern(10)), Encoding.ASCII.GetString(app.Received.ToArray()));
    }

    [Fact]
    public async Task UnsniffedFlowGoesDirectUnderBypassNonHttp()
    {
        using var server = new HttpServer(responseLength: 5);
        var reported = new List<TunnelSessionInfo>();
        var channel = new MemoryChannel();
        await using var engine = Start(channel, UnsniffedPolicy.BypassNonHttp, sink: reported.Add);

        var app = new FakeTcpApp(channel, IPAddress.Loopback, (ushort)server.Port, 40003);
        Assert.True(await app.ConnectAsync());
        // The payload is neither HTTP nor TLS, so the engine cannot sniff a destination from it;
        // under BypassNonHttp such a flow goes out directly. The payload still ends in a blank
        // line, so HttpServer answers it.
        await app.SendAsync("HELLO\r\n\r\n"u8.ToArray());
        await app.ReadToEndAsync();

        Assert.False(app.Reset);
        // Direct: the server's peer is the engine's own upstream socket.
        Assert.Equal(Assert.Single(reported).UpstreamLocalEndPoint, await server.Peer.WaitAsync(Timeout));
    }

    [Fact]
    public async Task DirectFlowToFakeIpIsResolvedThroughUplinkDns()
    {
        using var server = new HttpServer(responseLength: 5);
        using var uplinkDns = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.77"), 53));
        _ = AnswerLoopbackAsync(uplinkDns);
        var reported = new List<TunnelSessionInfo>();
        var channel = new MemoryChannel();
        await using var engine = Start(channel, UnsniffedPolicy.TunnelByIp, route: _ => FlowRoute.Direct,
            sink: reported.Add, uplinkDns: [IPAddress.Parse("127.0.0.77")]);

        var fakeIp = await channel.ResolveAsync("svc.test");
        var app = new FakeTcpApp(channel, fakeIp, (ushort)server.Port, 40007);
        Assert.True(await app.ConnectAsync());
        await app.SendAsync("GET / HTTP/1.1\r\n\r\n"u8.ToArray());
        await app.ReadToEndAsync();

        Assert.False(app.Reset);
        Assert.Equal(Assert.Single(reported).UpstreamLocalEndPoint, await server.Peer.WaitAsync(Timeout));
    }

    /// <summary>An uplink DNS server that answers every query with 127.0.0.1.</summary>
    private static async Task AnswerLoopbackAsync(UdpClient dns)
    {
        // Answers queries until the UdpClient is disposed when the test ends; the
        // ObjectDisposedException that follows ends the loop quietly.
        try
        {
            while (true)
            {
                var query = await dns.ReceiveAsync();
                // The query is echoed back with one answer appended: a compression pointer to the
                // question name at offset 12, type A, class IN, a TTL of 60, a 4-byte length and
                // 127.0.0.1.
                byte[] answer = [.. query.Buffer, 0xC0, 12, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, 127, 0, 0, 1];
                // The header flag bytes mark the message as a response with recursion desired and
                // recursion available.
                answer[2] = 0x81;
                answer[3] = 0x80;
                // The low byte of the answer count, which sits at bytes 6 and 7 of the header,
                // becomes 1.
                answer[7] = 1;
                await dns.SendAsync(answer, query.RemoteEndPoint);
            }
        }
        catch (ObjectDisposedException)
        {
        }
    }

    [Fact]
    public async Task ClientHelloSpanningSegmentsIsSniffedAndProxied()
    {
        // No response body is needed; the test only checks who connected to the server.
        using var server = new HttpServer(responseLength: 0);
        var reported = new List<TunnelSessionInfo>();
        var channel = new MemoryChannel();
        await using var engine = Start(channel, UnsniffedPolicy.BypassNonHttp, sink: reported.Add);

        var app = new FakeTcpApp(channel, IPAddress.Loopback, (ushort)server.Port, 40006);
        Assert.True(await app.ConnectAsync());
        // With 2000 bytes of padding the record is 2077 bytes long, and SendAsync cuts segments at
        // 1400 bytes. The hello therefore arrives as 1400 + 677 bytes, and the engine must join
        // both segments to read the SNI and proxy the flow.
        await app.SendAsync(ClientHello("example.test", padding: 2000));

        // Proxied (not bypassed): the server's peer is microsocks, not the reported socket.
        var peer = await server.Peer.WaitAsync(Timeout);
        Assert.NotEqual(Assert.Single(reported).UpstreamLocalEndPoint, peer);
    }

    [Fact]
    public async Task PingAndUdpAreAnsweredThroughTheTunnel()
    {
        using var echo = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // Echoes exactly one datagram back to its sender.
        _ = Task.Run(async () =>
        {
            var datagram = await echo.ReceiveAsync();
            await echo.SendAsync(datagram.Buffer, datagram.RemoteEndPoint);
        });
        var echoPort = ((IPEndPoint)echo.Client.LocalEndPoint!).Port;
        var channel = new MemoryChannel();
        await using var engine = Start(channel, UnsniffedPolicy.TunnelByIp);

        // An ICMP echo request: type 8, code 0, a zero checksum that Ipv4 fills in, identifier 1,
        // sequence 1, then "ping".
        channel.Send(Packets.Ipv4(App, IPAddress.Parse("8.8.8.8"), 1, [8, 0, 0, 0, 0, 1, 0, 1, .. "ping"u8]));
        var pong = await channel.ReceiveAsync();
        // Byte 9 is the IP protocol (1 for ICMP) and byte 20, the first byte after the 20-byte IP
        // header, is the ICMP type (0 for an echo reply). The payload starts after the 8-byte ICMP
        // header, at 28.
        Assert.Equal((1, 0), (pong[9], pong[20]));
        Assert.Equal("ping"u8.ToArray(), pong[28..]);

        // A UDP header: source port 50001 (0xC351), the echo port big-endian, length 13 (an 8-byte
        // header plus "hello"), and a zero checksum that Ipv4 fills in.
        byte[] udp = [0xC3, 0x51, (byte)(echoPort >> 8), (byte)echoPort, 0, 13, 0, 0, .. "hello"u8];
        channel.Send(Packets.Ipv4(App, IPAddress.Loopback, 17, udp));
        var reply = await channel.ReceiveAsync();
        Assert.Equal(17, reply[9]);
        Assert.Equal("hello"u8.ToArray(), reply[28..]);
    }

    [Fact]
    public async Task BlockRouteEndsInRst()
    {
        TunnelFlowContext? seen = null;
        var channel = new MemoryChannel();
        // The selector records the flow context it is given, so the test can check what the engine
        // passed in.
        await using var engine = Start(channel, UnsniffedPolicy.TunnelByIp, route: ctx =>
        {
            seen = ctx;
            return FlowRoute.Block;
        });

        var app = new FakeTcpApp(channel, IPAddress.Parse("93.184.216.34"), 443, 40004);
        // The result is not asserted because the handshake itself may end in the RST.
        // ReadToEndAsync returns at once when Reset is already set.
        await app.ConnectAsync();
        await app.ReadToEndAsync();

        Assert.True(app.Reset);
        Assert.Equal(new IPEndPoint(App, 40004), seen!.Value.Origin);
        Assert.Equal(new IPEndPoint(IPAddress.Parse("93.184.216.34"), 443), seen.Value.Destination);
    }

    [Fact]
    public async Task RefusedSocks5ConnectEndsInRst()
    {
        var channel = new MemoryChannel();
        await using var engine = Start(channel, UnsniffedPolicy.TunnelByIp);

        // No server is started for this port, so microsocks' connect fails. The handshake with the
        // app still succeeds, and the failure must reach the app afterwards as a RST.
        var app = new FakeTcpApp(channel, IPAddress.Loopback, (ushort)FreePort(), 40005);
        Assert.True(await app.ConnectAsync());
        await app.ReadToEndAsync();

        Assert.True(app.Reset);
    }

    /// <summary>
    /// Builds and starts an engine on the given channel with the class's microsocks and a fake-IP
    /// DNS on DnsListen:53. With no route the selector stays null, with no uplink DNS the server
    /// list is empty, and with no sink no sessions are reported. The caller disposes the engine
    /// with await using.
    /// </summary>
    private Tun2socks Start(MemoryChannel channel, UnsniffedPolicy policy,
        Func<TunnelFlowContext, FlowRoute>? route = null, Action<TunnelSessionInfo>? sink = null,
        IPAddress[]? uplinkDns = null)
    {
        // The lock runs the sink one call at a time, whatever thread the engine reports from,
        // because List.Add must not run concurrently.
        var engine = new Tun2socks(new Tun2socksOptions
        {
            Channel = channel,
            Socks5EndPoint = _socks.EndPoint,
            MappedDns = new MappedDnsOptions
            {
                ListenAddress = DnsListen,
                ListenPort = 53,
                FakeIpRange = IPNetwork.Parse("198.18.0.0/15")
            },
            UplinkDnsServers = uplinkDns ?? [],
            RouteSelector = route,
            UnsniffedPolicy = policy,
            SessionSink = sink is null ? null : info => { lock (sink) sink(info); }
        });
        engine.Start();
        return engine;
    }

    /// <summary>A TLS 1.2 ClientHello record with an SNI and a padding extension.</summary>
    private static byte[] ClientHello(string host, int padding)
    {
        // A server_name extension (type 0) with its extension length, list length, host-name entry
        // type 0 and name length, followed by a padding extension (type 0x15) of zero bytes. The
        // "+5" and "+3" count the length fields that sit inside each block.
        var name = Encoding.ASCII.GetBytes(host);
        var sni = new List<byte> { 0, 0 };
        sni.AddRange(U16(name.Length + 5)); // extension length
        sni.AddRange(U16(name.Length + 3)); // server name list length
        sni.Add(0);
        sni.AddRange(U16(name.Length));
        sni.AddRange(name);
        sni.AddRange([0, 0x15, .. U16(padding), .. new byte[padding]]);

        // ClientHello body: version 3,3, a 32-byte zero random, an empty session id, one cipher
        // suite 0x1301, one null compression method, then the extension block. A handshake header
        // (type 1 and a 24-bit length) and a TLS record header (type 0x16, version 3,1, 16-bit
        // length) wrap it.
        List<byte> body = [3, 3, .. new byte[32], 0, 0, 2, 0x13, 0x01, 1, 0, .. U16(sni.Count), .. sni];
        List<byte> handshake = [1, (byte)(body.Count >> 16), (byte)(body.Count >> 8), (byte)body.Count, .. body];
        return [0x16, 3, 1, .. U16(handshake.Count), .. handshake];

        static byte[] U16(int value) => [(byte)(value >> 8), (byte)value];
    }

    /// <summary>
    /// The same i*7 mod 251 pattern as the certificate tests. A lost or duplicated run of bytes
    /// changes the data unless it happens to shift by a multiple of 251.
    /// </summary>
    private static byte[] Pattern(int length) => Enumerable.Range(0, length).Select(i => (byte)(i * 7 % 251)).ToArray();

    /// <summary>microsocks on a free loopback port, for the whole class.</summary>
    public sealed class Microsocks : IDisposable
    {
        private readonly Process _process;

        public Microsocks()
        {
            // Tries a TCP connect up to 50 times, 100 ms apart, until microsocks accepts on its
            // port. If it never does, construction throws and every test in the class fails.
            var port = FreePort();
            EndPoint = new IPEndPoint(IPAddress.Loopback, port);
            _process = Process.Start(new ProcessStartInfo("microsocks", $"-i 127.0.0.1 -p {port}")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            })!;
            // The redirected output is read and thrown away, so the child cannot block on a full
            // pipe.
            _process.OutputDataReceived += (_, _) => { };
            _process.ErrorDataReceived += (_, _) => { };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();

            for (var attempt = 0; attempt < 50; attempt++)
            {
                try
                {
                    using var probe = new TcpClient();
                    probe.Connect(EndPoint);
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }

            throw new InvalidOperationException("microsocks did not start");
        }

        public IPEndPoint EndPoint { get; }

        /// <summary>
        /// Kills microsocks and waits up to 5 seconds for it to exit before releasing the handle.
        /// </summary>
        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit(5000);
            _process.Dispose();
        }
    }

    /// <summary>
    /// One-connection HTTP-ish server on 127.0.0.1: reads a header block (and a Content-Length body),
    /// answers 200 with a patterned body, then closes.
    /// </summary>
    private sealed class HttpServer : IDisposable
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        /// <summary>
        /// Continuations run asynchronously, so a test awaiting these tasks does not run inline
        /// inside ServeAsync.
        /// </summary>
        private readonly TaskCompletionSource<byte[]> _request = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource<IPEndPoint> _peer = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public HttpServer(int responseLength)
        {
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _ = ServeAsync(responseLength);
        }

        public int Port { get; }
        public Task<byte[]> Request => _request.Task;
        public Task<IPEndPoint> Peer => _peer.Task;

        /// <summary>
        /// Serves a single connection. The peer endpoint is published as soon as the connection is
        /// accepted, before any bytes arrive, so tests can check the peer even if no full request
        /// ever comes.
        /// </summary>
        private async Task ServeAsync(int responseLength)
        {
            try
            {
                using var client = await _listener.AcceptTcpClientAsync();
                _peer.TrySetResult((IPEndPoint)client.Client.RemoteEndPoint!);
                var stream = client.GetStream();
                var received = new MemoryStream();
                var buffer = new byte[8192];
                int headerEnd;
                // Reads until the blank line that ends the headers appears anywhere in what has
                // been received so far; the whole buffer is searched on each pass.
                while ((headerEnd = received.ToArray().AsSpan().IndexOf("\r\n\r\n"u8)) < 0)
                    received.Write(buffer, 0, await ReadSomeAsync(stream, buffer));

                var headers = Encoding.ASCII.GetString(received.ToArray(), 0, headerEnd);
                var lengthLine = headers.Split("\r\n").FirstOrDefault(l => l.StartsWith("Content-Length:"));
                // The 15 characters of "Content-Length:" are skipped, and int.Parse tolerates the
                // leading space. For the POST test, "Content-Length: 100000" gives total =
                // headerEnd + 4 + 100000 bytes to read before answering. A request without the
                // header counts as headers only.
                var total = headerEnd + 4 + (lengthLine is null ? 0 : int.Parse(lengthLine[15..]));
                while (received.Length < total)
                    received.Write(buffer, 0, await ReadSomeAsync(stream, buffer));
                _request.TrySetResult(received.ToArray());

                await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {responseLength}\r\nConnection: close\r\n\r\n"));
                await stream.WriteAsync(Pattern(responseLength));
                // Sends a FIN after the response, then drains until the peer's own FIN arrives.
                client.Client.Shutdown(SocketShutdown.Send);
                // Wait for the peer's FIN before closing, so no RST is sent.
                while (await stream.ReadAsync(buffer) > 0)
                {
                }
            }
            catch (Exception ex)
            {
                // Any failure, including the accept failing when Dispose stops the listener,
                // faults Request. A test awaiting Request then fails with that exception instead
                // of timing out.
                _request.TrySetException(ex);
            }
        }

        /// <summary>
        /// Turns a zero-byte read (the peer closed) into an exception, so the read loops cannot
        /// spin forever without gaining data.
        /// </summary>
        private static async Task<int> ReadSomeAsync(NetworkStream stream, byte[] buffer)
        {
            var read = await stream.ReadAsync(buffer);
            return read > 0 ? read : throw new EndOfStreamException();
        }

        public void Dispose() => _listener.Stop();
    }

    /// <summary>The tunnel device's packet channel, in memory: the test is the other side.</summary>
    private sealed class MemoryChannel : IIpPacketChannel
    {
        /// <summary>
        /// Packets the test writes go into _toEngine and are read by the engine; packets the engine
        /// writes go into _fromEngine and are read by the test. Both queues are unbounded, so
        /// writes never wait.
        /// </summary>
        private readonly Channel<byte[]> _toEngine = Channel.CreateUnbounded<byte[]>();
        private readonly Channel<byte[]> _fromEngine = Channel.CreateUnbounded<byte[]>();

        public async ValueTask<int> ReadPacketAsync(Memory<byte> destination, CancellationToken cancellationToken = default)
        {
            var packet = await _toEngine.Reader.ReadAsync(cancellationToken);
            packet.CopyTo(destination);
            return packet.Length;
        }

        public ValueTask WritePacketAsync(ReadOnlyMemory<byte> packet, CancellationToken cancellationToken = default)
        {
            // The packet is copied, so what is queued no longer depends on the caller's buffer.
            _fromEngine.Writer.TryWrite(packet.ToArray());
            return ValueTask.CompletedTask;
        }

        public void Send(byte[] packet) => _toEngine.Writer.TryWrite(packet);

        /// <summary>
        /// Throws TimeoutException if the engine sends nothing within Timeout.
        /// </summary>
        public async Task<byte[]> ReceiveAsync() => await _fromEngine.Reader.ReadAsync().AsTask().WaitAsync(Timeout);

        /// <summary>Asks the tunnel's DNS for an A record and returns the address it answers.</summary>
        public async Task<IPAddress> ResolveAsync(string name)
        {
            // DNS header: id 0x1234, the recursion-desired flag, one question, and no other
            // records.
            var dns = new List<byte> { 0x12, 0x34, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0 };
            foreach (var label in name.Split('.'))
                dns.AddRange([(byte)label.Length, .. Encoding.ASCII.GetBytes(label)]);
            // The zero byte ends the name; then QTYPE 1 (A) and QCLASS 1 (IN). The UDP checksum
            // stays zero here and is filled in by Ipv4.
            dns.AddRange([0, 0, 1, 0, 1]);
            var udp = new byte[8 + dns.Count];
            BinaryPrimitives.WriteUInt16BigEndian(udp, 50000);
            BinaryPrimitives.WriteUInt16BigEndian(udp.AsSpan(2), 53);
            BinaryPrimitives.WriteUInt16BigEndian(udp.AsSpan(4), (ushort)udp.Length);
            dns.CopyTo(udp, 8);
            Send(Packets.Ipv4(App, DnsListen, 17, udp));

            while (true)
            {
                var reply = await ReceiveAsync();
                // Packets that are not UDP, such as TCP segments already in flight, are skipped
                // and lost to other readers.
                if (reply[9] != 17)
                    continue;
                var message = reply.AsSpan(28);
                // Skips the 12-byte header and the question. A name of length n encodes to n + 2
                // bytes, because each dot becomes a length byte and a leading length byte and a
                // final zero are added; 4 more bytes hold type and class. For "localhost" that
                // gives 12 + 11 + 4 = 27.
                var offset = 12 + name.Length + 2 + 4;
                // The answer's name is either a compression pointer or the name again.
                offset += (message[offset] & 0xC0) == 0xC0 ? 2 : name.Length + 2;
                // The answer's type must be A. Ten bytes on (type, class, TTL and data length) lie
                // the 4 address bytes.
                Assert.Equal(1, BinaryPrimitives.ReadUInt16BigEndian(message[offset..]));
                return new IPAddress(message.Slice(offset + 10, 4));
            }
        }
    }

    /// <summary>
    /// The app's side of one TCP connection: handshake, windowed send, cumulative ACKs, FIN.
    /// No loss happens in memory, so it never retransmits.
    /// </summary>
    private sealed class FakeTcpApp(MemoryChannel channel, IPAddress remote, ushort remotePort, ushort localPort)
    {
        /// <summary>
        /// Sequence numbers start at 1000. _sndNxt is the next byte to send, _sndUna the oldest
        /// byte not yet acknowledged, and _rcvNxt the next byte expected from the engine.
        /// </summary>
        private uint _sndNxt = 1000, _sndUna = 1000, _rcvNxt;
        /// <summary>
        /// The window from the engine's latest segment, taken as a byte count.
        /// </summary>
        private int _peerWindow;

        public MemoryStream Received { get; } = new();
        public bool Reset { get; private set; }
        public bool FinReceived { get; private set; }

        /// <summary>
        /// Sends a SYN, which uses up one sequence number, then waits for a segment with both SYN
        /// and ACK set (0x12), ignoring other packets. Returns false if a RST arrives first; if
        /// nothing arrives, ReceiveAsync throws after Timeout.
        /// </summary>
        public async Task<bool> ConnectAsync()
        {
            Send(0x02, []);
            _sndNxt++;
            while (!Reset)
            {
                var segment = await NextSegmentAsync();
                if (segment is { } s && (s.Flags & 0x12) == 0x12)
                {
                    _rcvNxt = s.Seq + 1;
                    _sndUna = s.Ack;
                    _peerWindow = s.Window;
                    Send(0x10, []);
                    return true;
                }
            }

            return false;
        }

        public async Task SendAsync(byte[] data)
        {
            for (var offset = 0; offset < data.Length && !Reset;)
            {
                // Free window space is the peer's window minus the bytes still unacknowledged. For
                // example, a 65535 window with 65000 in flight leaves 535, so the next segment is
                // 535 bytes. With no room left, the method waits for the engine's next segment to
                // bring an ACK.
                var room = _peerWindow - (int)(_sndNxt - _sndUna);
                if (room <= 0)
                {
                    await HandleNextAsync();
                    continue;
                }

                var length = Math.Min(Math.Min(1400, room), data.Length - offset);
                // PSH and ACK (0x18). Sending does not wait for the final ACKs; those are handled
                // by later reads.
                Send(0x18, data.AsSpan(offset, length));
                _sndNxt += (uint)length;
                offset += length;
            }
        }

        /// <summary>Reads until the engine's FIN (then FINs back) or a RST.</summary>
        public async Task ReadToEndAsync()
        {
            while (!FinReceived && !Reset)
                await HandleNextAsync();
            // Answers the engine's FIN with FIN and ACK (0x11), acknowledging the FIN because
            // _rcvNxt was advanced past it.
            if (FinReceived)
                Send(0x11, []);
        }

        private async Task HandleNextAsync()
        {
            if (await NextSegmentAsync() is not { } s)
                return;

            // The signed difference lets _sndUna advance across a 32-bit wrap while ignoring old
            // or duplicate ACKs.
            if ((s.Flags & 0x10) != 0 && (int)(s.Ack - _sndUna) > 0)
                _sndUna = s.Ack;
            _peerWindow = s.Window;

            var fin = (s.Flags & 0x01) != 0;
            // A bare ACK gets no reply, so the two sides never ACK each other's ACKs forever.
            if (s.Payload.Length == 0 && !fin)
                return;
            // Only in-order data is taken. Anything else is dropped, but it is still answered with
            // an ACK for _rcvNxt.
            if (s.Seq == _rcvNxt)
            {
                Received.Write(s.Payload);
                _rcvNxt += (uint)s.Payload.Length;
                if (fin)
                {
                    _rcvNxt++;
                    FinReceived = true;
                }
            }

            Send(0x10, []);
        }

        /// <summary>The next segment of this connection, or null for another packet; a RST sets <see cref="Reset"/>.</summary>
        private async Task<Segment?> NextSegmentAsync()
        {
            var p = await channel.ReceiveAsync();
            // Keeps only TCP packets (protocol 6) addressed to this app's port. Byte 22 is the
            // destination port, assuming a 20-byte IP header; other packets are consumed and
            // dropped.
            if (p[9] != 6 || BinaryPrimitives.ReadUInt16BigEndian(p.AsSpan(22)) != localPort)
                return null;
            // The TCP segment is sized from the IP total length at bytes 2 and 3.
            var tcp = p.AsSpan(20, BinaryPrimitives.ReadUInt16BigEndian(p.AsSpan(2)) - 20);
            var flags = tcp[13];
            if ((flags & 0x04) != 0)
            {
                Reset = true;
                return null;
            }

            // Sequence, acknowledgment and window fields come from their standard offsets. The
            // payload starts after the data offset (upper nibble of byte 12, times 4), which skips
            // any TCP options the engine sends.
            return new Segment(BinaryPrimitives.ReadUInt32BigEndian(tcp[4..]), BinaryPrimitives.ReadUInt32BigEndian(tcp[8..]),
                flags, BinaryPrimitives.ReadUInt16BigEndian(tcp[14..]), tcp[((tcp[12] >> 4) * 4)..].ToArray());
        }

        private void Send(byte flags, ReadOnlySpan<byte> payload)
        {
            // A 20-byte header without options and with a fixed 65535 window. The checksum field
            // is left zero for Ipv4 to fill in.
            var tcp = new byte[20 + payload.Length];
            BinaryPrimitives.WriteUInt16BigEndian(tcp, localPort);
            BinaryPrimitives.WriteUInt16BigEndian(tcp.AsSpan(2), remotePort);
            BinaryPrimitives.WriteUInt32BigEndian(tcp.AsSpan(4), _sndNxt);
            // The acknowledgment number is written only when the ACK flag is set; the opening SYN
            // carries 0.
            BinaryPrimitives.WriteUInt32BigEndian(tcp.AsSpan(8), (flags & 0x10) != 0 ? _rcvNxt : 0);
            tcp[12] = 5 << 4;
            tcp[13] = flags;
            BinaryPrimitives.WriteUInt16BigEndian(tcp.AsSpan(14), 65535);
            payload.CopyTo(tcp.AsSpan(20));
            channel.Send(Packets.Ipv4(App, remote, 6, tcp));
        }

        private readonly record struct Segment(uint Seq, uint Ack, byte Flags, ushort Window, byte[] Payload);
    }

    private static class Packets
    {
        /// <summary>An IPv4 packet around an ICMP (1), TCP (6) or UDP (17) body, checksums filled in.</summary>
        public static byte[] Ipv4(IPAddress source, IPAddress destination, byte protocol, byte[] body)
        {
            // 0x45 means IPv4 with a 5-word (20-byte) header; TTL is 64. The header checksum is
            // computed while its own field is still zero.
            var packet = new byte[20 + body.Length];
            packet[0] = 0x45;
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            packet[8] = 64;
            packet[9] = protocol;
            source.TryWriteBytes(packet.AsSpan(12), out _);
            destination.TryWriteBytes(packet.AsSpan(16), out _);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(10), Checksum(Sum(0, packet.AsSpan(0, 20))));

            body.CopyTo(packet, 20);
            // ICMP's checksum covers only its own message, with no pseudo-header, and sits 2 bytes
            // into the body (offset 22).
            if (protocol == 1)
            {
                BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(22), Checksum(Sum(0, body)));
                return packet;
            }

            // The TCP/UDP pseudo-header: source and destination copied from the packet, a zero
            // byte, the protocol and the body length. Like ICMP, the body's checksum field must be
            // zero on entry, since it is included in the sum.
            var pseudo = new byte[12];
            packet.AsSpan(12, 8).CopyTo(pseudo);
            pseudo[9] = protocol;
            BinaryPrimitives.WriteUInt16BigEndian(pseudo.AsSpan(10), (ushort)body.Length);
            var checksum = Checksum(Sum(Sum(0, pseudo), body));
            // The checksum goes at offset 16 in a TCP header and offset 6 in a UDP header.
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(20 + (protocol == 6 ? 16 : 6)), checksum);
            return packet;
        }

        /// <summary>
        /// Adds big-endian 16-bit words; an odd trailing byte is padded with a zero low byte. The
        /// 12-byte pseudo-header is even, so the body's words line up when summed after it.
        /// </summary>
        private static uint Sum(uint sum, ReadOnlySpan<byte> data)
        {
            for (var i = 0; i < data.Length; i += 2)
                sum += (uint)(data[i] << 8 | (i + 1 < data.Length ? data[i + 1] : 0));
            return sum;
        }

        private static ushort Checksum(uint sum)
        {
            // Folds carries back in until the sum fits 16 bits, then returns the one's complement.
            // For example, 0x1FFFE folds to 0xFFFF, and its complement is 0x0000.
            while (sum > 0xFFFF)
                sum = (sum & 0xFFFF) + (sum >> 16);
            return (ushort)~sum;
        }
    }
}
