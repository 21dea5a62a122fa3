/*
 * Resolves a host name to a single address by sending hand-built DNS queries over UDP to the
 * configured servers, and hands each socket to the protect callback before it connects. SolveDns
 * returns IP literals unchanged. Otherwise it asks for A records and then AAAA records, trying
 * each server in order, so an IPv4 answer from any server wins over IPv6. TryQueryAsync builds the
 * packet with BuildQuery, waits up to three seconds for a reply with a matching id, and
 * ParseFirstAddress walks that reply with SkipName. A failed or empty query yields null, and
 * SolveDns throws only after every record type and server pair has been tried.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Draretix.Clients;

namespace Draretix.Desktop.Services.Tunneling;

/// <summary>
/// Resolves DNS over the local physical network, bypassing the tunnel.
/// </summary>
/// <remarks>
/// Queries are sent direct to the given DNS servers (or a public fallback), through a
/// socket handed to the protect callback first so they still leave the machine.
/// </remarks>
public sealed class PhysicalDnsSolver : IDnsSolver
{
    /// <summary>
    /// These servers are used only when the constructor receives an empty server list.
    /// </summary>
    private static readonly IPAddress[] FallbackServers =
    [
        IPAddress.Parse("1.1.1.1"),
        IPAddress.Parse("8.8.8.8")
    ];

    private readonly Action<Socket> _protect;
    private readonly IReadOnlyList<IPAddress> _servers;

    public PhysicalDnsSolver(IReadOnlyList<IPAddress> dnsServers, Action<Socket> protect)
    {
        _protect = protect;
        _servers = dnsServers.Count > 0 ? dnsServers : FallbackServers;
    }

    public async Task<IPAddress> SolveDns(string hostName)
    {
        // Literals never need a resolver.
        if (IPAddress.TryParse(hostName, out var literal))
            return literal;

        // The record type is the outer loop, so every server is asked for A records before any
        // server is asked for AAAA. With two servers that is up to four queries of three seconds
        // each.
        foreach (var qtype in new ushort[] { TypeA, TypeAaaa })
        {
            foreach (var server in _servers)
            {
                var address = await TryQueryAsync(server, hostName, qtype).ConfigureAwait(false);
                if (address != null)
                    return address;
            }
        }

        throw new InvalidOperationException($"PhysicalDnsSolver could not resolve '{hostName}'.");
    }

    private async Task<IPAddress?> TryQueryAsync(IPAddress server, string host, ushort qtype)
    {
        try
        {
            using var socket = new Socket(server.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            // Protect runs before ConnectAsync and SendAsync, so the callback gets the socket
            // before any packet leaves it.
            _protect(socket);
            await socket.ConnectAsync(new IPEndPoint(server, 53)).ConfigureAwait(false);

            // A single three-second limit covers the send and every receive, including time spent
            // discarding replies with a foreign id.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            var query = BuildQuery(host, qtype);
            await socket.SendAsync(query, SocketFlags.None, cts.Token)
                        .ConfigureAwait(false);

            // 512 bytes is the plain UDP DNS message size.
            var buffer = new byte[512];
            while (true)
            {
                var read = await socket.ReceiveAsync(buffer, SocketFlags.None, cts.Token)
                                       .ConfigureAwait(false);

                // Replies whose id differs from the query are ignored until the time limit.
                if (read >= 2 && BinaryPrimitives.ReadUInt16BigEndian(buffer) == BinaryPrimitives.ReadUInt16BigEndian(query))
                    return ParseFirstAddress(buffer.AsSpan(0, read), qtype);
            }
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
        {
            // Timeouts and socket errors count as no answer, which lets SolveDns move on to the
            // next server or record type.
            return null;
        }
    }

    private const ushort TypeA = 1;
    private const ushort TypeAaaa = 28;

    private static byte[] BuildQuery(string host, ushort qtype)
    {
        var labels = host.TrimEnd('.').Split('.');
        // The buffer holds the 12-byte header, then the name as length-prefixed labels with a root
        // byte, then four bytes of QTYPE and QCLASS.
        var buffer = new byte[12 + host.TrimEnd('.').Length + labels.Length + 1 + 4];

        // A random id lets TryQueryAsync tell its own reply apart from stray datagrams on the
        // socket.
        BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(0), (ushort)RandomNumberGenerator.GetInt32(0, 0x10000)); // id
        // 0x0100 sets only the recursion-desired bit. The answer, authority and additional counts
        // stay zero from array initialisation.
        BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(2), 0x0100); // recursion desired
        BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(4), 1);       // QDCOUNT

        var position = 12;
        foreach (var label in labels)
        {
            // Each label is written as one length byte followed by its ASCII bytes, so "www"
            // becomes 3, 'w', 'w', 'w'.
            buffer[position++] = (byte)label.Length;
            position += Encoding.ASCII.GetBytes(label.AsSpan(), buffer.AsSpan(position));
        }

        buffer[position++] = 0; // root label
        BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(position), qtype);
        BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(position + 2), 1); // class IN

        return buffer;
    }

    private static IPAddress? ParseFirstAddress(ReadOnlySpan<byte> msg, ushort qtype)
    {
        // A message shorter than the 12-byte DNS header holds no usable reply.
        if (msg.Length < 12)
            return null;

        // ANCOUNT sits at offset 6. The question count is not read, so the parser expects a single
        // echoed question, matching what BuildQuery sends.
        var answerCount = BinaryPrimitives.ReadUInt16BigEndian(msg.Slice(6));

        var position = 12;
        // Skips the echoed question name and then its four fixed bytes, leaving position at the
        // first answer record.
        SkipName(msg, ref position);
        position += 4; // QTYPE + QCLASS

        // The loop stops at answerCount or at the end of the message, whichever comes first.
        for (var i = 0; i < answerCount && position < msg.Length; i++)
        {
            SkipName(msg, ref position);
            // Ten fixed bytes follow the owner name: TYPE (2), CLASS (2), TTL (4) and RDLENGTH
            // (2). TYPE is read at offset 0 and RDLENGTH at offset 8.
            if (position + 10 > msg.Length)
                break;

            var type = BinaryPrimitives.ReadUInt16BigEndian(msg.Slice(position));
            var rdLength = BinaryPrimitives.ReadUInt16BigEndian(msg.Slice(position + 8));
            position += 10;

            if (position + rdLength > msg.Length)
                break;

            // Records of other types, such as a CNAME ahead of the A record, are stepped over by
            // rdLength. A 4-byte or 16-byte payload becomes an IPv4 or IPv6 address.
            if (type == qtype && (rdLength == 4 || rdLength == 16))
                return new IPAddress(msg.Slice(position, rdLength));

            position += rdLength;
        }

        return null;
    }

    private static void SkipName(ReadOnlySpan<byte> msg, ref int pos)
    {
        while (pos < msg.Length)
        {
            var len = msg[pos];
            if (len == 0) { pos++; return; }
            // When the top two bits are set, the byte starts a two-byte pointer that ends the
            // name, so the pointed-to name is never followed.
            if ((len & 0xC0) == 0xC0) { pos += 2; return; } // compression pointer
            // A plain label is a length byte plus that many bytes, so length 3 for "www" advances
            // pos by 4.
            pos += 1 + len;
        }
    }
}
