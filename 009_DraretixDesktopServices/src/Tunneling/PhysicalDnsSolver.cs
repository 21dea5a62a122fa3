/*
 * Resolves a hostname to one IP address by sending hand-built DNS queries over UDP straight to a
 * fixed list of resolvers, rather than through the system resolver. SolveDns tries A records on
 * every server before AAAA records, so IPv4 wins whenever any server returns one. Each attempt
 * opens a fresh socket, passes it to the protect callback before connecting, and sends one query.
 * It gives that one reply three seconds and keeps the first address record of the requested type.
 * Socket errors and timeouts make an attempt count as a miss, and the exception comes only when
 * every type and server combination has missed.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Draretix.Clients;

namespace Draretix.Desktop.Services.Tunneling;

/// <summary>
/// Resolves upstream hostnames over UDP from draretix's own process, bypassing the captured
/// (proxyless) interface. tun2socks hands draretix an IP:port, and without this solver the
/// hostname is re-resolved via the OS stub resolver — which, on a machine already serving
/// DNS to the captured app, can send the query right back through the tunnel.
/// </summary>
public sealed class PhysicalDnsSolver : IDnsSolver
{
    /// <summary>
    /// Runs on every query socket before it connects, so the exemption is in place before any
    /// datagram leaves.
    /// </summary>
    private Action<Socket> _protect;
    private const ushort TypeA = 1;
    private const ushort TypeAaaa = 28;

    /// <summary>
    /// Used only when the constructor receives an empty server list.
    /// </summary>
    private static readonly IPAddress[] FallbackServers =
    {
        IPAddress.Parse("1.1.1.1"),
        IPAddress.Parse("8.8.8.8")
    };

    private readonly IReadOnlyList<IPAddress> _servers;

    /// <summary>
    /// <paramref name="dnsServers"/> are the physical resolvers to query, normally the
    /// interface capture excludes from the tunnel. <paramref name="protect"/> exempts each
    /// outbound query socket from the tunnel on platforms where that interface is excluded
    /// by protecting the socket rather than removing the interface's routes.
    /// </summary>
    public PhysicalDnsSolver(IReadOnlyList<IPAddress> dnsServers, Action<Socket> protect)
    {
        _protect = protect;
        _servers = dnsServers.Count > 0 ? dnsServers : FallbackServers;
    }

    public async Task<IPAddress> SolveDns(string hostName)
    {
        if (IPAddress.TryParse(hostName, out var literal))
            return literal;

        foreach (var qtype in new[] { TypeA, TypeAaaa })
        {
            foreach (var server in _servers)
            {
                var address = await TryQueryAsync(server, hostName, qtype).ConfigureAwait(false);
                if (address is not null)
                    return address;
            }
        }

        throw new InvalidOperationException($"{nameof(PhysicalDnsSolver)} could not resolve '{hostName}'.");
    }

    /// <summary>
    /// Returns null only for a SocketException or a cancellation, which includes the three-second
    /// timeout; any other exception reaches SolveDns's caller. The socket's address family follows
    /// the server, so an IPv6 server gets an IPv6 socket.
    /// </summary>
    private async Task<IPAddress?> TryQueryAsync(IPAddress server, string host, ushort qtype)
    {
        try
        {
            using var socket = new Socket(server.AddressFamily, SocketType.Dgram, ProtocolType.Udp);

            _protect.Invoke(socket);

            // Connecting a UDP socket sends nothing; it fixes the peer so that plain Send and
            // Receive target port 53 on that server.
            await socket.ConnectAsync(new IPEndPoint(server, 53)).ConfigureAwait(false);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));

            // A random 16-bit id, which ParseFirstAddress requires the reply to echo back; a
            // datagram with any other id is treated as no answer.
            var transactionId = (ushort)RandomNumberGenerator.GetInt32(0, 0x10000);

            await socket.SendAsync(BuildQuery(host, qtype, transactionId), SocketFlags.None, cts.Token).ConfigureAwait(false);

            // Only one datagram is read, into a 512-byte buffer, and only the bytes actually
            // received are parsed.
            var buffer = new byte[512];
            var received = await socket.ReceiveAsync(buffer, SocketFlags.None, cts.Token).ConfigureAwait(false);
            return ParseFirstAddress(buffer.AsSpan(0, received), qtype, transactionId);
        }
        catch (Exception e) when (e is SocketException or OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes a 12-byte header with only the id, the recursion-desired flag and a question count of
    /// 1 set; the remaining counts stay zero from the new array. The name follows as
    /// length-prefixed labels, so "api.example.com" becomes 3 "api" 7 "example" 3 "com" 0. The
    /// qtype and class IN come last.
    /// </summary>
    private static byte[] BuildQuery(string host, ushort qtype, ushort transactionId)
    {
        var labels = host.TrimEnd('.').Split('.');
        var buffer = new byte[12 + host.TrimEnd('.').Length + 2 + 4];

        BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(0), transactionId); // transaction id
        BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(2), 0x0100); // recursion desired
        BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(4), 1);      // one question

        var position = 12;

        foreach (var label in labels)
        {
            buffer[position++] = (byte)label.Length;
            position += System.Text.Encoding.ASCII.GetBytes(label, buffer.AsSpan(position));
        }

        buffer[position++] = 0;
        BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(position), qtype);
        BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(position + 2), 1); // class IN
        return buffer;
    }

    /// <summary>
    /// Skips the one echoed question, then walks the records counted by the 16-bit field at offset
    /// 6. Each record is a name plus 10 fixed bytes: type at +0 and data length at +8. Records of
    /// another type, such as a CNAME before the A record, are stepped over by their length. The
    /// first record that matches the type and has 4 or 16 data bytes is returned.
    /// </summary>
    private static IPAddress? ParseFirstAddress(ReadOnlySpan<byte> msg, ushort qtype, ushort transactionId)
    {
        if (msg.Length < 12)
            return null;

        if (BinaryPrimitives.ReadUInt16BigEndian(msg) != transactionId)
            return null;

        var answers = BinaryPrimitives.ReadUInt16BigEndian(msg[6..]);
        var position = 12;
        SkipName(msg, ref position);
        position += 4; // QTYPE + QCLASS

        // Every read of the fixed fields and the data is bounds-checked against the received
        // length, so a short or truncated reply yields null instead of reading past the span.
        for (var i = 0; i < answers && position + 10 <= msg.Length; i++)
        {
            SkipName(msg, ref position);

            if (position + 10 > msg.Length)
                break;

            var type = BinaryPrimitives.ReadUInt16BigEndian(msg[position..]);
            var length = BinaryPrimitives.ReadUInt16BigEndian(msg[(position + 8)..]);
            position += 10;

            if (position + length > msg.Length)
                break;

            if (type == qtype && (length == 4 || length == 16))
                return new IPAddress(msg.Slice(position, length));

            position += length;
        }

        return null;
    }

    // Names are either terminated by a 0x00 octet or replaced by a 2-octet pointer.
    private static void SkipName(ReadOnlySpan<byte> msg, ref int pos)
    {
        // A plain label advances by its length plus one, so 3 "www" moves four bytes. A byte whose
        // top two bits are set starts a compression pointer, which ends the name here after two
        // bytes. If the buffer runs out first, pos may sit at or past the end, and the callers'
        // bounds checks stop the parse.
        while (pos < msg.Length)
        {
            var length = msg[pos];
            if (length == 0)
            {
                pos += 1;
                return;
            }

            if ((length & 0xC0) == 0xC0)
            {
                pos += 2;
                return;
            }

            pos += 1 + length;
        }
    }
}
