/*
 * Holds per-workspace security-analysis settings as JSON-friendly mutable lists and values.
 * Normalize returns a cleaned copy of settings loaded from disk: values outside their enum or
 * range are replaced, and blank or duplicate strings and mutes are dropped. ToOptions then copies
 * the lists into the arrays that the analysis options use. ToOptions relies on the lists being
 * non-null, which Normalize guarantees, so loaded settings are meant to pass through Normalize
 * first.
 */
using System.Collections.Generic;
using System.Linq;
using Draretix.SecurityAnalysis;

namespace Draretix.Desktop.Services.Security
{
    /// <summary>
    /// JSON settings for security analysis (mode, disabled checks,
    /// muted findings, expiry thresholds), persisted per workspace, the
    /// serialisable counterpart of <see cref="SecurityAnalysisOptions"/>.
    /// </summary>
    public class SecurityAnalysisSetting
    {
        /// <summary>
        /// These bounds are the clamp range Normalize applies to CertificateExpiryDays.
        /// </summary>
        public const int MinCertificateExpiryDays = 1;
        public const int MaxCertificateExpiryDays = 365;

        public SecurityAnalysisMode Mode { get; set; } = SecurityAnalysisMode.Live;

        public List<string> DisabledChecks { get; set; } = [];

        public List<SecurityMuteSetting> MutedFindings { get; set; } = [];

        /// <summary>
        /// Hosts the user has marked in scope. Security checks only run against
        /// these hosts; an empty list is the "analyse nothing" default.
        /// </summary>
        public List<string> InScopeHosts { get; set; } = [];

        /// <summary>
        /// Normalize clamps this into 1 to 365.
        /// </summary>
        public int CertificateExpiryDays { get; set; } = 21;

        /// <summary>
        /// The least severe finding worth reporting.
        /// </summary>
        public SecuritySeverity MinimumSeverity { get; set; } = SecuritySeverity.Low;

        /// <summary>
        /// Sanitises a setting file loaded from disk, where any field may carry a
        /// value a hand-edited or downgraded file should not be allowed to inject:
        /// an out-of-range mode or expiry, blank or duplicated host/check entries,
        /// or mutes with missing identifiers. Always returns a usable instance.
        /// </summary>
        public SecurityAnalysisSetting Normalize()
        {
            // Builds a new instance and leaves this one untouched. Enum.IsDefined rejects numeric
            // values that name no member, so a Mode stored as 99 becomes Live.
            return new SecurityAnalysisSetting
            {
                Mode = Enum.IsDefined(Mode) ? Mode : SecurityAnalysisMode.Live,
                DisabledChecks = Clean(DisabledChecks),
                InScopeHosts = Clean(InScopeHosts),
                MutedFindings = (MutedFindings ?? [])
                    .Where(m => m is not null
                                && !string.IsNullOrWhiteSpace(m.Host)
                                && !string.IsNullOrWhiteSpace(m.CheckId))
                    .Select(m => new SecurityMuteSetting
                    {
                        Host = m.Host.Trim(),
                        CheckId = m.CheckId.Trim(),
                        Key = string.IsNullOrEmpty(m.Key) ? null : m.Key,
                        Level = m.Level is SecurityMuteScope.Archive
                            ? SecurityMuteScope.Archive
                            : SecurityMuteScope.Workspace
                    })
                    .DistinctBy(m => (m.Host.ToLowerInvariant(), m.CheckId.ToUpperInvariant(), m.Key, m.Level))
                    .ToList(),
                CertificateExpiryDays = Math.Clamp(CertificateExpiryDays,
                    MinCertificateExpiryDays, MaxCertificateExpiryDays),
                MinimumSeverity = Enum.IsDefined(MinimumSeverity)
                    ? MinimumSeverity
                    : SecuritySeverity.Low
            };
        }

        /// <summary>
        /// A null list becomes empty; blank entries are dropped and the rest trimmed. Duplicates
        /// are compared without regard to case, and the first spelling is kept, so ["Foo", " foo ",
        /// ""] becomes ["Foo"].
        /// </summary>
        private static List<string> Clean(List<string>? values)
        {
            return (values ?? [])
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .Select(v => v.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Converts the persisted settings into the options consumed by
        /// <see cref="SecurityAnalysisService"/>.
        /// </summary>
        public SecurityAnalysisOptions ToOptions()
        {
            // Each list is copied into a new array. A mute's scope becomes a flag that is true
            // only for Archive.
            return new SecurityAnalysisOptions
            {
                DisabledChecks = DisabledChecks.ToArray(),
                InScopeHosts = InScopeHosts.ToArray(),
                Mutes = MutedFindings
                    .Select(m => new SecurityMute(m.Host, m.CheckId, m.Key, m.Level == SecurityMuteScope.Archive))
                    .ToArray(),
                CertificateExpiryDays = CertificateExpiryDays
            };
        }
    }
}
