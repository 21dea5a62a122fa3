using System.Buffers;
using System.Buffers.Binary;
using System.Net.Sockets;

namespace Draretix.Net.Tun2socks.Internal.Socks5;

/// <summary>
/// SOCKS5 CONNECT client (RFC 1928) without authentication: negotiates the method on an already
/// connected socket, then asks the server to connect to the destination.
/// </summary>
internal static class Socks5Client
{
    private const byte Version = 0x05;
    private const byte CommandConnect = 0x01;

    /// <summary>
    /// Runs the greeting and the CONNECT request on <paramref name="socket"/>. On return the
    /// socket carries the destination's byte stream. Throws <see cref="Socks5HandshakeException"/>
    /// on a protocol violation or a transport failure, <see cref="Socks5ConnectException"/> when
    /// the server refuses the CONNECT.
    /// </summary>
    public static async Task ConnectAsync(Socket socket, Socks5Address destination, ushort port,
        CancellationToken cancellationToken)
    {
        // 4 (VER CMD RSV) + 2 + 255 (longest domain) + 2 (port) fits with room to spare.
        var buffer = ArrayPool<byte>.Shared.Rent(512);
        try
        {
            // Greeting: one method offered, "no authentication".
            buffer[0] = Version;
            buffer[1] = 1;
            buffer[2] = (byte)Socks5Method.NoAuthentication;
            await SendAsync(socket, buffer.AsMemory(0, 3), cancellationToken).ConfigureAwait(false);

            await ReceiveExactAsync(socket, buffer.AsMemory(0, 2), cancellationToken).ConfigureAwait(false);
            if (buffer[0] != Version)
                throw new Socks5HandshakeException($"Unexpected SOCKS version {buffer[0]} in method reply.");
            if (buffer[1] != (byte)Socks5Method.NoAuthentication)
                throw new Socks5HandshakeException($"Server selected unsupported method 0x{buffer[1]:X2}.");

            // CONNECT request: VER CMD RSV DST.ADDR DST.PORT.
            buffer[0] = Version;
            buffer[1] = CommandConnect;
            buffer[2] = 0;
            var length = 3 + destination.WriteTo(buffer.AsSpan(3));
            BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(length, 2), port);
            length += 2;
            await SendAsync(socket, buffer.AsMemory(0, length), cancellationToken).ConfigureAwait(false);

            // Reply: VER REP RSV ATYP, then BND.ADDR sized by ATYP and BND.PORT.
            await ReceiveExactAsync(socket, buffer.AsMemory(0, 4), cancellationToken).ConfigureAwait(false);
            if (buffer[0] != Version)
                throw new Socks5HandshakeException($"Unexpected SOCKS version {buffer[0]} in CONNECT reply.");

            var code = (Socks5ReplyCode)buffer[1];
            if (code != Socks5ReplyCode.Succeeded)
                throw new Socks5ConnectException(code, $"SOCKS5 CONNECT to {destination}:{port} failed: {code}.");

            int addressLength;
            switch ((Socks5AddressType)buffer[3])
            {
                case Socks5AddressType.V4:
                    addressLength = 4;
                    break;
                case Socks5AddressType.V6:
                    addressLength = 16;
                    break;
                case Socks5AddressType.Domain:
                    await ReceiveExactAsync(socket, buffer.AsMemory(0, 1), cancellationToken).ConfigureAwait(false);
                    addressLength = buffer[0];
                    break;
                default:
                    throw new Socks5HandshakeException($"Unknown address type 0x{buffer[3]:X2} in CONNECT reply.");
            }

            // The bound address and port are read and discarded.
            await ReceiveExactAsync(socket, buffer.AsMemory(0, addressLength + 2), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    private static async ValueTask SendAsync(Socket socket, ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        try
        {
            while (!data.IsEmpty)
            {
                var sent = await socket.SendAsync(data, SocketFlags.None, cancellationToken).ConfigureAwait(false);
                data = data[sent..];
            }
        }
        catch (SocketException ex)
        {
            throw new Socks5HandshakeException("SOCKS5 transport failed while sending.", ex);
        }
    }

    private static async ValueTask ReceiveExactAsync(Socket socket, Memory<byte> destination, CancellationToken cancellationToken)
    {
        try
        {
            while (!destination.IsEmpty)
            {
                var read = await socket.ReceiveAsync(destination, SocketFlags.None, cancellationToken).ConfigureAwait(false);
                if (read == 0)
                    throw new Socks5HandshakeException("SOCKS5 server closed the connection during the handshake.");
                destination = destination[read..];
            }
        }
        catch (SocketException ex)
        {
            throw new Socks5HandshakeException("SOCKS5 transport failed while receiving.", ex);
        }
    }
}
