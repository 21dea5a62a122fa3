using System.Buffers.Binary;
using System.Net;
using Draretix.Net.Tun2socks;
using Draretix.Net.Tun2socks.Internal.Dns;
using Draretix.Net.Tun2socks.Internal.Ip;
using Draretix.Net.Tun2socks.Internal.Udp;
using Xunit;

namespace Draretix.Tests.Tunnel;

public class MapDnsProcessorTests
{
    private static readonly Ipv4Address DnsListen = Ipv4Address.From(IPAddress.Parse("10.7.0.1"));

    private readonly MapDnsProcessor _dns = new(new MappedDnsOptions
    {
        ListenAddress = IPAddress.Parse("10.7.0.1"),
        ListenPort = 53,
        FakeIpRange = IPNetwork.Parse("198.18.0.0/15"),
    });

    /// <summary>A DNS query (ID 0x1234, RD) for one name and type, sent by the app to 10.7.0.1:53.</summary>
    private static byte[] Query(string name, ushort type)
    {
        // DNS header: ID 0x1234, flags 0x0100 (only RD set), QDCOUNT 1, and answer, authority and
        // additional counts of zero.
        var message = new List<byte> { 0x12, 0x34, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0 };
        foreach (var label in name.Split('.'))
        {
            // Each label is length-prefixed; "Example.COM" becomes 7 "Example" 3 "COM".
            message.Add((byte)label.Length);
            message.AddRange(System.Text.Encoding.ASCII.GetBytes(label));
        }
        // Zero root label ends the name, then QTYPE big-endian and QCLASS 1 (IN).
        message.AddRange(new byte[] { 0, (byte)(type >> 8), (byte)type, 0, 1 });
        // 28 bytes is a 20-byte IPv4 header plus an 8-byte UDP header ahead of the DNS message.
        var packet = new byte[28 + message.Count];
        UdpDatagram.WriteV4(packet, TunnelPackets.App, 5353, DnsListen, 53, message.ToArray());
        return packet;
    }

    /// <summary>Sends the query and returns the DNS reply message, checking it comes back from 10.7.0.1:53.</summary>
    private byte[] Ask(string name, ushort type)
    {
        var reply = new byte[MapDnsProcessor.MaxReplyLength];
        Assert.True(_dns.TryProcess(Query(name, type), reply, out var length));
        Assert.True(Ipv4.TryParse(reply.AsSpan(0, length), out var hl, out _));
        Assert.Equal((DnsListen, TunnelPackets.App), (Ipv4.Source(reply), Ipv4.Destination(reply)));
        Assert.Equal((ushort)53, UdpHeader.SourcePort(reply.AsSpan(hl)));
        // The DNS message begins after the IP header of hl bytes and the 8-byte UDP header.
        var message = reply[(hl + 8)..length];
        Assert.Equal(0x1234, BinaryPrimitives.ReadUInt16BigEndian(message));
        return message;
    }

    [Fact]
    public void A_query_gets_a_fake_address_that_maps_back_to_the_name()
    {
        // Mixed case is sent on purpose; the mapped hostname is expected back in lowercase.
        var message = Ask("Example.COM", 1);

        // The low four bits of byte 3 are the RCODE.
        Assert.Equal(0, message[3] & 0x0F);                                   // NOERROR
        Assert.Equal(1, BinaryPrimitives.ReadUInt16BigEndian(message.AsSpan(6))); // one answer
        // The answer's RDATA, the 4-byte fake address, is the last 4 bytes of the message.
        var fake = Ipv4Address.From(message.AsSpan(message.Length - 4));
        Assert.True(_dns.IsFakeIp(fake));
        Assert.True(_dns.TryGetHostname(fake, out var hostname));
        Assert.Equal("example.com", hostname);
        // The second reply has the same length, since the name has the same length, so the same
        // offset finds its address, which must be the one already handed out.
        Assert.Equal(fake, Ipv4Address.From(Ask("example.com", 1).AsSpan(message.Length - 4)));
    }

    [Fact]
    public void Aaaa_without_a_v6_range_is_nodata_and_other_types_are_refused()
    {
        var aaaa = Ask("example.com", 28);
        // Type 28 (AAAA) must give RCODE 0 with zero answers.
        Assert.Equal((0, 0), (aaaa[3] & 0x0F, BinaryPrimitives.ReadUInt16BigEndian(aaaa.AsSpan(6))));

        var mx = Ask("example.com", 15);
        // Type 15 (MX) gets RCODE 5, REFUSED.
        Assert.Equal(5, mx[3] & 0x0F);

        // A datagram to another port is not the DNS server's.
        var other = new byte[40];
        UdpDatagram.WriteV4(other, TunnelPackets.App, 5353, DnsListen, 5353, [1, 2, 3]);
        Assert.False(_dns.TryProcess(other, new byte[MapDnsProcessor.MaxReplyLength], out _));
    }
}
