using System.Buffers.Binary;
using System.Net;
using System.Reactive.Linq;
using Draretix.Desktop.Services;
using Draretix.Desktop.Services.Models;
using Draretix.Desktop.Services.Pcap.Analysis;
using Draretix.Readers;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Draretix.Tests.Services;

public class PcapAnalysisTests
{
    private static readonly IPAddress Client = IPAddress.Parse("10.0.0.1");
    private static readonly IPAddress Server = IPAddress.Parse("10.0.0.2");
    private const ushort ClientPort = 40000, ServerPort = 80;

    [Fact]
    public async Task Recorded_connection_capture_is_indexed_summarised_and_matched_to_its_exchange()
    {
        var workingDirectory = Path.Combine(Path.GetTempPath(), "draretix-pcap-" + Guid.NewGuid().ToString("N"));
        using var services = new ServiceCollection().AddDraretixSession(workingDirectory).BuildServiceProvider();

        var t0 = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        var writer = services.GetRequiredService<FileStateManager>().Current.ContentOperation.Writer;

        using (var capture = writer.CreateRawCapture(1))
            WriteCapture(capture, t0);

        writer.Update(new ConnectionInfo
        {
            Id = 1, Authority = new Authority("example.test", ServerPort, false),
            LocalAddress = Client.ToString(), LocalPort = ClientPort, TcpConnectionOpened = t0.AddMilliseconds(10.2)
        });
        // Recorded without its connection id: the resolver infers it from the capture.
        writer.Update(new ExchangeInfo
        {
            Id = 1, KnownAuthority = "example.test", KnownPort = ServerPort,
            Metrics = new ExchangeMetrics { ReceivedFromProxy = t0 }
        });

        // The session sees what was written through its writer.
        var trunk = await services.GetRequiredService<IObservable<TrunkState>>().FirstAsync();
        Assert.Equal(1, trunk.Exchanges.Single().Id);
        Assert.Equal(1, trunk.Connections.Single().Id);

        using var reader = new DirectoryArchiveReader(workingDirectory, true);
        var analysis = services.GetRequiredService<PcapAnalysisService>().Analyze(reader, 1)!;

        Assert.Equal(11, analysis.FrameCount);
        Assert.Equal(1, analysis.NonTcpFrames);
        Assert.Equal(new IPEndPoint(Client, ClientPort), analysis.Client);
        Assert.True(analysis.Flow.HandshakeCaptured);
        Assert.Equal(10, analysis.Flow.HandshakeRttMs!.Value, 1);
        Assert.Equal((ushort)1460, analysis.Flow.Outbound.MaximumSegmentSize);
        Assert.Equal((byte)7, analysis.Flow.Outbound.WindowScaleShift);
        Assert.True(analysis.Flow.Outbound.SackPermitted && analysis.Flow.Outbound.TimestampsEnabled);
        Assert.Equal(100, analysis.Flow.Outbound.PayloadBytes);
        Assert.Equal(1, analysis.Flow.Inbound.Retransmissions);
        Assert.Equal(FlowDirection.Outbound, analysis.Flow.ClosedBy);

        var resolver = services.GetRequiredService<CaptureConnectionResolver>();
        var resolved = resolver.Resolve(reader, reader.ReadExchange(1)!);
        Assert.Equal(1, resolved!.ConnectionId);

        // Another port has no captured connection.
        Assert.Null(resolver.Resolve(reader, new ExchangeInfo
        {
            Id = 2, KnownAuthority = "example.test", KnownPort = 8080, Metrics = new ExchangeMetrics { ReceivedFromProxy = t0 }
        }));
    }

    /// <summary>
    /// A pcapng capture (Ethernet) of one TCP connection: handshake with options, a request, a
    /// response sent twice (retransmission), a close started by the client, and one ARP frame.
    /// </summary>
    private static void WriteCapture(Stream output, DateTime t0)
    {
        // Section header block, then one Ethernet interface (microsecond timestamps).
        WriteBlock(output, 0x0A0D0D0A, [0x4D, 0x3C, 0x2B, 0x1A, 1, 0, 0, 0, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF]);
        WriteBlock(output, 1, [1, 0, 0, 0, 0xFF, 0xFF, 0, 0]);

        byte[] clientSynOptions = [2, 4, 0x05, 0xB4, 4, 2, 8, 10, 0, 0, 0, 1, 0, 0, 0, 0, 1, 3, 3, 7];
        byte[] serverSynOptions = [2, 4, 0x05, 0x78, 4, 2, 8, 10, 0, 0, 0, 9, 0, 0, 0, 1, 1, 3, 3, 8];
        var request = new byte[100];
        var response = new byte[200];

        Packet(output, t0, 0, true, 1000, 0, 0x02, clientSynOptions, []);
        Packet(output, t0, 10, false, 5000, 1001, 0x12, serverSynOptions, []);
        Packet(output, t0, 10.2, true, 1001, 5001, 0x10, [], []);
        Packet(output, t0, 11, true, 1001, 5001, 0x18, [], request);
        Packet(output, t0, 20, false, 5001, 1101, 0x18, [], response);
        Arp(output, t0, 25);
        Packet(output, t0, 230, false, 5001, 1101, 0x18, [], response);
        Packet(output, t0, 231, true, 1101, 5201, 0x10, [], []);
        Packet(output, t0, 240, true, 1101, 5201, 0x11, [], []);
        Packet(output, t0, 250, false, 5201, 1102, 0x11, [], []);
        Packet(output, t0, 251, true, 1102, 5202, 0x10, [], []);
    }

    private static void Packet(Stream output, DateTime t0, double atMs, bool fromClient, uint seq, uint ack, byte flags,
        byte[] options, byte[] payload)
    {
        var tcpLength = 20 + options.Length;
        var ipLength = 20 + tcpLength + payload.Length;
        var frame = new byte[14 + ipLength];

        frame[12] = 0x08; // IPv4
        var ip = frame.AsSpan(14);
        ip[0] = 0x45;
        BinaryPrimitives.WriteUInt16BigEndian(ip[2..], (ushort)ipLength);
        ip[8] = fromClient ? (byte)64 : (byte)57;
        ip[9] = 6;
        (fromClient ? Client : Server).GetAddressBytes().CopyTo(ip[12..]);
        (fromClient ? Server : Client).GetAddressBytes().CopyTo(ip[16..]);

        var tcp = ip[20..];
        BinaryPrimitives.WriteUInt16BigEndian(tcp, fromClient ? ClientPort : ServerPort);
        BinaryPrimitives.WriteUInt16BigEndian(tcp[2..], fromClient ? ServerPort : ClientPort);
        BinaryPrimitives.WriteUInt32BigEndian(tcp[4..], seq);
        BinaryPrimitives.WriteUInt32BigEndian(tcp[8..], ack);
        tcp[12] = (byte)((tcpLength / 4) << 4);
        tcp[13] = flags;
        BinaryPrimitives.WriteUInt16BigEndian(tcp[14..], 502);
        options.CopyTo(tcp[20..]);
        payload.CopyTo(tcp[tcpLength..]);

        WritePacket(output, t0.AddMilliseconds(atMs), frame);
    }

    private static void Arp(Stream output, DateTime t0, double atMs)
    {
        var frame = new byte[42];
        frame[12] = 0x08;
        frame[13] = 0x06;
        WritePacket(output, t0.AddMilliseconds(atMs), frame);
    }

    private static void WritePacket(Stream output, DateTime at, byte[] frame)
    {
        var microseconds = (ulong)((at - DateTime.UnixEpoch).Ticks / 10);
        var body = new byte[20 + (frame.Length + 3) / 4 * 4];

        BinaryPrimitives.WriteUInt32LittleEndian(body.AsSpan(4), (uint)(microseconds >> 32));
        BinaryPrimitives.WriteUInt32LittleEndian(body.AsSpan(8), (uint)microseconds);
        BinaryPrimitives.WriteUInt32LittleEndian(body.AsSpan(12), (uint)frame.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(body.AsSpan(16), (uint)frame.Length);
        frame.CopyTo(body, 20);

        WriteBlock(output, 6, body);
    }

    private static void WriteBlock(Stream output, uint type, byte[] body)
    {
        var header = new byte[8];
        var length = (uint)(12 + body.Length);

        BinaryPrimitives.WriteUInt32LittleEndian(header, type);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), length);
        output.Write(header);
        output.Write(body);
        output.Write(header.AsSpan(4));
    }
}
