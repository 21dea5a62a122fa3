using System.Buffers.Binary;
using System.Net;
using System.Text;
using Draretix.Net.Tun2socks.Internal.Ip;
using Draretix.Net.Tun2socks.Internal.Udp;

namespace Draretix.Net.Tun2socks.Internal.Dns;

/// <summary>
/// The fake-IP DNS server inside the tunnel. It answers A queries with an address from
/// <see cref="MappedDnsOptions.FakeIpRange"/> and AAAA queries with one from
/// <see cref="MappedDnsOptions.FakeIpRangeV6"/> (NOERROR with no answer when there is none), and maps a
/// fake address back to its hostname so flows to it can be proxied by name. Other query types are
/// refused. Queries are taken from UDP/IP packets sent to the listen address and port (or to any
/// address on port 53 when all DNS ports are hijacked); the reply is a whole UDP/IP packet back.
/// </summary>
internal sealed class MapDnsProcessor
{
    /// <summary>Smallest reply buffer <see cref="TryProcess"/> accepts.</summary>
    public const int MaxReplyLength = 1500;

    private const int DnsHeaderLength = 12;
    private const int MaxNameLength = 255;
    private const ushort TypeA = 1;
    private const ushort TypeAaaa = 28;
    private const ushort ClassIn = 1;
    private const byte RcodeFormErr = 1;
    private const byte RcodeNotImp = 4;
    private const byte RcodeRefused = 5;
    private const int DnsPort = 53;

    /// <summary>
    /// Kept short: a fake address is recycled once the cache is full, so clients must not hold it long.
    /// </summary>
    private const uint AnswerTtlSeconds = 60;

    private readonly MappedDnsOptions _options;
    private readonly bool _hijackAllDnsPorts;
    private readonly MapDnsCache _cacheV4;
    private readonly MapDnsCacheV6? _cacheV6;
    private readonly Ipv4Address _listenV4;
    private readonly Ipv6Address? _listenV6;
    private readonly uint _rangeV4Base;
    private readonly uint _rangeV4Mask;
    private readonly Ipv6Address _rangeV6Base;
    private readonly Ipv6Address _rangeV6Mask;

    public MapDnsProcessor(MappedDnsOptions options, bool hijackAllDnsPorts = false)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
        _hijackAllDnsPorts = hijackAllDnsPorts;
        _cacheV4 = new MapDnsCache(options.FakeIpRange, options.Capacity);
        _listenV4 = Ipv4Address.From(options.ListenAddress);
        _listenV6 = options.ListenAddressV6 is { } v6 ? Ipv6Address.From(v6) : null;

        _rangeV4Mask = options.FakeIpRange.PrefixLength == 0 ? 0 : uint.MaxValue << (32 - options.FakeIpRange.PrefixLength);
        _rangeV4Base = Ipv4Address.From(options.FakeIpRange.BaseAddress).Value & _rangeV4Mask;

        if (options.FakeIpRangeV6 is { } rangeV6)
        {
            _cacheV6 = new MapDnsCacheV6(rangeV6, options.Capacity);
            var prefix = rangeV6.PrefixLength;
            var highMask = prefix == 0 ? 0 : prefix >= 64 ? ulong.MaxValue : ulong.MaxValue << (64 - prefix);
            var lowMask = prefix <= 64 ? 0 : prefix == 128 ? ulong.MaxValue : ulong.MaxValue << (128 - prefix);
            _rangeV6Mask = new Ipv6Address(highMask, lowMask);
            var baseAddress = Ipv6Address.From(rangeV6.BaseAddress);
            _rangeV6Base = new Ipv6Address(baseAddress.High & highMask, baseAddress.Low & lowMask);
        }
    }

    public bool IsFakeIp(Ipv4Address address) => (address.Value & _rangeV4Mask) == _rangeV4Base;

    public bool IsFakeIp(Ipv6Address address)
        => _cacheV6 is not null
           && (address.High & _rangeV6Mask.High) == _rangeV6Base.High
           && (address.Low & _rangeV6Mask.Low) == _rangeV6Base.Low;

    public bool TryGetHostname(Ipv4Address address, out string? hostname)
    {
        hostname = null;
        return IsFakeIp(address) && _cacheV4.TryGetHostname(address, out hostname);
    }

    public bool TryGetHostname(Ipv6Address address, out string? hostname)
    {
        hostname = null;
        return IsFakeIp(address) && _cacheV6!.TryGetHostname(address, out hostname);
    }

    /// <summary>
    /// Handles one UDP/IP packet read from the tunnel. Returns false when it is not a DNS query for this
    /// server (the caller relays it on). Returns true when it was taken; then <paramref name="replyLength"/>
    /// bytes of <paramref name="reply"/> (0 for a malformed query, which is dropped) are the reply packet.
    /// </summary>
    public bool TryProcess(ReadOnlySpan<byte> ipPacket, Span<byte> reply, out int replyLength)
    {
        replyLength = 0;
        switch (IpPacketParser.GetVersion(ipPacket))
        {
            case IpVersion.V4:
            {
                if (!Ipv4.TryParse(ipPacket, out var headerLength, out var totalLength)
                    || Ipv4.Protocol(ipPacket) != IpProtocol.Udp || Ipv4.IsFragment(ipPacket))
                    return false;

                var udp = ipPacket[headerLength..totalLength];
                if (udp.Length < UdpHeader.HeaderLength)
                    return false;

                var destination = Ipv4.Destination(ipPacket);
                var port = UdpHeader.DestinationPort(udp);
                if (!((destination == _listenV4 && port == _options.ListenPort) || (_hijackAllDnsPorts && port == DnsPort)))
                    return false;

                if (!TryGetPayload(udp, out var query))
                    return true;

                Span<byte> answer = stackalloc byte[MaxReplyLength];
                var answerLength = BuildAnswer(query, answer);
                if (answerLength > 0)
                {
                    replyLength = UdpDatagram.WriteV4(reply, destination, port,
                        Ipv4.Source(ipPacket), UdpHeader.SourcePort(udp), answer[..answerLength]);
                }

                return true;
            }

            case IpVersion.V6:
            {
                if (!Ipv6.TryParse(ipPacket, out var payloadLength) || Ipv6.NextHeader(ipPacket) != IpProtocol.Udp)
                    return false;

                var udp = ipPacket.Slice(Ipv6.HeaderLength, payloadLength);
                if (udp.Length < UdpHeader.HeaderLength)
                    return false;

                var destination = Ipv6.Destination(ipPacket);
                var port = UdpHeader.DestinationPort(udp);
                if (!((_listenV6 == destination && port == _options.ListenPort) || (_hijackAllDnsPorts && port == DnsPort)))
                    return false;

                if (!TryGetPayload(udp, out var query))
                    return true;

                Span<byte> answer = stackalloc byte[MaxReplyLength];
                var answerLength = BuildAnswer(query, answer);
                if (answerLength > 0)
                {
                    replyLength = UdpDatagram.WriteV6(reply, destination, port,
                        Ipv6.Source(ipPacket), UdpHeader.SourcePort(udp), answer[..answerLength]);
                }

                return true;
            }

            default:
                return false;
        }
    }

    private static bool TryGetPayload(ReadOnlySpan<byte> udp, out ReadOnlySpan<byte> payload)
    {
        payload = default;
        var length = UdpHeader.Length(udp);
        if (length < UdpHeader.HeaderLength || length > udp.Length)
            return false;

        payload = udp[UdpHeader.HeaderLength..length];
        return true;
    }

    /// <summary>
    /// Builds the DNS reply message for <paramref name="query"/> into <paramref name="answer"/>; returns
    /// its length, or 0 when the query cannot be answered at all (too short, or itself a response).
    /// </summary>
    private int BuildAnswer(ReadOnlySpan<byte> query, Span<byte> answer)
    {
        if (query.Length < DnsHeaderLength)
            return 0;

        var flags = BinaryPrimitives.ReadUInt16BigEndian(query[2..4]);
        if ((flags & 0x8000) != 0)
            return 0;

        var opcode = (flags >> 11) & 0xF;
        var questionCount = BinaryPrimitives.ReadUInt16BigEndian(query[4..6]);
        if (opcode != 0)
            return WriteHeaderOnly(query, answer, RcodeNotImp);

        if (questionCount != 1 || !TryReadQuestion(query, out var hostname, out var questionEnd))
            return WriteHeaderOnly(query, answer, RcodeFormErr);

        var type = BinaryPrimitives.ReadUInt16BigEndian(query[(questionEnd - 4)..]);
        var @class = BinaryPrimitives.ReadUInt16BigEndian(query[(questionEnd - 2)..]);

        byte rcode = 0;
        Span<byte> address = stackalloc byte[16];
        var addressLength = 0;
        if (@class != ClassIn || (type != TypeA && type != TypeAaaa) || hostname.Length == 0)
        {
            rcode = RcodeRefused;
        }
        else if (type == TypeA)
        {
            _cacheV4.GetOrAllocate(hostname).WriteTo(address);
            addressLength = 4;
        }
        else if (_cacheV6 is not null)
        {
            _cacheV6.GetOrAllocate(hostname).WriteTo(address);
            addressLength = 16;
        }

        // Header, the question as asked, then at most one answer whose name points at the question.
        var length = WriteHeader(query, answer, rcode, questionCount: 1, answerCount: addressLength > 0 ? (ushort)1 : (ushort)0);
        query[DnsHeaderLength..questionEnd].CopyTo(answer[length..]);
        length += questionEnd - DnsHeaderLength;

        if (addressLength > 0)
        {
            var record = answer[length..];
            BinaryPrimitives.WriteUInt16BigEndian(record[0..2], 0xC000 | DnsHeaderLength);
            BinaryPrimitives.WriteUInt16BigEndian(record[2..4], type);
            BinaryPrimitives.WriteUInt16BigEndian(record[4..6], ClassIn);
            BinaryPrimitives.WriteUInt32BigEndian(record[6..10], AnswerTtlSeconds);
            BinaryPrimitives.WriteUInt16BigEndian(record[10..12], (ushort)addressLength);
            address[..addressLength].CopyTo(record[12..]);
            length += 12 + addressLength;
        }

        return length;
    }

    /// <summary>Reads the one question's name (dotted, no trailing dot) and returns the offset after its type and class.</summary>
    private static bool TryReadQuestion(ReadOnlySpan<byte> query, out string hostname, out int end)
    {
        hostname = string.Empty;
        end = 0;
        var builder = new StringBuilder();
        var offset = DnsHeaderLength;
        while (true)
        {
            if (offset >= query.Length)
                return false;

            var labelLength = query[offset++];
            if (labelLength == 0)
                break;

            // Compression pointers (0xC0) and the reserved label types have no place in a question.
            if (labelLength > 63 || offset + labelLength > query.Length || offset - DnsHeaderLength + labelLength > MaxNameLength)
                return false;

            if (builder.Length > 0)
                builder.Append('.');
            builder.Append(Encoding.ASCII.GetString(query.Slice(offset, labelLength)));
            offset += labelLength;
        }

        if (offset + 4 > query.Length)
            return false;

        hostname = builder.ToString().ToLowerInvariant();
        end = offset + 4;
        return true;
    }

    private static int WriteHeaderOnly(ReadOnlySpan<byte> query, Span<byte> answer, byte rcode)
        => WriteHeader(query, answer, rcode, questionCount: 0, answerCount: 0);

    /// <summary>Response header: the query's ID, opcode and RD, with QR, AA and RA set.</summary>
    private static int WriteHeader(ReadOnlySpan<byte> query, Span<byte> answer, byte rcode, ushort questionCount, ushort answerCount)
    {
        var queryFlags = BinaryPrimitives.ReadUInt16BigEndian(query[2..4]);
        var flags = (ushort)(0x8000 | (queryFlags & 0x7800) | 0x0400 | (queryFlags & 0x0100) | 0x0080 | rcode);
        query[0..2].CopyTo(answer);
        BinaryPrimitives.WriteUInt16BigEndian(answer[2..4], flags);
        BinaryPrimitives.WriteUInt16BigEndian(answer[4..6], questionCount);
        BinaryPrimitives.WriteUInt16BigEndian(answer[6..8], answerCount);
        BinaryPrimitives.WriteUInt16BigEndian(answer[8..10], 0);
        BinaryPrimitives.WriteUInt16BigEndian(answer[10..12], 0);
        return DnsHeaderLength;
    }
}
