/*
 * Shapes one page of packets for an inspector: PacketPage carries totals and paging state, and
 * each PacketRow holds one packet with elapsed milliseconds and its TCP fields.
 */
using System;
using System.Collections.Generic;

namespace Draretix.Desktop.Services.Pcap.Analysis
{
    /// <summary>
    ///     One page of the packet inspector, packets carry elapsed milliseconds.
    /// </summary>
    public sealed class PacketPage
    {
        public int ConnectionId { get; init; }

        public int TotalPackets { get; init; }

        public int Matched { get; init; }

        public int From { get; init; }

        public bool HasMore { get; init; }

        /// <summary>
        /// Nullable, so a page can omit a next position.
        /// </summary>
        public int? NextFrom { get; init; }

        public string? Hint { get; init; }

        public List<PacketRow> Packets { get; init; } = new();
    }

    public sealed class PacketRow
    {
        public int Frame { get; init; }

        public double AtMs { get; init; }

        /// <summary>
        /// Dir and Flags default to empty strings rather than null.
        /// </summary>
        public string Dir { get; init; } = "";

        public string Flags { get; init; } = "";

        public long Seq { get; init; }

        public long Ack { get; init; }

        public int Len { get; init; }

        public long Window { get; init; }

        public string? Note { get; init; }
    }
}
