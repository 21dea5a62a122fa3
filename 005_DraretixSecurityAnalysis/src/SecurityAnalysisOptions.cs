/*
 * Holds the settings an analysis run reads: disabled check ids, mute entries, scope hosts and the
 * certificate expiry window in days.
 */
namespace Draretix.SecurityAnalysis;

public sealed class SecurityAnalysisOptions
{
    /// <summary>
    /// A shared instance with empty collections and the 21-day default.
    /// </summary>
    public static SecurityAnalysisOptions Default { get; } = new();

    public IReadOnlyCollection<string> DisabledChecks { get; init; } = [];

    public IReadOnlyCollection<SecurityMute> Mutes { get; init; } = [];

    /// <summary>
    /// Hosts of the analysis scope. Empty means no scope.
    /// </summary>
    public IReadOnlyCollection<string> InScopeHosts { get; init; } = [];

    public int CertificateExpiryDays { get; init; } = 21;
}

public sealed record SecurityMute(
    string Host,
    string CheckId,
    string? Key = null,
    bool InArchive = false);
