using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Draretix.Net.Tun2socks;

/// <summary>
/// Resolves a name off-tunnel: one A or AAAA query over a protected UDP socket to each uplink DNS
/// server in turn (the system resolver would answer with the tunnel's own fake IPs).
/// </summary>
internal sealed class UplinkDnsResolver
{
    private const ushort TypeA = 1;
    private const ushort TypeAaaa = 28;
    private const int MaxResponseLength = 1232;
    private static readonly TimeSpan QueryTimeout = TimeSpan.FromSeconds(2);

    private readonly IReadOnlyList<IPAddress> _servers;
    private readonly Action<Socket>? _protect;

    public UplinkDnsResolver(IReadOnlyList<IPAddress> servers, Action<Socket>? protect)
    {
        _servers = servers;
        _protect = protect;
    }

    /// <summary>The first address of <paramref name="family"/> the servers give, or <c>null</c>.</summary>
    public async ValueTask<IPAddress?> ResolveAsync(string hostname, AddressFamily family, CancellationToken cancellationToken)
    {
        var type = family == AddressFamily.InterNetworkV6 ? TypeAaaa : TypeA;
        var id = (ushort)RandomNumberGenerator.GetInt32(ushort.MaxValue + 1);
        var query = BuildQuery(hostname, id, type);
        var response = new byte[MaxResponseLength];

        foreach (var server in _servers)
        {
            try
            {
                using var socket = new Socket(server.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                _protect?.Invoke(socket);
                await socket.ConnectAsync(new IPEndPoint(server, 53), cancellationToken).ConfigureAwait(false);
                await socket.SendAsync(query, SocketFlags.None, cancellationToken).ConfigureAwait(false);

                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(QueryTimeout);
                while (true)
                {
                    var length = await socket.ReceiveAsync(response, SocketFlags.None, timeout.Token).ConfigureAwait(false);
                    // A datagram that is not the answer to this query is ignored.
                    if (TryReadAnswer(response.AsSpan(0, length), id, type, out var address))
                        return address;
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // No answer in time: next server.
            }
            catch (SocketException)
            {
                // Unreachable: next server.
            }
        }

        return null;
    }

    private static byte[] BuildQuery(string hostname, ushort id, ushort type)
    {
        var name = hostname.TrimEnd('.');
        var query = new byte[12 + Encoding.ASCII.GetByteCount(name) + 2 + 4];
        BinaryPrimitives.WriteUInt16BigEndian(query, id);
        query[2] = 0x01; // RD
        query[5] = 1;    // QDCOUNT
        var offset = 12;
        foreach (var label in name.Split('.'))
        {
            query[offset++] = (byte)label.Length;
            offset += Encoding.ASCII.GetBytes(label, query.AsSpan(offset));
        }

        query[offset++] = 0;
        BinaryPrimitives.WriteUInt16BigEndian(query.AsSpan(offset), type);
        BinaryPrimitives.WriteUInt16BigEndian(query.AsSpan(offset + 2), 1); // IN
        return query;
    }

    /// <summary>
    /// true when <paramref name="message"/> is the response to query <paramref name="id"/>; then
    /// <paramref name="address"/> is its first record of <paramref name="type"/>, or <c>null</c> for an
    /// error or an empty answer.
    /// </summary>
    private static bool TryReadAnswer(ReadOnlySpan<byte> message, ushort id, ushort type, out IPAddress? address)
    {
        address = null;
        if (message.Length < 12 || BinaryPrimitives.ReadUInt16BigEndian(message) != id || (message[2] & 0x80) == 0)
            return false;

        if ((message[3] & 0x0F) != 0)
            return true;

        var questions = BinaryPrimitives.ReadUInt16BigEndian(message[4..]);
        var answers = BinaryPrimitives.ReadUInt16BigEndian(message[6..]);
        var offset = 12;
        for (var i = 0; i < questions; i++)
        {
            if (!SkipName(message, ref offset) || (offset += 4) > message.Length)
                return true;
        }

        for (var i = 0; i < answers; i++)
        {
            if (!SkipName(message, ref offset) || offset + 10 > message.Length)
                return true;

            var recordType = BinaryPrimitives.ReadUInt16BigEndian(message[offset..]);
            var recordClass = BinaryPrimitives.ReadUInt16BigEndian(message[(offset + 2)..]);
            var dataLength = BinaryPrimitives.ReadUInt16BigEndian(message[(offset + 8)..]);
            offset += 10;
            if (offset + dataLength > message.Length)
                return true;

            // CNAME records come first in a chain; the first address record of the type is the answer.
            if (recordType == type && recordClass == 1 && dataLength == (type == TypeA ? 4 : 16))
            {
                address = new IPAddress(message.Slice(offset, dataLength));
                return true;
            }

            offset += dataLength;
        }

        return true;
    }

    private static bool SkipName(ReadOnlySpan<byte> message, ref int offset)
    {
        while (offset < message.Length)
        {
            var length = message[offset];
            if ((length & 0xC0) == 0xC0)
            {
                // Compression pointer: the name ends here.
                offset += 2;
                return offset <= message.Length;
            }

            offset += 1 + length;
            if (length == 0)
                return true;
        }

        return false;
    }
}
