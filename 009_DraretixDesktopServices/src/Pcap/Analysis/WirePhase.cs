/*
 * Describes one named wire phase with millisecond bounds, per-direction segment and byte counts,
 * and anomaly counters.
 */
using System;

namespace Draretix.Desktop.Services.Pcap.Analysis
{
    public sealed class WirePhase
    {
        public string Name { get; init; } = "";

        public double? FromMs { get; init; }

        public double? ToMs { get; init; }

        /// <summary>
        /// Null unless both bounds are known. Example: 12.5 to 40.25 gives 27.75.
        /// </summary>
        public double? DurationMs => FromMs != null && ToMs != null ? Math.Round(ToMs.Value - FromMs.Value, 3) : (double?)null;

        /// <summary>
        /// Counters have setters, unlike the init-only fields, so they can be accumulated after
        /// construction.
        /// </summary>
        public int OutboundSegments { get; set; }

        public long OutboundBytes { get; set; }

        public int InboundSegments { get; set; }

        public long InboundBytes { get; set; }

        public int Retransmissions { get; set; }

        public int DuplicateAcks { get; set; }

        public int ZeroWindows { get; set; }

        public int MissingSegments { get; set; }

        public int IdleGaps { get; set; }
    }
}
