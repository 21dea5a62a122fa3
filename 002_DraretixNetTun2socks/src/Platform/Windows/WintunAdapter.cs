using System.Buffers;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Channels;

namespace Draretix.Net.Tun2socks.Platform.Windows;

/// <summary>
/// A Wintun adapter plus one session over its rings. wintun.dll is a native part shipped next to the
/// program (not on NuGet). Packets are read by a background thread into a bounded queue, like the Linux
/// channel; writes go straight into the send ring.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed partial class WintunAdapter : IDisposable
{
    private nint _adapter;
    private nint _session;

    public ulong Luid { get; }

    public IIpPacketChannel Channel => _channel;

    private readonly WintunIpPacketChannel _channel;

    private WintunAdapter(nint adapter, nint session, ulong luid)
    {
        _adapter = adapter;
        _session = session;
        Luid = luid;
        _channel = new WintunIpPacketChannel(session);
    }

    /// <summary>Creates the adapter and starts a session; ringCapacity is rounded up to a power of two.</summary>
    public static WintunAdapter Create(string name, Guid guid, uint ringCapacity)
    {
        var adapter = Native.WintunCreateAdapter(name, "Draretix", in guid);
        if (adapter == 0)
            throw new InvalidOperationException($"WintunCreateAdapter failed (error={Marshal.GetLastPInvokeError()}).");

        Native.WintunGetAdapterLUID(adapter, out var luid);
        var session = Native.WintunStartSession(adapter, BitOperations.RoundUpToPowerOf2(ringCapacity));
        if (session == 0)
        {
            var error = Marshal.GetLastPInvokeError();
            Native.WintunCloseAdapter(adapter);
            throw new InvalidOperationException($"WintunStartSession failed (error={error}).");
        }

        return new WintunAdapter(adapter, session, luid);
    }

    public void Dispose()
    {
        // The reader stops before the session it reads is ended; the adapter goes last.
        _channel.Dispose();
        if (_session != 0)
        {
            Native.WintunEndSession(_session);
            _session = 0;
        }

        if (_adapter != 0)
        {
            Native.WintunCloseAdapter(_adapter);
            _adapter = 0;
        }
    }

    private sealed class WintunIpPacketChannel : IIpPacketChannel, IDisposable
    {
        private const int MaxIpPacketSize = 0xFFFF;
        private const int ERROR_NO_MORE_ITEMS = 259;

        private readonly nint _session;
        private readonly Channel<PooledFrame> _inbound;
        private readonly Thread _reader;
        private volatile bool _stop;

        public WintunIpPacketChannel(nint session)
        {
            _session = session;
            _inbound = System.Threading.Channels.Channel.CreateBounded<PooledFrame>(new BoundedChannelOptions(2048)
            {
                FullMode = BoundedChannelFullMode.Wait,
                SingleReader = true,
                SingleWriter = true,
            });
            _reader = new Thread(ReadLoop) { IsBackground = true, Name = "wintun-rx" };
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
                ArrayPool<byte>.Shared.Return(frame.Buffer);
            }
        }

        public unsafe ValueTask WritePacketAsync(ReadOnlyMemory<byte> packet, CancellationToken cancellationToken = default)
        {
            if (packet.Length is > MaxIpPacketSize or 0 || _stop)
                return ValueTask.CompletedTask;

            // A full ring returns null: the packet is dropped and left to the transport.
            var slot = Native.WintunAllocateSendPacket(_session, (uint)packet.Length);
            if (slot == null)
                return ValueTask.CompletedTask;

            packet.Span.CopyTo(new Span<byte>(slot, packet.Length));
            Native.WintunSendPacket(_session, slot);
            return ValueTask.CompletedTask;
        }

        private unsafe void ReadLoop()
        {
            var readEvent = Native.WintunGetReadWaitEvent(_session);
            while (!_stop)
            {
                var packet = Native.WintunReceivePacket(_session, out var size);
                if (packet == null)
                {
                    if (Marshal.GetLastPInvokeError() != ERROR_NO_MORE_ITEMS)
                        break;
                    // 250 ms bounds how long Dispose waits for this loop to notice _stop.
                    Native.WaitForSingleObject(readEvent, 250);
                    continue;
                }

                var length = (int)size;
                var frame = ArrayPool<byte>.Shared.Rent(length);
                new ReadOnlySpan<byte>(packet, length).CopyTo(frame);
                Native.WintunReleaseReceivePacket(_session, packet);

                if (!_inbound.Writer.TryWrite(new PooledFrame(frame, length)))
                    ArrayPool<byte>.Shared.Return(frame);
            }

            _inbound.Writer.TryComplete();
        }

        public void Dispose()
        {
            _stop = true;
            _reader.Join(TimeSpan.FromSeconds(2));
            while (_inbound.Reader.TryRead(out var frame))
                ArrayPool<byte>.Shared.Return(frame.Buffer);
        }

        private readonly record struct PooledFrame(byte[] Buffer, int Length);
    }

    private static unsafe partial class Native
    {
        private const string Dll = "wintun.dll";

        [LibraryImport(Dll, SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
        public static partial nint WintunCreateAdapter(string name, string tunnelType, in Guid requestedGuid);

        [LibraryImport(Dll)]
        public static partial void WintunCloseAdapter(nint adapter);

        [LibraryImport(Dll)]
        public static partial void WintunGetAdapterLUID(nint adapter, out ulong luid);

        [LibraryImport(Dll, SetLastError = true)]
        public static partial nint WintunStartSession(nint adapter, uint capacity);

        [LibraryImport(Dll)]
        public static partial void WintunEndSession(nint session);

        [LibraryImport(Dll)]
        public static partial nint WintunGetReadWaitEvent(nint session);

        [LibraryImport(Dll, SetLastError = true)]
        public static partial byte* WintunReceivePacket(nint session, out uint packetSize);

        [LibraryImport(Dll)]
        public static partial void WintunReleaseReceivePacket(nint session, byte* packet);

        [LibraryImport(Dll, SetLastError = true)]
        public static partial byte* WintunAllocateSendPacket(nint session, uint packetSize);

        [LibraryImport(Dll)]
        public static partial void WintunSendPacket(nint session, byte* packet);

        [LibraryImport("kernel32.dll")]
        public static partial uint WaitForSingleObject(nint handle, uint milliseconds);
    }
}
