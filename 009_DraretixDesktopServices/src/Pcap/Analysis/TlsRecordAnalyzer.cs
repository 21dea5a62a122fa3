/*
 * Turns the captured TCP packets of one connection into a TLS summary by rebuilding each direction
 * into one byte stream, splitting it into records and decoding the cleartext handshake messages.
 * Analyze runs Reassemble, ParseRecords and ParseHandshakeMessages once per direction. It then
 * uses the stream offsets and timestamps those steps keep to find the first application data
 * record on each side, split byte counts into handshake and data, and time the handshake. The
 * timeline and alert lists are created once by Analyze and filled by both direction passes before
 * being sorted and returned. Lookup switches turn wire codes into names, with a hex or numeric
 * fallback for unknown codes.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Draretix.Desktop.Services.Pcap.Analysis;

/// <summary>
/// TLS observer that works from the captured TCP segments: it reassembles each direction, walks the record layer and
/// decodes the cleartext handshake messages (ClientHello / ServerHello / Certificate and the other pre-1.3 messages).
/// For TLS 1.3 the handshake after the ServerHello is encrypted, so the analysis stops at the outer records.
/// </summary>
public sealed class TlsRecordAnalyzer
{
    /// <summary>ServerHello.random of a HelloRetryRequest (RFC 8446 section 4.1.3): SHA-256("HelloRetryRequest").</summary>
    private static readonly byte[] HelloRetryRequestRandom =
        Convert.FromHexString("CF21AD74E59A6111BE1D8C021E65B891C2A211167ABB8C5E079E09E2C8A8339C");

    /// <summary>
    /// Every time in the result is in milliseconds since first. The client endpoint decides which
    /// packets are outbound. keyLogAvailable is only copied into the result and does not change the
    /// parsing.
    /// </summary>
    public TlsAnalysis Analyze(IReadOnlyList<TcpPacket> packets, IPEndPoint client, DateTime first,
        bool keyLogAvailable)
    {
        // Offset from the capture start, rounded to microsecond precision; a packet 12.3456 ms
        // after first gives 12.346.
        double Ms(DateTime t) => Math.Round((t - first).TotalMilliseconds, 3);

        // Both directions are rebuilt independently, so a gap in one stream does not cut the other
        // short.
        var outbound = Reassemble(packets, client, outbound: true);
        var inbound = Reassemble(packets, client, outbound: false);

        var clientRecords = ParseRecords(outbound, FlowDirection.Outbound);
        var serverRecords = ParseRecords(inbound, FlowDirection.Inbound);

        // Only the type of the first client record is checked, not that it holds a ClientHello;
        // any other first record type, or an empty client stream, gives an undetected result with
        // no timeline.
        if (clientRecords.Count == 0 || clientRecords[0].Type != TlsRecordType.Handshake)
            return new TlsAnalysis
            {
                Detected = false,
                Note = "no TLS ClientHello at the start of the client stream (plain HTTP, or handshake not captured)",
                KeyLogAvailable = keyLogAvailable
            };

        var timeline = new List<TlsHandshakeEvent>();
        var findings = new List<string>();
        var alerts = new List<string>();

        // Both calls write into the same timeline and alerts lists, so events of both directions
        // end up mixed and are sorted further down.
        var clientHello = ParseHandshakeMessages(outbound, clientRecords, FlowDirection.Outbound, timeline, alerts, Ms, out var certificate);
        // Passing the same out variable again overwrites what the client pass found, so the
        // reported certificate is always the one from the inbound stream.
        var serverHello = ParseHandshakeMessages(inbound, serverRecords, FlowDirection.Inbound, timeline, alerts, Ms, out certificate);
        // Resumption by session id: the server echoing a non-empty client session id means the
        // abbreviated handshake. ParseServerHello leaves SessionId empty when a supported_versions
        // extension was present, so this branch does not fire for TLS 1.3.
        if (clientHello != null && serverHello != null && serverHello.SessionId.Length > 0
            && serverHello.SessionId.AsSpan().SequenceEqual(clientHello.SessionId))
            serverHello.Resumed = true;

        var clientHelloMs = clientHello?.AtMs;
        var serverHelloMs = serverHello?.AtMs;
        // Prefers the server's choice (supported_versions or its legacy version) and falls back to
        // the client's legacy_version when no ServerHello was captured.
        var negotiatedVersion = serverHello?.NegotiatedVersion ?? clientHello?.LegacyVersion;
        // String comparison against the VersionName output, so this must match the text
        // VersionName returns for 0x0304.
        var tls13 = negotiatedVersion == "TLS 1.3";

        // application data records of the client that come after its Change Cipher Spec (or after the first record)
        var clientCcsIndex = clientRecords.FindIndex(r => r.Type == TlsRecordType.ChangeCipherSpec);
        // The index must be strictly past the Change Cipher Spec index, or past index 0 when there
        // is none, so the first client record never counts as application data.
        var clientApp = clientRecords.Where((r, i) => r.Type == TlsRecordType.ApplicationData
                                                      && i > (clientCcsIndex < 0 ? 0 : clientCcsIndex)).ToList();

        TlsRecord? firstClientAppData;
        // After a HelloRetryRequest, the client sends a second ClientHello as a handshake record,
        // so the first application data record is still its encrypted Finished.
        if (tls13)
        {
            // TLS 1.3: the client's encrypted Finished travels in the first application data record, skip it
            firstClientAppData = clientApp.Skip(1).FirstOrDefault() ?? clientApp.FirstOrDefault();
        }
        else
        {
            // Before TLS 1.3 the Finished travels in a Handshake record after Change Cipher Spec,
            // so the first application data record already carries application bytes.
            firstClientAppData = clientApp.FirstOrDefault();
        }

        // Stays null in TLS 1.3 when no client application data was found, because the server's
        // earlier application data records then hold only its encrypted handshake.
        TlsRecord? firstServerAppData = null;
        // Matching by time rather than by order keeps server records sent before the client
        // finished, such as its encrypted TLS 1.3 flight, out of the first response.
        if (firstClientAppData != null)
        {
            // bound the server records to those observed after the client handshake was considered complete
            firstServerAppData = serverRecords.FirstOrDefault(r =>
                r.Type == TlsRecordType.ApplicationData && r.At >= firstClientAppData.At);
        }
        else if (!tls13)
        {
            // Without client data the first server application data record of any time is taken,
            // which suits pre-1.3 handshakes where server application data only follows its
            // Finished.
            firstServerAppData = serverRecords.FirstOrDefault(r => r.Type == TlsRecordType.ApplicationData);
        }

        // Handshake byte counts stay int, while application data can grow over a long capture and
        // uses long.
        var clientHandshakeBytes = 0;
        var serverHandshakeBytes = 0;
        long clientAppDataBytes = 0;
        long serverAppDataBytes = 0;

        foreach (var record in clientRecords)
        {
            // The 5-byte record header is added to the body length, so a record announcing 512
            // bytes counts as 517 on the wire.
            var size = record.Length + 5;
            // Offsets are stream positions, so every record from the first application data record
            // on counts as data, alerts included; everything before it counts as handshake.
            if (firstClientAppData != null && record.Offset >= firstClientAppData.Offset)
                clientAppDataBytes += size;
            else
                clientHandshakeBytes += size;
        }

        // Same split for the server side; with no first server data record, every server record
        // counts as handshake.
        foreach (var record in serverRecords)
        {
            var size = record.Length + 5;
            if (firstServerAppData != null && record.Offset >= firstServerAppData.Offset)
                serverAppDataBytes += size;
            else
                serverHandshakeBytes += size;
        }

        if (firstClientAppData != null)
        {
            // These two events come from record timing, not from decoded messages, so they are
            // appended here and not in ParseHandshakeMessages.
            timeline.Add(new TlsHandshakeEvent
            {
                Name = "ClientAppData",
                Direction = FlowDirection.Outbound,
                AtMs = Ms(firstClientAppData.At),
                Bytes = firstClientAppData.Length + 5,
                Detail = "first application data record from the client (handshake done)"
            });
        }

        if (firstServerAppData != null)
        {
            timeline.Add(new TlsHandshakeEvent
            {
                Name = "ServerAppData",
                Direction = FlowDirection.Inbound,
                AtMs = Ms(firstServerAppData.At),
                Bytes = firstServerAppData.Length + 5,
                Detail = "first application data record from the server"
            });
        }

        // Client and server events were appended per direction, so sorting by time interleaves
        // them into one chronological sequence.
        timeline.Sort((a, b) => a.AtMs.CompareTo(b.AtMs));

        // findings
        if (serverHello == null)
            findings.Add("no ServerHello captured: the handshake did not complete in this capture");
        // Taken from the last ServerHello decoded in the inbound stream, since
        // ParseHandshakeMessages keeps only the last Hello of a direction.
        if (serverHello is { HelloRetryRequest: true })
            findings.Add("server sent HelloRetryRequest (key share mismatch): one extra round trip");
        if (serverHello is { Resumed: true })
            findings.Add("session resumed (PSK / session id): abbreviated handshake");

        if (clientHello is { EarlyDataOffered: true })
            findings.Add("client offered 0-RTT early data");

        // Compares the names produced by VersionName; unknown versions show up as hex strings and
        // match neither label.
        if (negotiatedVersion is "TLS 1.0" or "TLS 1.1")
            findings.Add($"legacy protocol negotiated: {negotiatedVersion}");

        // The threshold applies to the summed certificate sizes without their 3-byte length
        // prefixes.
        if (certificate is { Bytes: > 6000 })
            findings.Add($"large certificate chain: {certificate.Bytes} bytes in {certificate.Count} certificate(s)");

        // Both values are already relative milliseconds, so their difference is the
        // ClientHello-to-ServerHello delay; 10.0 and 325.5 give a 316 ms finding.
        if (serverHelloMs != null && clientHelloMs != null && serverHelloMs - clientHelloMs > 300)
            findings.Add($"ServerHello took {serverHelloMs - clientHelloMs:F0} ms after ClientHello");

        if (alerts.Count > 0)
            findings.Add("TLS alert(s): " + string.Join("; ", alerts));

        // A gap stops reassembly for that direction, so every count and event after it is missing
        // rather than wrong.
        if (outbound.Gap || inbound.Gap)
            findings.Add("some TCP data was missing from the capture; TLS parsing stopped at the first gap");

        // Missing Hellos yield empty lists, zero counts or nulls rather than failing, so a capture
        // holding only the ClientHello still produces a detected result.
        return new TlsAnalysis
        {
            Detected = true,
            ServerName = clientHello?.ServerName,
            OfferedAlpn = clientHello?.Alpn ?? new List<string>(),
            SelectedAlpn = serverHello?.SelectedAlpn,
            OfferedVersions = clientHello?.SupportedVersions ?? new List<string>(),
            NegotiatedVersion = negotiatedVersion,
            OfferedCipherSuiteCount = clientHello?.CipherSuiteCount ?? 0,
            SelectedCipherSuite = serverHello?.CipherSuite,
            OfferedGroups = clientHello?.SupportedGroups ?? new List<string>(),
            KeyShareGroups = clientHello?.KeyShareGroups ?? new List<string>(),
            SelectedGroup = serverHello?.KeyShareGroup,
            PskOffered = clientHello?.PskOffered ?? false,
            Resumed = serverHello?.Resumed ?? false,
            EarlyDataOffered = clientHello?.EarlyDataOffered ?? false,
            HelloRetryRequest = serverHello?.HelloRetryRequest ?? false,
            CertificateCount = certificate?.Count,
            CertificateBytes = certificate?.Bytes,
            ClientHelloAtMs = clientHelloMs,
            ServerHelloAtMs = serverHelloMs,
            ServerHelloRttMs = clientHelloMs != null && serverHelloMs != null
                ? Math.Round(serverHelloMs.Value - clientHelloMs.Value, 3) : null,
            HandshakeDurationMs = clientHelloMs != null && firstClientAppData != null
                ? Math.Round(Ms(firstClientAppData.At) - clientHelloMs.Value, 3) : null,
            FirstClientAppDataAtMs = firstClientAppData == null ? null : Ms(firstClientAppData.At),
            FirstServerAppDataAtMs = firstServerAppData == null ? null : Ms(firstServerAppData.At),
            FirstResponseByteMs = firstClientAppData != null && firstServerAppData != null
                ? Math.Round((firstServerAppData.At - firstClientAppData.At).TotalMilliseconds, 3) : null,
            ClientHandshakeBytes = clientHandshakeBytes,
            ServerHandshakeBytes = serverHandshakeBytes,
            ClientAppDataBytes = clientAppDataBytes,
            ServerAppDataBytes = serverAppDataBytes,
            ClientRecords = clientRecords.Count,
            ServerRecords = serverRecords.Count,
            Timeline = timeline,
            Alerts = alerts,
            KeyLogAvailable = keyLogAvailable,
            Findings = findings
        };
    }

    /// <summary>
    /// Rebuilds the byte stream of one direction from its segments, in sequence order, up to the first hole.
    /// </summary>
    private static Reassembled Reassemble(IReadOnlyList<TcpPacket> packets, IPEndPoint client, bool outbound)
    {
        // Becomes the sequence number of the first payload byte; every chunk is stored relative to
        // it so the stream starts at offset 0.
        uint? initialSequence = null;
        var chunks = new List<(uint RelativeSeq, DateTime At, ReadOnlyMemory<byte> Data)>();

        foreach (var packet in packets)
        {
            // Keeps only the packets whose IsFrom result matches the requested direction, so one
            // method serves both streams.
            if (TcpFlowAnalyzer.IsFrom(packet, client) != outbound)
                continue;

            if (packet.Has(TcpFlags.Syn))
            {
                // A SYN consumes one sequence number, so data starts at the initial sequence plus
                // one. A later SYN replaces the base set by payload seen before it.
                initialSequence = packet.SequenceNumber + 1;
            }
            else if (packet.PayloadLength != 0)
            {
                // Without a captured SYN, the first payload packet seen defines the base.
                initialSequence ??= packet.SequenceNumber;
                // Unsigned subtraction wraps modulo 2^32, so a stream that crosses the sequence
                // wrap still gets small offsets: a base of 4294967290 and a packet at 10 gives 16.
                chunks.Add((packet.SequenceNumber - initialSequence.Value, packet.TimestampUtc, packet.Payload));
            }
        }

        var result = new Reassembled();

        if (chunks.Count == 0)
            return result;

        // Ordering by the sign of the wrapped difference is a serial-number comparison; relative
        // offsets 5 and 3 give (int)2, so 3 sorts first.
        chunks.Sort((a, b) => ((int)(a.RelativeSeq - b.RelativeSeq)).CompareTo(0));

        using var output = new MemoryStream();
        // The relative offset of the next byte the stream still needs.
        uint next = 0;

        foreach (var chunk in chunks)
        {
            var data = chunk.Data;

            // A positive wrapped distance means bytes between next and this chunk are missing;
            // with next at 1000 and a chunk at 1460, the stream stops at 1000 and Gap is set.
            if ((int)(chunk.RelativeSeq - next) > 0)
            {
                result.Gap = true;
                break;
            }

            // How many leading bytes of this chunk are already written, as in retransmissions. If
            // it covers the whole chunk the duplicate is skipped; with next at 1000 and a
            // 1000-byte chunk at 500, only bytes 1000 to 1499 are written.
            var overlap = (int)(next - chunk.RelativeSeq);
            if (overlap < data.Length)
            {
                if (overlap > 0)
                    data = data.Slice(overlap);

                // Records where this segment's first new byte lands in the output and when it
                // arrived; TimeAt uses these marks to time records.
                result.Marks.Add(((int)output.Length, chunk.At));
                output.Write(data.Span);
                // Computed from the untrimmed chunk length, because the chunk's end, not the
                // written slice, sets the next expected offset.
                next = chunk.RelativeSeq + (uint)chunk.Data.Length;
            }
        }

        result.Bytes = output.ToArray();
        return result;
    }

    /// <summary>Walks the record layer of a reassembled direction from the first byte on.</summary>
    private static List<TlsRecord> ParseRecords(Reassembled stream, FlowDirection direction)
    {
        var result = new List<TlsRecord>();
        // Parsing starts at offset 0, so the stream must begin on a record boundary; a capture
        // that starts mid-record yields no records.
        var bytes = stream.Bytes.AsSpan();
        var offset = 0;

        // Each iteration needs the full 5-byte header: content type, two version bytes and a
        // two-byte body length.
        while (offset + 5 <= bytes.Length)
        {
            var type = bytes[offset];
            var versionMajor = bytes[offset + 1];
            var length = BinaryPrimitives.ReadUInt16BigEndian(bytes.Slice(offset + 3, 2));

            // Sanity checks on the header: a content type outside 20 to 24, a major version other
            // than 3, or a length above 16384 + 2048 ends the walk.
            if (type is < TlsRecordType.ChangeCipherSpec or > TlsRecordType.Heartbeat
                || versionMajor != 0x03 || length > 18432)
                break; // not TLS any more: lock-in lost, stop here

            // The record is added before the length check, so the last record may be truncated;
            // later code limits reads with the bytes actually present.
            result.Add(new TlsRecord(direction, type, offset, length, stream.TimeAt(offset)));

            // A record running past the end of the data ends the walk, since no header can follow
            // it.
            if (offset + 5 + length > bytes.Length)
                break;
            offset += 5 + length;
        }

        return result;
    }

    /// <summary>
    /// Decodes the cleartext handshake messages of a direction: the handshake records can carry several messages
    /// back to back, and a message can span several records (a 4 KB certificate chain often does).
    /// </summary>
    private static HelloInfo? ParseHandshakeMessages(
        Reassembled stream,
        List<TlsRecord> records,
        FlowDirection direction,
        List<TlsHandshakeEvent> timeline,
        List<string> alerts,
        Func<DateTime, double> ms,
        out CertificateInfo? certificate)
    {
        // Stays null unless a Certificate message is decoded; a later one replaces an earlier one.
        certificate = null;
        HelloInfo? hello = null;

        // Collects handshake bytes across records so messages split over several records can be
        // rebuilt, and holds back an incomplete tail until more arrives.
        var buffer = new MemoryStream();
        // Time of the record where the buffered bytes began, used for a message that started in an
        // earlier record.
        var bufferStart = DateTime.MinValue;
        // Once Change Cipher Spec is seen, later Handshake and Alert records are treated as
        // encrypted and not decoded.
        var afterCcs = false;
        var bytes = stream.Bytes;

        foreach (var record in records)
        {
            // Bytes of this record's body present in the stream; a truncated final record still
            // contributes what was captured.
            var available = Math.Min(record.Length, bytes.Length - record.Offset - 5);
            // A record with no captured body bytes ends the pass, since every record after it
            // would lie further out.
            if (available <= 0)
                break;

            switch (record.Type)
            {
                case TlsRecordType.ChangeCipherSpec:
                    afterCcs = true;
                    timeline.Add(new TlsHandshakeEvent
                    {
                        Name = "ChangeCipherSpec",
                        Direction = direction,
                        AtMs = ms(record.At),
                        Bytes = record.Length + 5
                    });
                    break;

                // An alert body is level then description; it is only readable before Change
                // Cipher Spec.
                case TlsRecordType.Alert:
                    if (!afterCcs && available >= 2)
                    {
                        // Level byte 2 is fatal; any other value is reported as a warning.
                        var level = bytes[record.Offset + 5] == 2 ? "fatal" : "warning";
                        var description = AlertName(bytes[record.Offset + 6]);
                        alerts.Add($"{level} {description} from {(direction == FlowDirection.Outbound ? "client" : "server")} at +{ms(record.At):F0} ms");
                        timeline.Add(new TlsHandshakeEvent
                        {
                            Name = "Alert",
                            Direction = direction,
                            AtMs = ms(record.At),
                            Bytes = record.Length + 5,
                            Detail = $"{level} {description}"
                        });
                    }
                    else
                    {
                        // After Change Cipher Spec the alert body is encrypted, so only its size
                        // and time are recorded.
                        timeline.Add(new TlsHandshakeEvent
                        {
                            Name = "EncryptedAlert",
                            Direction = direction,
                            AtMs = ms(record.At),
                            Bytes = record.Length + 5,
                            Detail = "likely close_notify"
                        });
                    }

                    break;

                case TlsRecordType.Handshake:
                    // Handshake records after Change Cipher Spec, such as the pre-1.3 Finished,
                    // are encrypted and only logged.
                    if (afterCcs)
                    {
                        timeline.Add(new TlsHandshakeEvent
                        {
                            Name = "EncryptedHandshake",
                            Direction = direction,
                            AtMs = ms(record.At),
                            Bytes = record.Length + 5
                        });
                        break;
                    }

                    // Only the first record feeding an empty buffer sets the start time, so a
                    // message split over records keeps the time of its first part.
                    if (buffer.Length == 0)
                        bufferStart = record.At;
                    // Writes only the captured part of the body; a truncated record leaves an
                    // incomplete message that the loop below does not decode.
                    buffer.Write(bytes, record.Offset + 5, available);

                    {
                        // Reads the MemoryStream's own array without copying, limited to the bytes
                        // written so far.
                        var span = buffer.GetBuffer().AsSpan(0, (int)buffer.Length);
                        var position = 0;

                        // Each message has a 4-byte header: one type byte and a 24-bit big-endian
                        // length.
                        while (span.Length - position >= 4)
                        {
                            var messageType = span[position];
                            // 24-bit length: bytes 00 01 2C give 300.
                            var messageLength = (span[position + 1] << 16) | (span[position + 2] << 8)
                                                                           | span[position + 3];
                            // An incomplete message stays in the buffer and is retried when the
                            // next Handshake record is appended.
                            if (span.Length - position - 4 < messageLength)
                                break; // wait for more records

                            var body = span.Slice(position + 4, messageLength);
                            // Only the message at the start of the buffer can have begun in an
                            // earlier record; the others are given this record's time.
                            var atOfMessage = position == 0 ? bufferStart : record.At;

                            switch (messageType)
                            {
                                case TlsHandshakeType.HelloVerifyRequest:
                                    break;
                                case TlsHandshakeType.CertificateVerify:
                                    break;

                                case TlsHandshakeType.ClientHello:
                                    // Each Hello replaces the previous one, so after a
                                    // HelloRetryRequest the second ClientHello or ServerHello is
                                    // what the method returns.
                                    hello = ParseClientHello(body);
                                    hello.AtMs = ms(atOfMessage);
                                    timeline.Add(new TlsHandshakeEvent
                                    {
                                        Name = "ClientHello",
                                        Direction = direction,
                                        AtMs = hello.AtMs,
                                        Bytes = messageLength + 4,
                                        Detail = $"sni={hello.ServerName ?? "-"} alpn=[{string.Join(",", hello.Alpn)}] "
                                                 + $"versions=[{string.Join(",", hello.SupportedVersions)}] "
                                                 + $"suites={hello.CipherSuiteCount} keyShare=[{string.Join(",", hello.KeyShareGroups)}]"
                                                 + (hello.PskOffered ? " psk" : "")
                                                 + (hello.EarlyDataOffered ? " early_data" : "")
                                    });
                                    break;

                                case TlsHandshakeType.ServerHello:
                                    // Parsing fills HelloRetryRequest and Resumed, which choose
                                    // this event's name and detail.
                                    hello = ParseServerHello(body);
                                    hello.AtMs = ms(atOfMessage);
                                    timeline.Add(new TlsHandshakeEvent
                                    {
                                        Name = hello.HelloRetryRequest ? "HelloRetryRequest" : "ServerHello",
                                        Direction = direction,
                                        AtMs = hello.AtMs,
                                        Bytes = messageLength + 4,
                                        Detail = $"version={hello.NegotiatedVersion} suite={hello.CipherSuite} group={hello.KeyShareGroup ?? "-"}"
                                                 + (hello.SelectedAlpn != null ? $" alpn={hello.SelectedAlpn}" : "")
                                                 + (hello.Resumed ? " resumed" : "")
                                    });
                                    break;

                                case TlsHandshakeType.Certificate:
                                    // Counts and sizes the certificates in the message body; its
                                    // Bytes excludes the per-certificate length prefixes.
                                    certificate = ParseCertificate(body);
                                    timeline.Add(new TlsHandshakeEvent
                                    {
                                        Name = "Certificate",
                                        Direction = direction,
                                        AtMs = ms(atOfMessage),
                                        Bytes = messageLength + 4,
                                        Detail = $"{certificate.Count} certificate(s), {certificate.Bytes} bytes"
                                    });
                                    break;

                                case TlsHandshakeType.ServerKeyExchange:
                                    timeline.Add(new TlsHandshakeEvent
                                    {
                                        Name = "ServerKeyExchange",
                                        Direction = direction,
                                        AtMs = ms(atOfMessage),
                                        Bytes = messageLength + 4
                                    });
                                    break;

                                case TlsHandshakeType.ServerHelloDone:
                                    timeline.Add(new TlsHandshakeEvent
                                    {
                                        Name = "ServerHelloDone",
                                        Direction = direction,
                                        AtMs = ms(atOfMessage),
                                        Bytes = messageLength + 4
                                    });
                                    break;

                                case TlsHandshakeType.ClientKeyExchange:
                                    timeline.Add(new TlsHandshakeEvent
                                    {
                                        Name = "ClientKeyExchange",
                                        Direction = direction,
                                        AtMs = ms(atOfMessage),
                                        Bytes = messageLength + 4
                                    });
                                    break;

                                case TlsHandshakeType.NewSessionTicket:
                                    timeline.Add(new TlsHandshakeEvent
                                    {
                                        Name = "NewSessionTicket",
                                        Direction = direction,
                                        AtMs = ms(atOfMessage),
                                        Bytes = messageLength + 4
                                    });
                                    break;

                                case TlsHandshakeType.CertificateRequest:
                                    timeline.Add(new TlsHandshakeEvent
                                    {
                                        Name = "CertificateRequest",
                                        Direction = direction,
                                        AtMs = ms(atOfMessage),
                                        Bytes = messageLength + 4,
                                        Detail = "server asks for a client certificate"
                                    });
                                    break;
                            }

                            // Moves to the header of the next message packed into the same buffer.
                            position += 4 + messageLength;
                        }

                        // Drops the decoded messages and keeps only the incomplete tail for the
                        // next record.
                        if (position > 0)
                        {
                            // The tail is copied out first, because span points into the buffer's
                            // array that SetLength and Write reuse.
                            var remaining = span.Slice(position).ToArray();
                            buffer.SetLength(0);
                            buffer.Write(remaining);
                            // The remaining partial message began in this record, so its time is
                            // this record's time.
                            bufferStart = record.At;
                        }
                    }

                    break;
            }
        }

        // Null when the direction held no decodable ClientHello or ServerHello.
        return hello;
    }

    /// <summary>
    /// Reads the fields in wire order (version, 32-byte random, session id, cipher suites,
    /// compression methods, extensions), returning what was filled so far as soon as the body runs
    /// short.
    /// </summary>
    private static HelloInfo ParseClientHello(ReadOnlySpan<byte> body)
    {
        var info = new HelloInfo();
        var offset = 0;

        // Needs at least the 2-byte version and the 32-byte random.
        if (body.Length < 34)
            return info;

        info.LegacyVersion = VersionName(BinaryPrimitives.ReadUInt16BigEndian(body.Slice(0, 2)));
        offset = 2 + 32; // version + random
        var sessionIdLength = body[offset++];
        // The session id is clamped to the bytes present; ServerHello compares it with its echoed
        // id to detect resumption.
        info.SessionId = body.Slice(offset, Math.Min(sessionIdLength, body.Length - offset)).ToArray();
        offset += sessionIdLength;

        if (offset + 2 > body.Length)
            return info;
        var cipherSuitesLength = BinaryPrimitives.ReadUInt16BigEndian(body.Slice(offset, 2));
        offset += 2;
        var counted = 0;
        // Each suite is 2 bytes; a 32-byte list holds 16 suites, and the count excludes GREASE
        // values.
        for (var i = 0; i + 1 < cipherSuitesLength && offset + i + 1 < body.Length; i += 2)
        {
            var suite = BinaryPrimitives.ReadUInt16BigEndian(body.Slice(offset + i, 2));
            if (!IsGrease(suite))
                counted++;
        }
        info.CipherSuiteCount = counted;
        // Skips the whole suite list by its declared length, even where fewer bytes were read.
        offset += cipherSuitesLength;

        if (offset >= body.Length)
            return info;
        // One count byte, then one byte per compression method, all skipped.
        var compressionCount = body[offset++];
        offset += compressionCount;

        if (offset + 2 > body.Length)
            return info;
        var extensionsLength = BinaryPrimitives.ReadUInt16BigEndian(body.Slice(offset, 2));
        offset += 2;
        // The extension area is clamped to the body, so a declared length that is too large cannot
        // read past the message.
        var end = Math.Min(body.Length, offset + extensionsLength);

        // Each extension has a 2-byte type and a 2-byte length; one that runs past the area ends
        // the loop.
        while (offset + 4 <= end)
        {
            var type = BinaryPrimitives.ReadUInt16BigEndian(body.Slice(offset, 2));
            var length = BinaryPrimitives.ReadUInt16BigEndian(body.Slice(offset + 2, 2));
            offset += 4;
            if (offset + length > end)
                break;
            var data = body.Slice(offset, length);

            switch (type)
            {
                // Only the first name in the list is read, and its name type byte is not checked.
                case TlsExtensionType.ServerName when data.Length >= 5:
                {
                    // ServerNameList: length(2) + type(1)=host_name + name length(2) + name
                    var nameLength = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(3, 2));
                    if (5 + nameLength <= data.Length)
                        info.ServerName = Encoding.ASCII.GetString(data.Slice(5, nameLength));
                    break;
                }
                // A 2-byte list length, then names each prefixed by a one-byte length, read until
                // the extension data ends.
                case TlsExtensionType.ApplicationLayerProtocolNegotiation when data.Length >= 2:
                {
                    var listOffset = 2;
                    while (listOffset < data.Length)
                    {
                        var protocolLength = data[listOffset++];
                        if (listOffset + protocolLength > data.Length)
                            break;
                        info.Alpn.Add(Encoding.ASCII.GetString(data.Slice(listOffset, protocolLength)));
                        listOffset += protocolLength;
                    }

                    break;
                }
                // In a ClientHello this is a one-byte list length followed by 2-byte versions;
                // data 04 03 04 03 03 gives TLS 1.3 and TLS 1.2.
                case TlsExtensionType.SupportedVersions when data.Length >= 1:
                {
                    var listLength = data[0];
                    for (var i = 1; i + 1 < Math.Min(data.Length, 1 + listLength); i += 2)
                    {
                        var version = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(i, 2));
                        if (!IsGrease(version))
                            info.SupportedVersions.Add(VersionName(version));
                    }

                    break;
                }
                // The 2-byte list length is skipped and 2-byte group codes are read to the end of
                // the data.
                case TlsExtensionType.SupportedGroups when data.Length >= 2:
                {
                    for (var i = 2; i + 1 < data.Length; i += 2)
                    {
                        var group = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(i, 2));
                        if (!IsGrease(group))
                            info.SupportedGroups.Add(GroupName(group));
                    }

                    break;
                }
                // Each entry is group (2), key length (2), then the key; the label notes the key
                // size, as in x25519(32B).
                case TlsExtensionType.KeyShare when data.Length >= 2:
                {
                    // group and key size of each offered share
                    var listOffset = 2;
                    while (listOffset + 4 <= data.Length)
                    {
                        var group = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(listOffset, 2));
                        var share = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(listOffset + 2, 2));
                        if (!IsGrease(group))
                            info.KeyShareGroups.Add($"{GroupName(group)}({share}B)");
                        // Jumps over the key bytes to the next entry.
                        listOffset += 4 + share;
                    }

                    break;
                }
                // Only the presence of these extensions is recorded, not their contents.
                case TlsExtensionType.PreSharedKey:
                    info.PskOffered = true;
                    break;
                case TlsExtensionType.EarlyData:
                    info.EarlyDataOffered = true;
                    break;
            }

            // Advances by the declared length, so extensions without a case are skipped whole.
            offset += length;
        }

        return info;
    }

    /// <summary>
    /// Reads version, random, session id, suite and compression, then extensions. A missing
    /// supported_versions extension leaves the legacy version as negotiated.
    /// </summary>
    private static HelloInfo ParseServerHello(ReadOnlySpan<byte> body)
    {
        var info = new HelloInfo();

        // 38 bytes covers version (2), random (32), session id length (1), suite (2) and
        // compression (1) with an empty session id.
        if (body.Length < 38)
            return info;

        info.LegacyVersion = VersionName(BinaryPrimitives.ReadUInt16BigEndian(body.Slice(0, 2)));
        // Kept as negotiated unless a supported_versions extension overrides it below.
        info.NegotiatedVersion = info.LegacyVersion;

        // a HelloRetryRequest is a ServerHello whose random is a fixed value (RFC 8446 section 4.1.3)
        info.HelloRetryRequest = body.Slice(2, 32).SequenceEqual(HelloRetryRequestRandom);

        var offset = 2 + 32;
        var sessionIdLength = body[offset++];
        var sessionId = body.Slice(offset, Math.Min(sessionIdLength, body.Length - offset));
        offset += sessionIdLength;

        // Needs the 2-byte suite and the 1-byte compression method.
        if (offset + 3 > body.Length)
            return info;

        info.CipherSuite = CipherSuiteName(BinaryPrimitives.ReadUInt16BigEndian(body.Slice(offset, 2)));
        offset += 3; // suite + compression

        if (offset + 2 > body.Length)
            return info;
        var extensionsLength = BinaryPrimitives.ReadUInt16BigEndian(body.Slice(offset, 2));
        offset += 2;
        var end = Math.Min(body.Length, offset + extensionsLength);
        var sawVersionExtension = false;

        while (offset + 4 <= end)
        {
            var type = BinaryPrimitives.ReadUInt16BigEndian(body.Slice(offset, 2));
            var length = BinaryPrimitives.ReadUInt16BigEndian(body.Slice(offset + 2, 2));
            offset += 4;
            if (offset + length > end)
                break;
            var data = body.Slice(offset, length);

            switch (type)
            {
                case TlsExtensionType.SupportedVersions when data.Length >= 2:
                    // A ServerHello carries a single selected version here, with no list length.
                    info.NegotiatedVersion = VersionName(BinaryPrimitives.ReadUInt16BigEndian(data.Slice(0, 2)));
                    sawVersionExtension = true;
                    break;
                case TlsExtensionType.KeyShare when data.Length >= 2:
                    // The server key_share begins with the chosen group; a HelloRetryRequest holds
                    // only that group, so both forms are read the same way.
                    info.KeyShareGroup = GroupName(BinaryPrimitives.ReadUInt16BigEndian(data.Slice(0, 2)));
                    break;
                case TlsExtensionType.PreSharedKey:
                    info.Resumed = true;
                    break;
                // A 2-byte list length, a one-byte name length, then the single protocol the
                // server chose.
                case TlsExtensionType.ApplicationLayerProtocolNegotiation when data.Length >= 3:
                {
                    var nameLength = data[2];
                    if (3 + nameLength <= data.Length)
                        info.SelectedAlpn = Encoding.ASCII.GetString(data.Slice(3, nameLength));
                    break;
                }
            }

            offset += length;
        }

        // With supported_versions (TLS 1.3) the server echoes the client's legacy session id on
        // every handshake, so the id is kept only without that extension, where an echo means
        // resumption.
        if (!sawVersionExtension && sessionId.Length > 0)
            info.SessionId = sessionId.ToArray();

        return info;
    }

    /// <summary>
    /// Reads the pre-1.3 layout: a 3-byte list length, then each certificate with its own 3-byte
    /// length prefix.
    /// </summary>
    private static CertificateInfo ParseCertificate(ReadOnlySpan<byte> body)
    {
        var info = new CertificateInfo();

        if (body.Length < 3)
            return info;

        var listLength = (body[0] << 16) | (body[1] << 8) | body[2];
        var offset = 3;
        // Clamped to the body so a certificate list longer than the captured message stops at its
        // end.
        var end = Math.Min(body.Length, 3 + listLength);

        while (offset + 3 <= end)
        {
            var certificateLength = (body[offset] << 16) | (body[offset + 1] << 8) | body[offset + 2];
            info.Count++;
            info.Bytes += certificateLength;
            offset += 3 + certificateLength;
        }

        return info;
    }

    /// <summary>
    /// GREASE values have both bytes equal with low nibble A: 0x1A1A passes, while 0x0A1A fails
    /// because its two bytes differ.
    /// </summary>
    private static bool IsGrease(ushort value) => (value & 0x0F0F) == 0x0A0A && (value >> 8) == (value & 0xFF);

    /// <summary>
    /// Unknown versions are shown as hex, such as 0x7F1C, so they never equal the names tested in
    /// Analyze.
    /// </summary>
    private static string VersionName(ushort version) => version switch
    {
        0x0304 => "TLS 1.3",
        0x0303 => "TLS 1.2",
        0x0302 => "TLS 1.1",
        0x0301 => "TLS 1.0",
        0x0300 => "SSL 3.0",
        _ => $"0x{version:X4}"
    };

    /// <summary>
    /// Unknown groups are shown as group_0x plus four hex digits.
    /// </summary>
    private static string GroupName(ushort group) => group switch
    {
        0x0017 => "secp256r1",
        0x0018 => "secp384r1",
        0x0019 => "secp521r1",
        0x001D => "x25519",
        0x001E => "x448",
        0x0100 => "ffdhe2048",
        0x0101 => "ffdhe3072",
        0x0102 => "ffdhe4096",
        0x11EC => "X25519MLKEM768",
        0x11EB => "SecP256r1MLKEM768",
        0x6399 => "X25519Kyber768Draft00",
        _ => $"group_0x{group:X4}"
    };

    /// <summary>
    /// Unknown suites are shown as suite_0x plus four hex digits.
    /// </summary>
    private static string CipherSuiteName(ushort suite) => suite switch
    {
        0x1301 => "TLS_AES_128_GCM_SHA256",
        0x1302 => "TLS_AES_256_GCM_SHA384",
        0x1303 => "TLS_CHACHA20_POLY1305_SHA256",
        0x1304 => "TLS_AES_128_CCM_SHA256",
        0xC02B => "TLS_ECDHE_ECDSA_WITH_AES_128_GCM_SHA256",
        0xC02C => "TLS_ECDHE_ECDSA_WITH_AES_256_GCM_SHA384",
        0xC02F => "TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256",
        0xC030 => "TLS_ECDHE_RSA_WITH_AES_256_GCM_SHA384",
        0xCCA8 => "TLS_ECDHE_RSA_WITH_CHACHA20_POLY1305_SHA256",
        0xCCA9 => "TLS_ECDHE_ECDSA_WITH_CHACHA20_POLY1305_SHA256",
        0xC023 => "TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA256",
        0xC024 => "TLS_ECDHE_ECDSA_WITH_AES_256_CBC_SHA384",
        0xC027 => "TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA256",
        0xC028 => "TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA384",
        0xC009 => "TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA",
        0xC00A => "TLS_ECDHE_ECDSA_WITH_AES_256_CBC_SHA",
        0xC013 => "TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA",
        0xC014 => "TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA",
        0x009C => "TLS_RSA_WITH_AES_128_GCM_SHA256",
        0x009D => "TLS_RSA_WITH_AES_256_GCM_SHA384",
        0x002F => "TLS_RSA_WITH_AES_128_CBC_SHA",
        0x0035 => "TLS_RSA_WITH_AES_256_CBC_SHA",
        0x003C => "TLS_RSA_WITH_AES_128_CBC_SHA256",
        0x009E => "TLS_DHE_RSA_WITH_AES_128_GCM_SHA256",
        0x009F => "TLS_DHE_RSA_WITH_AES_256_GCM_SHA384",
        _ => $"suite_0x{suite:X4}"
    };

    /// <summary>
    /// Unknown descriptions are shown as alert_ plus the decimal value.
    /// </summary>
    private static string AlertName(byte description) => description switch
    {
        0 => "close_notify",
        10 => "unexpected_message",
        20 => "bad_record_mac",
        40 => "handshake_failure",
        42 => "bad_certificate",
        43 => "unsupported_certificate",
        44 => "certificate_revoked",
        45 => "certificate_expired",
        46 => "certificate_unknown",
        47 => "illegal_parameter",
        48 => "unknown_ca",
        49 => "access_denied",
        50 => "decode_error",
        51 => "decrypt_error",
        70 => "protocol_version",
        71 => "insufficient_security",
        80 => "internal_error",
        86 => "inappropriate_fallback",
        90 => "user_canceled",
        109 => "missing_extension",
        110 => "unsupported_extension",
        112 => "unrecognized_name",
        116 => "certificate_required",
        120 => "no_application_protocol",
        _ => $"alert_{description}"
    };

    private sealed class Stream
    {
        public readonly List<(uint LowSeq, DateTime At, ReadOnlyMemory<byte> Data)> Chunks = new();
    }

    /// <summary>The reassembled byte stream of a direction, with a time anchor for each segment written.</summary>
    private sealed class Reassembled
    {
        /// <summary>
        /// Empty until reassembly writes data, so parsing an unused direction finds no records.
        /// </summary>
        public byte[] Bytes = Array.Empty<byte>();
        /// <summary>
        /// Set when a missing segment stopped reassembly; Bytes then ends at the last contiguous
        /// byte.
        /// </summary>
        public bool Gap;
        /// <summary>
        /// Pairs of output offset and arrival time, appended in increasing offset order by
        /// Reassemble.
        /// </summary>
        public List<(int Offset, DateTime At)> Marks = new();

        /// <summary>
        /// Returns the arrival time of the last segment that started at or before the offset; with
        /// marks at 0 and 1460, offset 1500 maps to the second and offset 100 to the first.
        /// </summary>
        public DateTime TimeAt(int offset)
        {
            // Offsets before the first mark take its time; with no marks at all the result is
            // DateTime.MinValue.
            var at = Marks.Count > 0 ? Marks[0].At : DateTime.MinValue;

            foreach (var mark in Marks)
            {
                if (mark.Offset > offset)
                    break;
                at = mark.At;
            }

            return at;
        }
    }

    /// <summary>
    /// Offset is where the 5-byte header starts in the reassembled stream; Length is the body
    /// length without the header.
    /// </summary>
    private sealed record TlsRecord(FlowDirection Direction, byte Type, int Offset, int Length, DateTime At);

    /// <summary>A decoded ClientHello or ServerHello.</summary>
    private sealed class HelloInfo
    {
        /// <summary>
        /// Offered protocol names from a ClientHello; a ServerHello fills SelectedAlpn instead.
        /// </summary>
        public List<string> Alpn = new();
        /// <summary>
        /// Milliseconds from the capture start, set by ParseHandshakeMessages after parsing.
        /// </summary>
        public double AtMs;
        public int CipherSuiteCount;
        public string? CipherSuite;
        public bool EarlyDataOffered;
        /// <summary>
        /// Set when the ServerHello random equals the fixed HelloRetryRequest value.
        /// </summary>
        public bool HelloRetryRequest;
        public string? KeyShareGroup;
        public List<string> KeyShareGroups = new();
        public string? LegacyVersion;
        /// <summary>
        /// Only set from a ServerHello, where supported_versions can override the legacy version.
        /// </summary>
        public string? NegotiatedVersion;
        public bool PskOffered;
        /// <summary>
        /// Set by a server pre_shared_key extension here, or by Analyze when a pre-1.3 session id
        /// is echoed.
        /// </summary>
        public bool Resumed;
        public string? SelectedAlpn;
        /// <summary>
        /// Stays empty in a TLS 1.3 ServerHello so that its echoed id is not mistaken for
        /// resumption.
        /// </summary>
        public byte[] SessionId = Array.Empty<byte>();
        public string? ServerName;
        public List<string> SupportedGroups = new();
        public List<string> SupportedVersions = new();
    }

    private sealed class CertificateInfo
    {
        /// <summary>
        /// Sum of the certificate sizes, without their 3-byte length prefixes.
        /// </summary>
        public int Bytes;
        public int Count;
    }

    /// <summary>
    /// Record content types. ParseRecords accepts the range from ChangeCipherSpec to Heartbeat, so
    /// these values must stay contiguous.
    /// </summary>
    private static class TlsRecordType
    {
        public const byte ChangeCipherSpec = 20;
        public const byte Alert = 21;
        public const byte Handshake = 22;
        public const byte ApplicationData = 23;
        public const byte Heartbeat = 24;
    }

    /// <summary>
    /// Handshake message type codes matched against the first byte of each message header.
    /// </summary>
    private static class TlsHandshakeType
    {
        public const byte ClientHello = 1;
        public const byte ServerHello = 2;
        public const byte HelloVerifyRequest = 3;
        public const byte NewSessionTicket = 4;
        public const byte Certificate = 11;
        public const byte ServerKeyExchange = 12;
        public const byte CertificateRequest = 13;
        public const byte ServerHelloDone = 14;
        public const byte CertificateVerify = 15;
        public const byte ClientKeyExchange = 16;
    }

    /// <summary>
    /// Extension type codes matched in both Hello parsers; one code can mean a different layout in
    /// a ClientHello and a ServerHello.
    /// </summary>
    private static class TlsExtensionType
    {
        public const ushort ServerName = 0;
        public const ushort SupportedGroups = 10;
        public const ushort ApplicationLayerProtocolNegotiation = 16;
        public const ushort PreSharedKey = 41;
        public const ushort EarlyData = 42;
        public const ushort SupportedVersions = 43;
        public const ushort KeyShare = 51;
    }
}
