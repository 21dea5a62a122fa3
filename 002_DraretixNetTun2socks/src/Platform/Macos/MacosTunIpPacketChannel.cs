using System.Buffers;
using System.Collections.Concurrent;
using System.Runtime.Versioning;
using System.Threading.Channels;

namespace Draretix.Net.Tun2socks.Platform.Macos;

/// <summary>
/// Packet channel over a macOS <c>utun</c> device. Each packet is framed by a 4-byte
/// address-family header; the raw IP packet sits behind that header.
/// </summary>
[SupportedOSPlatform("macos")]
internal sealed class MacosTunIpPacketChannel : IIpPacketChannel, IDisposable
{
    /// <summary>
    /// Largest packet <see cref="WritePacketAsync"/> sends; the receive buffer is sized from the MTU instead.
    /// </summary>
    private const int MaxIpPacketSize = 65535;
    private const int HeaderSize = 4;

    private readonly int _fd;
    private readonly int _mtu;
    private readonly Channel<PooledFrame> _inbound;
    private readonly Thread _reader;
    private volatile bool _stop;

    public long DroppedInbound { get; private set; }

    public MacosTunIpPacketChannel(int fd, int mtu)
    {
        _fd = fd;
        _mtu = mtu;

        _inbound = Channel.CreateBounded<PooledFrame>(new BoundedChannelOptions(2048)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
            SingleWriter = true,
        });

        _reader = new Thread(ReadLoop) { IsBackground = true, Name = "utun-rx" };
        _reader.Start();
    }

    public async ValueTask<int> ReadPacketAsync(Memory<byte> destination, CancellationToken cancellationToken = default)
    {
        var frame = await _inbound.Reader.ReadAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (frame.Length > destination.Length)
                throw new InvalidOperationException($"IP frame ({frame.Length} B) exceeds destination buffer ({destination.Length} B).");
            frame.Buffer.AsSpan(0, frame.Length).CopyTo(destination.Span);
            return frame.Length;
        }
        finally
        {
            // The frame is returned to the pool even when it is too large for the destination, so
            // that packet is lost.
            ArrayPool<byte>.Shared.Return(frame.Buffer);
        }
    }

    /// <summary>
    /// Writes one IP packet behind its 4-byte address-family header (big-endian AF_INET/AF_INET6, from the
    /// version nibble). Empty packets, packets over 65535 bytes and packets of another version are dropped.
    /// </summary>
    public ValueTask WritePacketAsync(ReadOnlyMemory<byte> packet, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (packet.IsEmpty || packet.Length > MaxIpPacketSize)
            return ValueTask.CompletedTask;

        var family = (packet.Span[0] >> 4) switch
        {
            4 => MacosNative.AF_INET,
            6 => MacosNative.AF_INET6,
            _ => 0,
        };
        if (family == 0)
            return ValueTask.CompletedTask;

        var length = HeaderSize + packet.Length;
        var frame = ArrayPool<byte>.Shared.Rent(length);
        try
        {
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(frame, family);
            packet.Span.CopyTo(frame.AsSpan(HeaderSize));
            // As on Linux, the write result is not checked: a lost packet is left to the transport.
            unsafe
            {
                fixed (byte* p = frame)
                    MacosNative.Write(_fd, p, (nuint)length);
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(frame);
        }

        return ValueTask.CompletedTask;
    }

    private void ReadLoop()
    {
        // One read returns one packet; a packet larger than the MTU plus header does not fit this
        // buffer.
        var bufSize = _mtu + HeaderSize;
        var scratch = new byte[bufSize];

        var pfd = new MacosNative.Pollfd { Fd = _fd, Events = 1 };

        while (!_stop)
        {
            // Wait up to 250 ms so Dispose can stop the loop promptly.
            var n = MacosNative.Poll(ref pfd, 1, 250);
            // A timeout (0) or a poll error (negative) both just loop back to re-check the stop
            // flag.
            if (n <= 0) continue;

            int read;
            unsafe
            {
                fixed (byte* p = scratch)
                    read = (int)MacosNative.Read(_fd, p, (nuint)bufSize);
            }

            // Reads that fail or carry only the family header hold no IP packet and are skipped.
            if (read <= HeaderSize)
            {
                if (_stop) break;
                continue;
            }

            var payloadLength = read - HeaderSize;
            // Rent may return a larger array, so the length travels with the frame and consumers
            // must use it, not Buffer.Length.
            var frame = ArrayPool<byte>.Shared.Rent(payloadLength);
            scratch.AsSpan(HeaderSize, payloadLength).CopyTo(frame);

            // With Wait mode a full queue of 2048 frames makes TryWrite fail; the frame goes back
            // to the pool and counts as dropped.
            if (!_inbound.Writer.TryWrite(new PooledFrame(frame, payloadLength)))
            {
                ArrayPool<byte>.Shared.Return(frame);
                DroppedInbound++;
            }
        }

        // Completing the writer makes a pending ReadPacketAsync throw ChannelClosedException
        // instead of waiting forever.
        _inbound.Writer.TryComplete();
    }

    public void Dispose()
    {
        _stop = true;
        // The loop polls in 250 ms steps, so two seconds normally suffices; if the join times out,
        // the drain below still runs.
        _reader.Join(TimeSpan.FromSeconds(2));
        while (_inbound.Reader.TryRead(out var frame))
            ArrayPool<byte>.Shared.Return(frame.Buffer);
    }

    private readonly record struct PooledFrame(byte[] Buffer, int Length);
}
