/*
 * Holds the TCP and TLS reconstruction of one connection's capture, together with capture
 * metadata. Client and Packets are marked JsonIgnore, so serialized output carries only summaries.
 * Ms converts a UTC time to milliseconds since the first packet, rounded to three decimals, and
 * returns 0 when the flow has no first packet.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Draretix.Desktop.Services.Pcap.Analysis
{
    /// <summary>
    ///     The TCP and TLS reconstruction of one connection capture.
    /// </summary>
    public sealed class ConnectionCaptureAnalysis
    {
        public int ConnectionId { get; init; }

        /// <summary>
        /// The client endpoint decides packet direction; the resolver passes it to
        /// TcpFlowAnalyzer.IsFrom.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public IPEndPoint? Client { get; init; }

        [System.Text.Json.Serialization.JsonIgnore]
        public IReadOnlyList<TcpPacket> Packets { get; init; } = Array.Empty<TcpPacket>();

        public TcpFlowAnalysis Flow { get; init; } = new();

        public TlsAnalysis Tls { get; init; } = new();

        public int FrameCount { get; init; }

        public int NonTcpFrames { get; init; }

        public bool CaptureTruncated { get; init; }

        public string? CaptureApplication { get; init; }

        public string? CaptureOs { get; init; }

        public bool KeyLogAvailable { get; init; }

        /// <summary>
        /// Exposes the flow's first packet time for callers.
        /// </summary>
        public DateTime? FirstPacketUtc => Flow.FirstPacketUtc;

        /// <summary>
        ///     Elapsed milliseconds from the first captured packet.
        /// </summary>
        public double Ms(DateTime utc)
            => Flow.FirstPacketUtc is { } first ? Math.Round((utc - first).TotalMilliseconds, 3) : 0;
    }
}
