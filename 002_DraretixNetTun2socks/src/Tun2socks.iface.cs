/*
 * Moves raw IP packets asynchronously: a read fills the caller's buffer and returns an int, and a
 * write sends one packet.
 */
namespace Draretix.Net.Tun2socks;

/// <summary>
/// Reads and writes raw IP packets.
/// </summary>
public interface IIpPacketChannel
{
    ValueTask<int> ReadPacketAsync(Memory<byte> destination, CancellationToken cancellationToken = default);

    ValueTask WritePacketAsync(ReadOnlyMemory<byte> packet, CancellationToken cancellationToken = default);
}
