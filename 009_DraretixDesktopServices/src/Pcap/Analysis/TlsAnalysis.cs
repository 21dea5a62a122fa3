/*
 * Two init-only data classes describe a TLS exchange seen in a captured flow: a handshake event
 * type and the analysis record that gathers those events in its Timeline list. Both are set once
 * through object initializers and have no methods, so any ordering or derivation comes from
 * whoever fills them. Each list defaults to an empty list, and nullable numbers stay null when no
 * value is assigned.
 */
using System.Collections.Generic;
using Draretix.Core.Pcap;

namespace Draretix.Desktop.Services.Pcap.Analysis
{
    /// <summary>
    /// One timeline entry; Direction reuses the core pcap FlowDirection, and Bytes is a plain int
    /// count.
    /// </summary>
    public sealed class TlsHandshakeEvent
    {
        /// <summary>
        /// Defaults to an empty string, so a default event never has a null Name.
        /// </summary>
        public string Name { get; init; } = "";
        public FlowDirection Direction { get; init; }
        public double AtMs { get; init; }
        public int Bytes { get; init; }
        public string? Detail { get; init; }
    }

    /// <summary>
    /// Structured view of the SSL/TLS exchange the flow captured.
    /// </summary>
    public sealed class TlsAnalysis
    {
        public bool Detected { get; init; }
        public string? Note { get; init; }

        // ---- Client Hello ----
        public string? ServerName { get; init; }          // SNI
        /// <summary>
        /// Init-only blocks replacing the list after construction, but its contents can still be
        /// changed through Add.
        /// </summary>
        public List<string> OfferedAlpn { get; init; } = new();
        public List<string> OfferedVersions { get; init; } = new();
        public List<string> OfferedGroups { get; init; } = new();
        public List<string> KeyShareGroups { get; init; } = new();

        // ---- Server Hello ----
        public string? SelectedAlpn { get; init; }
        public string? NegotiatedVersion { get; init; }
        public int OfferedCipherSuiteCount { get; init; }
        public string? SelectedCipherSuite { get; init; }
        public string? SelectedGroup { get; init; }
        public bool PskOffered { get; init; }
        public bool Resumed { get; init; }
        public bool EarlyDataOffered { get; init; }
        public bool HelloRetryRequest { get; init; }

        // ---- Server Certificate ----
        public int? CertificateCount { get; init; }
        public int? CertificateBytes { get; init; }

        // ---- Handshake timing (ms) ----
        public double? ClientHelloAtMs { get; init; }
        public double? ServerHelloAtMs { get; init; }
        public double? ServerHelloRttMs { get; init; }
        public double? HandshakeDurationMs { get; init; }
        public double? FirstClientAppDataAtMs { get; init; }
        public double? FirstServerAppDataAtMs { get; init; }
        public double? FirstResponseByteMs { get; init; }

        /// <summary>
        /// Holds TlsHandshakeEvent entries and starts empty, like Alerts and Findings.
        /// </summary>
        public List<TlsHandshakeEvent> Timeline { get; init; } = new();
        public List<string> Alerts { get; init; } = new();

        // ---- Volume ----
        public int ClientHandshakeBytes { get; init; }
        public int ServerHandshakeBytes { get; init; }
        /// <summary>
        /// Application data totals are long, giving a larger range than the int handshake byte
        /// counts.
        /// </summary>
        public long ClientAppDataBytes { get; init; }
        public long ServerAppDataBytes { get; init; }
        public int ClientRecords { get; init; }
        public int ServerRecords { get; init; }

        // ---- Key material ----
        public bool KeyLogAvailable { get; init; }

        // ---- Findings ----
        public List<string> Findings { get; init; } = new();
    }
}
