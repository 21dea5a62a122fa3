/*
 * Walks the packets of one TCP conversation once, in capture order, and splits them into
 * client-to-server and server-to-client halves. Each half has its own DirectionState, which tracks
 * relative sequence numbers, the last acknowledgment, advertised windows and a list of
 * unacknowledged segments. Each packet updates its sender's state and reads its peer's state, so
 * acknowledgments retire the peer's segments and yield RTT samples, and data is classified as new,
 * missing, retransmitted, out-of-order or keep-alive. After the loop, idle gaps, the close
 * sequence, a ten-bucket throughput series and RTT percentiles are derived, and FillFindings turns
 * the counters into text findings and a health verdict. Packets are expected in timestamp order,
 * because every time offset is measured from the first packet.
 */
using System.Net;

namespace Draretix.Desktop.Services.Pcap.Analysis;

/// <summary>
/// Distills a TCP capture into delivery health: conversation timing, the server RTT
/// (handshake + data acks), retransmissions, zero windows, resets.
/// </summary>
public sealed class TcpFlowAnalyzer
{
    /// <summary>
    /// Largest delay, in milliseconds, between recording a sequence gap and a segment filling it,
    /// for that segment to count as reordered rather than retransmitted.
    /// </summary>
    const double OutOfOrderWindowMs = 3.0;
    /// <summary>
    /// Silences of at least one second between consecutive packets are recorded as idle gaps.
    /// </summary>
    const double IdleGapThresholdMs = 1000.0;
    /// <summary>
    /// Caps the list filled by AddEvent; once it is reached, later events are dropped while their
    /// counters keep incrementing.
    /// </summary>
    const int MaxEvents = 400;
    /// <summary>
    /// Per-direction cap on tracked unacknowledged segments; a segment sent while the list is full
    /// is not tracked and so can yield no RTT sample.
    /// </summary>
    const int MaxUnackedTracked = 512;

    /// <summary>
    /// An empty list returns early with only the non-TCP count and placeholder texts. The optional
    /// client address and port pin which side is the client; without them, the handshake or the
    /// port numbers decide.
    /// </summary>
    public TcpFlowAnalysis Analyze(IReadOnlyList<TcpPacket> packets, int nonTcpFrames,
        System.Net.IPAddress? clientAddress, int? clientPort)
    {
        if (packets.Count == 0)
        {
            return new TcpFlowAnalysis
            {
                NonTcpFrames = nonTcpFrames,
                Health = "no TCP packets in the capture",
                CloseSummary = "n/a"
            };
        }

        // Later direction decisions compare packets with the client endpoint only, so any packet
        // not sent by it is treated as inbound.
        var (client, server) = IdentifyEndpoints(packets, clientAddress, clientPort);

        var outbound = new DirectionState { Stats = new TcpDirectionStats { Direction = FlowDirection.Outbound } };
        var inbound = new DirectionState { Stats = new TcpDirectionStats { Direction = FlowDirection.Inbound } };

        var first = packets[0].TimestampUtc;
        var events = new List<TcpEvent>();
        var dataRttSamples = new List<double>();

        // Offset from the first packet; for example, a packet 1.5 s after the first gives 1500.
        double AtMs(DateTime t) => (t - first).TotalMilliseconds;

        void AddEvent(TcpEventKind kind, FlowDirection direction, TcpPacket packet, string? detail)
        {
            if (events.Count < MaxEvents)
            {
                events.Add(new TcpEvent(kind, direction, AtMs(packet.TimestampUtc), packet.TimestampUtc,
                    packet.FrameNumber, detail));
            }
        }

        // Only the first SYN and the first SYN-ACK are kept, so a retried SYN does not shorten the
        // handshake RTT.
        DateTime? synAt = null;
        DateTime? synAckAt = null;
        DateTime? firstAckAfterHandshake = null;
        byte? serverTtl = null;

        // Idle gaps are measured between consecutive packets of the conversation.
        DateTime? previousPacketAt = null;
        // Each entry holds the offset of the packet before the silence, the length of the silence
        // and the frame number of the packet that ended it.
        var exchangeGaps = new List<(double AtMs, double GapMs, int Frame)>();

        foreach (var packet in packets)
        {
            var isFromClient = IsFrom(packet, client);
            var direction = isFromClient ? FlowDirection.Outbound : FlowDirection.Inbound;
            var self = isFromClient ? outbound : inbound;
            var peer = isFromClient ? inbound : outbound;

            self.Stats.Packets++;

            // The IP TTL of the first server packet.
            if (!isFromClient)
            {
                // ??= keeps the TTL of the first server packet and ignores the TTLs of later ones.
                serverTtl ??= packet.Ttl;
            }

            if (previousPacketAt is { } prev)
            {
                var idle = packet.TimestampUtc - prev;
                if (idle.TotalMilliseconds >= IdleGapThresholdMs)
                {
                    exchangeGaps.Add((AtMs(prev), idle.TotalMilliseconds, packet.FrameNumber));
                }
            }

            previousPacketAt = packet.TimestampUtc;

            // Handshake / IRS
            if (packet.Has(TcpFlags.Syn))
            {
                // The ISN anchors relative sequence numbers (relative = absolute - ISN), so the
                // first data byte after the SYN sits at 1.
                self.Isn = packet.SequenceNumber;
                self.NextSeqRel = 1; // SYN consumes one sequence number
                self.Stats.HandshakeSeen = true;
                self.Stats.MaximumSegmentSize = packet.MaximumSegmentSize;
                self.Stats.WindowScaleShift = packet.WindowScale;
                self.Stats.SackPermitted = packet.SackPermitted;
                self.Stats.TimestampsEnabled = packet.TimestampValue.HasValue;
                // A client SYN announces ECN by setting both ECE and CWR, while the SYN-ACK
                // confirms it with ECE alone, so the test differs by side.
                self.Stats.EcnNegotiated = isFromClient
                    ? packet.Has(TcpFlags.Ece) && packet.Has(TcpFlags.Cwr)
                    : packet.Has(TcpFlags.Ece);

                if (!packet.Has(TcpFlags.Ack))
                {
                    synAt ??= packet.TimestampUtc;
                }
                else
                {
                    synAckAt ??= packet.TimestampUtc;
                    // Scaling turns on only once the SYN-ACK arrives and both SYNs carried the
                    // window-scale option; if either side omitted it, neither side's window is
                    // scaled.
                    if (outbound.Stats.WindowScaleShift is not null &&
                        inbound.Stats.WindowScaleShift is not null)
                    {
                        outbound.WindowShift = outbound.Stats.WindowScaleShift.Value;
                        inbound.WindowShift = inbound.Stats.WindowScaleShift.Value;
                        outbound.ScalingActive = true;
                        inbound.ScalingActive = true;
                    }
                }
            }
            else if (self.Isn is null)
            {
                // Joined mid-conversation: treat the first observed sequence number
                // as the stream origin so the relative arithmetic stays well defined.
                self.Isn = packet.SequenceNumber - 1;
                self.NextSeqRel = 1;
            }

            // The client's first non-SYN ACK after the SYN-ACK completes the handshake; its delay
            // from the SYN-ACK becomes HandshakeAckDelayMs.
            if (synAckAt is not null && firstAckAfterHandshake is null &&
                isFromClient && packet.Has(TcpFlags.Ack) && !packet.Has(TcpFlags.Syn))
            {
                firstAckAfterHandshake = packet.TimestampUtc;
            }

            // Advertised window (unscaled until both sides are known, and
            // SYN/SYN-ACK are never scaled).
            var scale = !packet.Has(TcpFlags.Syn) && self.ScalingActive ? self.WindowShift : 0;
            // The shift is done in 64 bits so it cannot overflow; for example, a raw window of 512
            // with shift 7 gives 65536 bytes.
            var windowScaled = (long)packet.Window << scale;
            self.LastWindowScaled = windowScaled;
            self.Stats.MaxAdvertisedWindow = Math.Max(self.Stats.MaxAdvertisedWindow, windowScaled);

            if (!packet.Has(TcpFlags.Syn) && !packet.Has(TcpFlags.Rst))
            {
                self.Stats.MinAdvertisedWindowAfterHandshake =
                    Math.Min(self.Stats.MinAdvertisedWindowAfterHandshake, windowScaled);
            }

            // A zero window on a SYN or an RST is not counted as a stall; only an ordinary segment
            // that advertises no space is.
            if (windowScaled == 0 && !packet.Has(TcpFlags.Syn) && !packet.Has(TcpFlags.Rst))
            {
                self.Stats.ZeroWindowEvents++;
                AddEvent(TcpEventKind.ZeroWindow, direction, packet,
                    $"{(isFromClient ? "client" : "server")} advertises a zero receive window");
            }

            // Acknowledgment of the peer's stream (only meaningful once the peer's ISN is known)
            if (packet.Has(TcpFlags.Ack) && peer.Isn is not null)
            {
                // Unsigned subtraction wraps, so the relative ack stays right even when the
                // absolute numbers cross 2^32.
                var ackRel = packet.AcknowledgmentNumber - peer.Isn.Value;
                self.LastAckRel = ackRel;
                self.HasLastAck = true;

                if (peer.Unacked.Count > 0)
                {
                    (DateTime SentAt, uint EndRel, bool Retransmitted)? covering = null;

                    // Walks backward so that RemoveAt does not shift entries still to be visited.
                    // The first match from the end (the most recently added segment the ack
                    // covers) is kept as covering, and every covered segment is removed. For
                    // example, segments ending at 1001, 2001 and 3001 with an ack of 2001 lose the
                    // first two, and the sample is timed from the one ending at 2001.
                    for (var i = peer.Unacked.Count - 1; i >= 0; i--)
                    {
                        var segment = peer.Unacked[i];
                        if (SeqLessOrEqual(segment.EndRel, ackRel))
                        {
                            covering ??= segment;
                            peer.Unacked.RemoveAt(i);
                        }
                    }

                    // Karn's rule: never sample an acknowledgment of a retransmitted segment
                    if (covering is { Retransmitted: false } && peer == outbound)
                    {
                        // Samples are taken only when the server acknowledges client data, so
                        // DataRtt measures how fast the server acks what the client sends.
                        dataRttSamples.Add((packet.TimestampUtc - covering.Value.SentAt).TotalMilliseconds);
                    }
                }

                // Duplicate acknowledgments: a pure ack that repeats the current
                // cumulative acknowledgment while peer data is still outstanding
                if (packet.IsPureAck)
                {
                    // The raw ack number and the raw, unscaled window must both match the previous
                    // pure ack, so a window update with the same ack breaks the run. ackRel must
                    // also trail the peer's next expected byte, meaning peer data is still
                    // outstanding.
                    var isDuplicate = self.LastPureAckNumber == packet.AcknowledgmentNumber &&
                                      self.LastPureAckWindow == packet.Window &&
                                      SeqLess(ackRel, peer.NextSeqRel) &&
                                      packet.SackBlockCount >= 0;

                    if (isDuplicate)
                    {
                        // DupAckRun counts consecutive duplicates; the peer's data branch reads it
                        // to spot a fast retransmission once it reaches three.
                        self.DupAckRun++;
                        self.Stats.DuplicateAcks++;
                        AddEvent(TcpEventKind.DuplicateAck, direction, packet,
                            $"dup ack #{self.DupAckRun} for seq {ackRel}");
                    }
                    else
                    {
                        self.DupAckRun = 0;
                    }

                    self.LastPureAckNumber = packet.AcknowledgmentNumber;
                    self.LastPureAckWindow = packet.Window;
                }
                else if (packet.PayloadLength > 0)
                {
                    self.DupAckRun = 0;
                    // A packet carrying data clears the remembered pure ack, so the next pure ack
                    // cannot count as a duplicate.
                    self.LastPureAckNumber = null;
                }
            }

            // Data
            if (packet.PayloadLength > 0 && self.Isn is not null)
            {
                // Relative offsets of the payload; endRel is the byte just after it. For example,
                // relative seq 1 with 1460 bytes gives endRel 1461.
                var startRel = packet.SequenceNumber - self.Isn.Value;
                var endRel = startRel + (uint)packet.PayloadLength;

                self.Stats.PayloadSegments++;
                self.Stats.PayloadBytes += packet.PayloadLength;
                self.Stats.MaxSegmentPayload = Math.Max(self.Stats.MaxSegmentPayload, packet.PayloadLength);

                // No handshake in the capture: the first data segment decides where
                // this stream really starts. A lost first segment then reads as a gap
                // rather than a retransmission.
                if (!self.SeenData)
                {
                    self.SeenData = true;
                    if (!self.Stats.HandshakeSeen)
                    {
                        // After a mid-stream join, NextSeqRel was set from the first packet of any
                        // kind; resetting it to the first data segment's start keeps that segment
                        // from reading as a gap.
                        self.NextSeqRel = startRel;
                    }
                }

                // SeqLess compares with wraparound: a segment starting before the next expected
                // byte repeats data already seen, and the branches below decide why.
                if (SeqLess(startRel, self.NextSeqRel))
                {
                    // A keep-alive probe is one byte placed on the last byte already sent; for
                    // example, NextSeqRel 5001 and a 1-byte segment at 5000.
                    if (packet.PayloadLength == 1 && startRel == self.NextSeqRel - 1)
                    {
                        self.Stats.KeepAlives++;
                        AddEvent(TcpEventKind.KeepAlive, direction, packet, null);
                    }
                    else if (self.GapStartRel is { } gap && startRel == gap &&
                             (packet.TimestampUtc - self.GapAt).TotalMilliseconds <= OutOfOrderWindowMs)
                    {
                        // Clearing GapStartRel means each gap accounts for at most one
                        // out-of-order segment.
                        self.Stats.OutOfOrderSegments++;
                        self.GapStartRel = null;
                        AddEvent(TcpEventKind.OutOfOrder, direction, packet,
                            $"seq {startRel} arrived {(packet.TimestampUtc - self.GapAt).TotalMilliseconds:F1} ms after the gap");
                    }
                    else if (peer.DupAckRun >= 3 && peer.HasLastAck && startRel == peer.LastAckRel)
                    {
                        // The segment starts exactly at the byte the peer kept
                        // duplicate-acknowledging after three or more duplicates, so it is counted
                        // both as a fast retransmission and as a retransmission.
                        self.Stats.FastRetransmissions++;
                        self.Stats.Retransmissions++;
                        self.Stats.RetransmittedBytes += packet.PayloadLength;
                        self.LastRetransmissionAt = packet.TimestampUtc;
                        // Flags the tracked copy with the same end, so its eventual ack is kept
                        // out of the RTT samples.
                        MarkRetransmitted(self, endRel);
                        AddEvent(TcpEventKind.FastRetransmission, direction, packet,
                            $"seq {startRel} len {packet.PayloadLength} after {peer.DupAckRun} dup acks");
                    }
                    else
                    {
                        // If the peer's last ack already covers the whole segment, the resend was
                        // not needed and is reported as spurious.
                        var alreadyAcked = peer.HasLastAck && SeqLessOrEqual(endRel, peer.LastAckRel);
                        self.Stats.Retransmissions++;
                        self.Stats.RetransmittedBytes += packet.PayloadLength;
                        self.LastRetransmissionAt = packet.TimestampUtc;
                        MarkRetransmitted(self, endRel);
                        AddEvent(alreadyAcked ? TcpEventKind.SpuriousRetransmission : TcpEventKind.Retransmission,
                            direction, packet,
                            $"seq {startRel} len {packet.PayloadLength}{(alreadyAcked ? " (already acked by the peer)" : "")}");
                    }

                    // A retransmission that also carries new bytes past the old end still advances
                    // the expected sequence.
                    if (SeqLess(self.NextSeqRel, endRel))
                    {
                        self.NextSeqRel = endRel;
                    }
                }
                else
                {
                    // A start beyond the expected byte means the bytes in between were not
                    // captured. For example, NextSeqRel 2921 and a segment at 4381 report 1460
                    // missing bytes and record 2921 as the gap start for the out-of-order check.
                    if (SeqLess(self.NextSeqRel, startRel))
                    {
                        self.Stats.MissingSegments++;
                        self.GapStartRel = self.NextSeqRel;
                        self.GapAt = packet.TimestampUtc;
                        AddEvent(TcpEventKind.MissingSegment, direction, packet,
                            $"{startRel - self.NextSeqRel} byte(s) not captured before seq {startRel}");
                    }

                    self.NextSeqRel = endRel;

                    if (self.Unacked.Count < MaxUnackedTracked)
                    {
                        self.Unacked.Add((packet.TimestampUtc, endRel, false));
                    }

                    // Is this segment sitting flush against the peer's advertised window?
                    if (peer.HasLastAck && peer.LastWindowScaled > 0)
                    {
                        // Bytes in flight are the data sent minus the peer's last ack, computed
                        // unsigned. For example, endRel 70001 with a last ack of 4465 and a window
                        // of 65536 gives 65536 in flight and a window-full event. The upper bound
                        // rejects results that wrapped because the ack is already past endRel.
                        var inFlight = endRel - peer.LastAckRel;
                        if (inFlight >= peer.LastWindowScaled && inFlight < uint.MaxValue / 2)
                        {
                            self.Stats.WindowFullEvents++;
                            AddEvent(TcpEventKind.WindowFull, direction, packet,
                                $"{inFlight} bytes in flight ≥ peer window {peer.LastWindowScaled}");
                        }
                    }
                }
            }

            // FIN / RST
            if (packet.Has(TcpFlags.Fin) && self.FinAt is null)
            {
                self.FinAt = packet.TimestampUtc;
                self.FinFrame = packet.FrameNumber;
                // Only the first FIN per direction is timestamped and advances the sequence; a
                // retransmitted FIN changes nothing.
                self.NextSeqRel += 1; // FIN consumes one sequence number
                AddEvent(TcpEventKind.Fin, direction, packet,
                    $"{(isFromClient ? "client" : "server")} sent FIN");
            }

            if (packet.Has(TcpFlags.Rst) && self.RstAt is null)
            {
                // Only the first RST per direction is recorded; DescribeClose compares the two
                // directions' values.
                self.RstAt = packet.TimestampUtc;
                self.RstFrame = packet.FrameNumber;
                AddEvent(TcpEventKind.Reset, direction, packet,
                    $"{(isFromClient ? "client" : "server")} sent RST");
            }
        }

        var last = packets[^1].TimestampUtc;
        var durationMs = (last - first).TotalMilliseconds;

        // The five longest idle gaps become markers along the timeline.
        foreach (var gap in exchangeGaps.OrderByDescending(g => g.GapMs).Take(5))
        {
            // Idle markers carry the outbound direction as a fixed label and skip the MaxEvents
            // check, so up to five markers can be added past the cap.
            events.Add(new TcpEvent(TcpEventKind.IdleGap, FlowDirection.Outbound, gap.AtMs,
                first.AddMilliseconds(gap.AtMs), gap.Frame,
                $"no packet for {gap.GapMs:F0} ms"));
        }

        // Sorting by offset places the idle markers in timeline order among the packet events.
        events.Sort((a, b) => a.AtMs.CompareTo(b.AtMs));

        // Teardown
        var (closeSummary, closedBy, firstFinAtMs, resetAtMs, resetSeen) =
            DescribeClose(outbound, inbound, t => (t - first).TotalMilliseconds);

        // Handshake values stay null unless both of their timestamps were seen; for example, a SYN
        // at +0 ms and a SYN-ACK at +42 ms give a handshake RTT of 42 ms.
        var result = new TcpFlowAnalysis
        {
            TotalPackets = packets.Count,
            NonTcpFrames = nonTcpFrames,
            FirstPacketUtc = first,
            LastPacketUtc = last,
            DurationMs = durationMs,
            ClientEndpoint = client.ToString(),
            ServerEndpoint = server.ToString(),
            HandshakeCaptured = synAt is not null && synAckAt is not null,
            HandshakeRttMs = synAt is null || synAckAt is null
                ? null
                : (synAckAt.Value - synAt.Value).TotalMilliseconds,
            HandshakeAckDelayMs = synAckAt is null || firstAckAfterHandshake is null
                ? null
                : (firstAckAfterHandshake.Value - synAckAt.Value).TotalMilliseconds,
            SynAtMs = synAt is { } s ? (s - first).TotalMilliseconds : null,
            SynAckAtMs = synAckAt is { } sa ? (sa - first).TotalMilliseconds : null,
            DataRtt = BuildRtt(dataRttSamples),
            Outbound = outbound.Stats,
            Inbound = inbound.Stats,
            CloseSummary = closeSummary,
            ClosedBy = closedBy,
            ResetSeen = resetSeen,
            FirstFinAtMs = firstFinAtMs,
            ResetAtMs = resetAtMs,
            Events = events,
            Throughput = BuildThroughput(packets, client, first, durationMs),
            ServerTtl = serverTtl,
            Findings = new List<string>()
        };

        // FillFindings reads the finished result, so it must run after every field above is set.
        FillFindings(result);

        return result;
    }

    /// <summary>
    /// Matches by end offset only, so every tracked copy ending at that byte is flagged, and a
    /// resend whose end differs from the original leaves the original unflagged.
    /// </summary>
    static void MarkRetransmitted(DirectionState self, uint endRel)
    {
        for (var i = 0; i < self.Unacked.Count; i++)
        {
            var segment = self.Unacked[i];
            if (segment.EndRel == endRel)
            {
                self.Unacked[i] = (segment.SentAt, segment.EndRel, true);
            }
        }
    }

    /// <summary>
    /// Three tiers are tried in order. First, a given client port (with an optional address) is
    /// matched on either side of any packet. Next comes the first SYN or SYN-ACK in the capture.
    /// Last, a port heuristic is applied to the first packet.
    /// </summary>
    static (IPEndPoint Client, IPEndPoint Server) IdentifyEndpoints(
        IReadOnlyList<TcpPacket> packets, IPAddress? clientAddress, int? clientPort)
    {
        if (clientPort is { } port)
        {
            foreach (var packet in packets)
            {
                if (packet.SourcePort == port &&
                    (clientAddress is null || Same(packet.SourceAddress, clientAddress)))
                {
                    return (new IPEndPoint(packet.SourceAddress, packet.SourcePort),
                        new IPEndPoint(packet.DestinationAddress, packet.DestinationPort));
                }

                if (packet.DestinationPort == port &&
                    (clientAddress is null || Same(packet.DestinationAddress, clientAddress)))
                {
                    return (new IPEndPoint(packet.DestinationAddress, packet.DestinationPort),
                        new IPEndPoint(packet.SourceAddress, packet.SourcePort));
                }
            }
        }

        foreach (var packet in packets)
        {
            if (packet.Has(TcpFlags.Syn) && !packet.Has(TcpFlags.Ack))
            {
                return (new IPEndPoint(packet.SourceAddress, packet.SourcePort),
                    new IPEndPoint(packet.DestinationAddress, packet.DestinationPort));
            }

            if (packet.Has(TcpFlags.Syn) && packet.Has(TcpFlags.Ack))
            {
                return (new IPEndPoint(packet.DestinationAddress, packet.DestinationPort),
                    new IPEndPoint(packet.SourceAddress, packet.SourcePort));
            }
        }

        var first = packets[0];
        // With no handshake, a source port below 1024 sending to a higher port marks the sender as
        // the server; for example, 443 to 51000 makes the destination the client. Otherwise the
        // first packet's sender is taken as the client.
        return first.SourcePort < 1024 && first.DestinationPort >= 1024
            ? (new IPEndPoint(first.DestinationAddress, first.DestinationPort),
                new IPEndPoint(first.SourceAddress, first.SourcePort))
            : (new IPEndPoint(first.SourceAddress, first.SourcePort),
                new IPEndPoint(first.DestinationAddress, first.DestinationPort));
    }

    /// <summary>
    /// Treats an IPv4 address and its IPv4-mapped IPv6 form as equal by mapping both sides back to
    /// IPv4 before the second comparison.
    /// </summary>
    static bool Same(IPAddress a, IPAddress b)
    {
        if (a.Equals(b))
        {
            return true;
        }

        var ax = a.IsIPv4MappedToIPv6 ? a.MapToIPv4() : a;
        var bx = b.IsIPv4MappedToIPv6 ? b.MapToIPv4() : b;
        return ax.Equals(bx);
    }

    /// <summary>
    /// Address comparison goes through Same, so a capture mixing IPv4 and mapped IPv6 notation
    /// still assigns directions consistently.
    /// </summary>
    public static bool IsFrom(TcpPacket packet, IPEndPoint endpoint) =>
        packet.SourcePort == endpoint.Port && Same(packet.SourceAddress, endpoint.Address);

    // ----- sequence arithmetic ------------------------------------------------

    static bool SeqLess(uint a, uint b) => unchecked((int)(a - b)) < 0;

    /// <summary>
    /// Both comparisons use the signed 32-bit difference, so order is decided modulo 2^32. For
    /// example, a = 5 and b = 0xFFFFFFF0 give a - b = 21, so 5 counts as after b across the wrap.
    /// This holds only while the two values are less than 2^31 apart.
    /// </summary>
    static bool SeqLessOrEqual(uint a, uint b) => unchecked((int)(a - b)) <= 0;

    /// <summary>
    /// Sorts the samples in place, which Percentile relies on; an empty list yields a default
    /// RttStats with no samples.
    /// </summary>
    static RttStats BuildRtt(List<double> samples)
    {
        if (samples.Count == 0)
        {
            return new RttStats();
        }

        samples.Sort();

        return new RttStats
        {
            Samples = samples.Count,
            MinMs = Round(samples[0]),
            MedianMs = Round(Percentile(samples, 0.5)),
            P95Ms = Round(Percentile(samples, 0.95)),
            MaxMs = Round(samples[^1]),
            AverageMs = Round(samples.Average())
        };
    }

    public static double Percentile(List<double> sorted, double p)
    {
        if (sorted.Count == 0)
        {
            return 0;
        }

        // Nearest-rank percentile, with rank = ceil(p·n) - 1. With 10 samples, p = 0.5 gives index
        // 4 and p = 0.95 gives index 9; the clamp keeps p = 0 and rounding inside the list.
        var rank = (int)Math.Ceiling(p * sorted.Count) - 1;
        return sorted[Math.Clamp(rank, 0, sorted.Count - 1)];
    }

    static double Round(double value) => Math.Round(value, 2);

    static List<ThroughputBucket> BuildThroughput(IReadOnlyList<TcpPacket> packets, IPEndPoint client,
        DateTime first, double durationMs)
    {
        // A single packet, or packets that all share one timestamp, give zero duration and no
        // buckets, which also avoids dividing by a zero width.
        if (durationMs <= 0)
        {
            return [];
        }

        const int buckets = 10;
        var width = durationMs / buckets;
        var result = new List<ThroughputBucket>(buckets);

        for (var i = 0; i < buckets; i++)
        {
            result.Add(new ThroughputBucket
            {
                FromMs = Math.Round(i * width, 1),
                ToMs = Math.Round((i + 1) * width, 1)
            });
        }

        foreach (var packet in packets)
        {
            if (packet.PayloadLength == 0)
            {
                continue;
            }

            // Index = offset / width, clamped so the last packet, whose offset equals the
            // duration, lands in bucket 9. For example, a duration of 2000 ms gives a width of
            // 200, and a packet at +1130 ms goes to bucket 5.
            var index = Math.Min(buckets - 1, (int)((packet.TimestampUtc - first).TotalMilliseconds / width));
            if (IsFrom(packet, client))
            {
                result[index].OutboundBytes += packet.PayloadLength;
            }
            else
            {
                result[index].InboundBytes += packet.PayloadLength;
            }
        }

        return result;
    }

    static (string Summary, FlowDirection? ClosedBy, double? FirstFinAtMs, double? ResetAtMs, bool ResetSeen)
        DescribeClose(DirectionState outbound, DirectionState inbound, Func<DateTime, double> ms)
    {
        // Keeps only the directions that sent an RST, earliest first; the FIN list below is built
        // the same way.
        var resets = new[]
            {
                (At: outbound.RstAt, By: FlowDirection.Outbound),
                (At: inbound.RstAt, By: FlowDirection.Inbound)
            }
            .Where(r => r.At is not null)
            .OrderBy(r => r.At)
            .ToList();

        var fins = new[]
            {
                (At: outbound.FinAt, By: FlowDirection.Outbound),
                (At: inbound.FinAt, By: FlowDirection.Inbound)
            }
            .Where(f => f.At is not null)
            .OrderBy(f => f.At)
            .ToList();

        static string Who(FlowDirection d) => d == FlowDirection.Outbound ? "client" : "server";

        var firstFinAtMs = fins.Count > 0 ? ms(fins[0].At!.Value) : (double?)null;

        // A reset outranks FINs: the earliest RST decides the summary and ClosedBy, and a FIN that
        // came before it is mentioned as context.
        if (resets.Count > 0)
        {
            var (rstAt, rstBy) = resets[0];
            var who = rstBy == FlowDirection.Outbound ? "client" : "server";

            var other = fins.Count > 0 && fins[0].At is { } f && rstAt is { } r && f < r
                ? " after " + Who(fins[0].By) + " FIN"
                : "";

            return ($"reset by {who} at +{ms(rstAt!.Value):F0} ms{other}", rstBy, firstFinAtMs, ms(rstAt.Value), true);
        }

        // Two FINs mean both sides closed, and the earlier one names the closing side.
        if (fins.Count == 2)
        {
            return ($"closed gracefully, {Who(fins[0].By)} first at +{ms(fins[0].At!.Value):F0} ms", fins[0].By, firstFinAtMs, null, false);
        }

        if (fins.Count == 1)
        {
            return ($"half-closed by {Who(fins[0].By)} at +{ms(fins[0].At!.Value):F0} ms (no FIN from the other side in the capture)", fins[0].By, firstFinAtMs, null, false);
        }

        // With no FIN or RST, ClosedBy and both offsets stay null.
        return ("still open at the end of the capture", null, null, null, false);
    }

    static void FillFindings(TcpFlowAnalysis analysis)
    {
        var findings = analysis.Findings;
        var outbound = analysis.Outbound;
        var inbound = analysis.Inbound;

        if (!analysis.HandshakeCaptured)
        {
            findings.Add("handshake not in the capture (connection started before recording or reused)");
        }

        // A handshake RTT above 250 ms is reported as high and one above 100 ms as noticeable; at
        // most one of the two is reported.
        if (analysis.HandshakeRttMs is { } rtt && rtt > 250)
        {
            findings.Add($"high network round trip: SYN→SYN/ACK {rtt:F0} ms");
        }
        else if (analysis.HandshakeRttMs is { } rttNormal && rttNormal > 100)
        {
            findings.Add($"noticeable network round trip: SYN→SYN/ACK {rttNormal:F0} ms");
        }

        if (outbound.Retransmissions > 0)
        {
            findings.Add($"{outbound.Retransmissions} retransmission(s) of client data ({outbound.RetransmittedBytes} bytes): loss toward the server");
        }

        if (inbound.Retransmissions > 0)
        {
            findings.Add($"{inbound.Retransmissions} retransmission(s) of server data ({inbound.RetransmittedBytes} bytes): loss on the return path");
        }

        if (inbound.MissingSegments > 0)
        {
            findings.Add($"{inbound.MissingSegments} gap(s) in server data (segments lost before reaching this host or reordered)");
        }

        // Duplicate acks are summed over both directions and reported only from three upward.
        if (outbound.DuplicateAcks + inbound.DuplicateAcks >= 3)
        {
            findings.Add($"{outbound.DuplicateAcks + inbound.DuplicateAcks} duplicate acks (loss recovery in progress)");
        }

        if (outbound.ZeroWindowEvents > 0)
        {
            findings.Add($"client advertised a zero window {outbound.ZeroWindowEvents} time(s): the application on this host was not reading fast enough");
        }

        if (inbound.ZeroWindowEvents > 0)
        {
            findings.Add($"server advertised a zero window {inbound.ZeroWindowEvents} time(s): the server stopped reading the request");
        }

        if (outbound.WindowFullEvents > 0)
        {
            findings.Add($"upload limited by the server receive window {outbound.WindowFullEvents} time(s)");
        }

        if (inbound.WindowFullEvents > 0)
        {
            findings.Add($"download limited by the client receive window {inbound.WindowFullEvents} time(s)");
        }

        if (analysis.ResetSeen)
        {
            findings.Add(analysis.CloseSummary);
        }

        // Reports server-side delay when the median data-ack time exceeds both 50 ms and three
        // times the handshake RTT. For example, a 20 ms handshake needs a median above 60 ms,
        // while a 10 ms handshake needs one above 50 ms.
        if (analysis.DataRtt.Samples > 0 && analysis.HandshakeRttMs is { } baseRtt &&
            analysis.DataRtt.MedianMs is { } median && median > Math.Max(50, baseRtt * 3))
        {
            findings.Add($"acks from the server take {median:F0} ms median vs {baseRtt:F0} ms at handshake: queuing or server-side delay");
        }

        if (outbound.KeepAlives + inbound.KeepAlives > 0)
        {
            findings.Add($"{outbound.KeepAlives + inbound.KeepAlives} TCP keep-alive(s)");
        }

        // Any retransmission, any gap in server data or a reset makes the verdict "degraded".
        // Other findings alone, including a missing handshake, give "ok with remarks", and no
        // findings give "healthy".
        analysis.Health = findings.Count == 0
            ? "healthy"
            : (outbound.Retransmissions + inbound.Retransmissions + inbound.MissingSegments > 0 ||
               analysis.ResetSeen)
                ? "degraded"
                : "ok with remarks";
    }

    // ----- state ---------------------------------------------------------------

    sealed class DirectionState
    {
        /// <summary>
        /// Per-direction working state that lives for one Analyze call; Stats is the counter object
        /// handed out in the result.
        /// </summary>
        public TcpDirectionStats Stats = null!;

        /// <summary>
        /// Set from the SYN or, after a mid-stream join, to the first sequence number minus one;
        /// ack and data handling skip their work while it is null.
        /// </summary>
        public uint? Isn;
        /// <summary>
        /// Relative offset of the next byte expected from this side; data, SYN and FIN each advance
        /// it.
        /// </summary>
        public uint NextSeqRel;
        public bool SeenData;
        public int WindowShift;
        public bool ScalingActive;
        /// <summary>
        /// Most recent window after scaling, read by the peer to detect segments that fill the
        /// window.
        /// </summary>
        public long LastWindowScaled;

        /// <summary>
        /// Last acknowledgment relative to the peer's ISN; HasLastAck tells an ack of 0 apart from
        /// no ack yet.
        /// </summary>
        public uint LastAckRel;
        public bool HasLastAck;

        /// <summary>
        /// Raw ack number and raw window of the previous pure ack, compared by the duplicate-ack
        /// test; the number is cleared after a data packet.
        /// </summary>
        public uint? LastPureAckNumber;
        public ushort LastPureAckWindow;
        public int DupAckRun;

        /// <summary>
        /// Start offset of the latest missing range and the time it was seen; an out-of-order fill
        /// within OutOfOrderWindowMs clears it.
        /// </summary>
        public uint? GapStartRel;
        public DateTime GapAt;

        public DateTime? FinAt;
        public DateTime? RstAt;
        public int FinFrame;
        public int RstFrame;
        public DateTime? LastRetransmissionAt;

        /// <summary>
        /// Sent segments awaiting acknowledgment, in send order; acks from the peer remove them,
        /// and MarkRetransmitted flags them.
        /// </summary>
        public readonly List<(DateTime SentAt, uint EndRel, bool Retransmitted)> Unacked = new();
    }
}
