// Stand-in for the proxy engine (not in these files): buffered reading of an HTTP/1.1 or SOCKS5 byte stream.
using System.Text;

namespace Draretix.Stubs.ProxyEngine;

/// <summary>
/// A stream read through a buffer, so that a message head can be read line by line and the rest relayed as bytes.
/// </summary>
internal sealed class BufferedConnection : IAsyncDisposable
{
    private const int MaxHeadLength = 64 * 1024;

    private readonly byte[] _buffer = new byte[16 * 1024];
    private int _offset;
    private int _count;

    public BufferedConnection(Stream stream)
    {
        Stream = stream;
    }

    public Stream Stream { get; }

    /// <summary>Bytes read from the stream so far.</summary>
    public long BytesRead { get; private set; }

    public int Available => _count;

    private async ValueTask<bool> FillAsync(CancellationToken token)
    {
        if (_count > 0)
            return true;

        _offset = 0;
        _count = await Stream.ReadAsync(_buffer, token);
        BytesRead += _count;
        return _count > 0;
    }

    public async ValueTask<int> PeekByteAsync(CancellationToken token)
    {
        return await FillAsync(token) ? _buffer[_offset] : -1;
    }

    /// <summary>The buffered bytes, without consuming them (at least one byte is read first).</summary>
    public async ValueTask<ReadOnlyMemory<byte>> PeekAsync(CancellationToken token)
    {
        await FillAsync(token);
        return _buffer.AsMemory(_offset, _count);
    }

    public async ValueTask<byte[]> ReadExactAsync(int length, CancellationToken token)
    {
        var result = new byte[length];
        var done = 0;

        while (done < length)
        {
            if (!await FillAsync(token))
                throw new EndOfStreamException();

            var take = Math.Min(_count, length - done);
            Array.Copy(_buffer, _offset, result, done, take);
            Consume(take);
            done += take;
        }

        return result;
    }

    /// <summary>Reads up to the blank line that ends a message head; null when the stream ends before any byte.</summary>
    public async ValueTask<string?> ReadHeadAsync(CancellationToken token)
    {
        var head = new MemoryStream();

        while (true)
        {
            if (!await FillAsync(token))
            {
                if (head.Length == 0)
                    return null;

                throw new EndOfStreamException("The stream ended inside a message head.");
            }

            var value = _buffer[_offset];
            Consume(1);
            head.WriteByte(value);

            if (head.Length > MaxHeadLength)
                throw new InvalidDataException("Message head too long.");

            if (value == '\n' && EndsWithBlankLine(head))
                return Encoding.Latin1.GetString(head.GetBuffer(), 0, (int)head.Length);
        }
    }

    public async ValueTask<string> ReadLineAsync(CancellationToken token)
    {
        var line = new StringBuilder();

        while (true)
        {
            if (!await FillAsync(token))
                throw new EndOfStreamException();

            var value = (char)_buffer[_offset];
            Consume(1);

            if (value == '\n')
                return line.ToString().TrimEnd('\r');

            line.Append(value);
        }
    }

    /// <summary>Copies exactly <paramref name="length"/> bytes to each destination.</summary>
    public async Task CopyAsync(long length, Stream destination, Stream? copy, CancellationToken token)
    {
        while (length > 0)
        {
            if (!await FillAsync(token))
                throw new EndOfStreamException();

            var take = (int)Math.Min(_count, length);
            await destination.WriteAsync(_buffer.AsMemory(_offset, take), token);

            if (copy != null)
                await copy.WriteAsync(_buffer.AsMemory(_offset, take), token);

            Consume(take);
            length -= take;
        }
    }

    /// <summary>Copies until the stream ends; returns the number of bytes copied.</summary>
    public async Task<long> CopyToEndAsync(Stream destination, Stream? copy, CancellationToken token)
    {
        long total = 0;

        while (await FillAsync(token))
        {
            var take = _count;
            await destination.WriteAsync(_buffer.AsMemory(_offset, take), token);

            if (copy != null)
                await copy.WriteAsync(_buffer.AsMemory(_offset, take), token);

            Consume(take);
            total += take;
        }

        return total;
    }

    /// <summary>
    /// Relays a chunked body as it is to <paramref name="destination"/> and its decoded payload to <paramref name="copy"/>.
    /// Returns the payload length.
    /// </summary>
    public async Task<long> CopyChunkedAsync(Stream destination, Stream? copy, CancellationToken token)
    {
        long payload = 0;

        while (true)
        {
            var sizeLine = await ReadLineAsync(token);
            await WriteLatin1Async(destination, sizeLine + "\r\n", token);

            var size = Convert.ToInt64(sizeLine.Split(';')[0].Trim(), 16);

            if (size == 0)
            {
                // Trailer section, up to the blank line.
                while (true)
                {
                    var trailer = await ReadLineAsync(token);
                    await WriteLatin1Async(destination, trailer + "\r\n", token);

                    if (trailer.Length == 0)
                        return payload;
                }
            }

            await CopyAsync(size, destination, copy, token);
            payload += size;

            var end = await ReadLineAsync(token);
            await WriteLatin1Async(destination, end + "\r\n", token);
        }
    }

    public static Task WriteLatin1Async(Stream stream, string text, CancellationToken token)
        => stream.WriteAsync(Encoding.Latin1.GetBytes(text), token).AsTask();

    private void Consume(int length)
    {
        _offset += length;
        _count -= length;
    }

    private static bool EndsWithBlankLine(MemoryStream head)
    {
        var buffer = head.GetBuffer();
        var length = (int)head.Length;

        return (length >= 4 && buffer[length - 4] == '\r' && buffer[length - 3] == '\n' && buffer[length - 2] == '\r')
               || (length >= 2 && buffer[length - 2] == '\n');
    }

    public ValueTask DisposeAsync() => Stream.DisposeAsync();
}
