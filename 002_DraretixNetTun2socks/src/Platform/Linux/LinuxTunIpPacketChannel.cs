using System;
using System.Buffers;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Draretix.Net.Tun2socks.Platform.Linux;

/// <summary>
/// Raw-packet channel over the Linux TUN file descriptor: whole-frame, bidirectional access with
/// zero framing. A background thread polls + reads, handing frames to the waiting core through a
/// bounded queue that drops frames when full; writes go straight out with <c>write(2)</c>.
/// </summary>
[SupportedOSPlatform("linux")]
internal sealed class LinuxTunIpPacketChannel : IIpPacketChannel
{
    private const int MaxIpPacketSize = 65535;
    private readonly int _fd;
    private readonly int _mtu;
    private readonly Channel<PooledFrame> _inbound;
    private readonly Thread _reader;
    private volatile bool _stop;

    public long DroppedInbound { get; private set; }

    public LinuxTunIpPacketChannel(int fd, int mtu)
    {
        _fd = fd;
        _mtu = mtu;

        // Capacity 2048 in Wait mode, written with TryWrite: when the core falls behind, new frames
        // are discarded and counted rather than blocking the reader thread or growing memory.
        _inbound = Channel.CreateBounded<PooledFrame>(
            new BoundedChannelOptions(2048)
            {
                FullMode     = BoundedChannelFullMode.Wait,
                SingleReader = true,
                SingleWriter = true
            });

        _reader = new Thread(ReadLoop) { IsBackground = true, Name = "tun-rx" };
        _reader.Start();
    }

    public async ValueTask<int> ReadPacketAsync(Memory<byte> destination,
        CancellationToken cancellationToken = default)
    {
        var frame = await _inbound.Reader.ReadAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // An oversized frame throws, but the finally block still returns its buffer to the
            // pool.
            if (frame.Length > destination.Length)
                throw new InvalidOperationException(
                    $"IP frame ({frame.Length} B) exceeds destination buffer ({destination.Length} B).");
            frame.Buffer.AsSpan(0, frame.Length).CopyTo(destination.Span);
            return frame.Length;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(frame.Buffer);
        }
    }

    public unsafe ValueTask WritePacketAsync(ReadOnlyMemory<byte> packet,
        CancellationToken cancellationToken = default)
    {
        // Empty or oversized packets are dropped silently; the write result is never checked
        // either.
        if (packet.Length is > MaxIpPacketSize or 0) return ValueTask.CompletedTask;

        fixed (byte* ptr = packet.Span)
        {
            LinuxNative.Write(_fd, ptr, (nuint)packet.Length);
        }
        return ValueTask.CompletedTask;
    }

    private unsafe void ReadLoop()
    {
        // Four bytes of slack beyond the MTU so a frame slightly larger than the MTU still fits
        // whole in one read.
        var scratch = new byte[_mtu + 4];
        var poll = new LinuxNative.Pollfd { Fd = _fd, Events = LinuxNative.POLLIN };

        while (!_stop)
        {
            // The 250 ms timeout bounds how long Dispose waits for this loop to notice _stop.
            if (LinuxNative.Poll(ref poll, 1, 250) <= 0) continue;   // timeout or EINTR: re-check _stop

            nint read;
            fixed (byte* ptr = scratch)
            {
                read = LinuxNative.Read(_fd, ptr, (nuint)scratch.Length);
            }
            // Zero or negative reads are skipped rather than ending the loop; only _stop ends it.
            if (read <= 0)
            {
                if (_stop) break;
                continue;
            }

            // Rent may return a larger array, so the real length travels with the buffer in
            // PooledFrame.
            var buffer = ArrayPool<byte>.Shared.Rent((int)read);
            scratch.AsSpan(0, (int)read).CopyTo(buffer);
            if (!_inbound.Writer.TryWrite(new PooledFrame(buffer, (int)read)))
            {
                ArrayPool<byte>.Shared.Return(buffer);
                // Only this thread writes the counter, so the plain increment is not raced by
                // another writer.
                DroppedInbound++;
            }
        }

        // Completing the writer makes a pending ReadPacketAsync fail instead of waiting forever
        // after shutdown.
        _inbound.Writer.TryComplete();
    }

    public void Dispose()
    {
        _stop = true;
        // Join is bounded, so Dispose can return while the thread is still alive if poll does not
        // wake.
        _reader.Join(TimeSpan.FromSeconds(2));   // poll has 250 ms cadence: stops after the next wakeup

        // Return any frames the core never pulled to the pool.
        while (_inbound.Reader.TryRead(out var leftover))
            ArrayPool<byte>.Shared.Return(leftover.Buffer);
    }

    private readonly record struct PooledFrame(byte[] Buffer, int Length);
}
