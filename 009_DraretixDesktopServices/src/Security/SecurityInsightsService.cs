/*
 * Runs the security checks on one exchange read back from a session archive and shapes the results
 * into display and export types. Analyze reads the exchange and its connection, then runs the
 * header checks through the optional SecurityFindingIndex or through the settings' analyzer. In
 * deep mode it reads the bodies, runs the body checks and hands only their new findings to the
 * index. It then logs failed checks and pairs each finding with its catalog entry, sorted for
 * display. SecurityCatalogInfo formats the shipped catalog once, and both Analyze and the Checks
 * property read from that copy. The remaining classes only hold summaries, deltas, grouped reports
 * and export requests and results.
 */
using Draretix.Readers;
using Draretix.SecurityAnalysis;
using Microsoft.Extensions.Logging;

namespace Draretix.Desktop.Services.Security;

/// <summary>The severity counts the filter bar and the toolbar show.</summary>
public class SecuritySummary
{
    public int High { get; set; }
    public int Medium { get; set; }
    public int Low { get; set; }
    public int Info { get; set; }
    public int Muted { get; set; }
}

/// <summary>
/// What changed on one exchange, sent while the checks are still running so
/// the grid refreshes without waiting for them to finish.
/// </summary>
public class SecurityFindingDelta
{
    /// <summary>Drop what the exchange showed before this.</summary>
    public bool Reset { get; set; }

    /// <summary>Exchanges whose findings changed, so their badge too.</summary>
    public int[] Changes { get; set; } = [];

    public SecuritySummary Summary { get; set; } = new();

    public SecurityAnalysisMode Mode { get; set; }

    /// <summary>False once the last exchange is done.</summary>
    public bool Scanning { get; set; }
}

/// <summary>What the Security window shows when it opens.</summary>
public class SecurityState
{
    public SecurityAnalysisSetting Setting { get; set; } = new();

    /// <summary>Exchanges that already have findings.</summary>
    public int[] Badges { get; set; } = [];

    public SecuritySummary Summary { get; set; } = new();

    public bool Scanning { get; set; }
}

/// <summary>A check's findings collapsed to one row.</summary>
public class SecurityGroupReport
{
    public SecurityGroupReport(SecurityCheckInfo check, string severity, int severityRank, int occurrences, bool muted)
    {
        Check        = check;
        Severity     = severity;
        SeverityRank = severityRank;
        Occurrences  = occurrences;
        Muted        = muted;
    }

    public SecurityCheckInfo Check { get; }
    public string Severity { get; }
    public int SeverityRank { get; }
    public int Occurrences { get; }
    public bool Muted { get; }
}

/// <summary>The checks that fired on one server.</summary>
public class SecurityHostReport
{
    public SecurityHostReport(string host, bool thirdParty, string? severity, int severityRank, List<SecurityGroupReport> groups)
    {
        Host         = host;
        ThirdParty   = thirdParty;
        Severity     = severity;
        SeverityRank = severityRank;
        Groups       = groups;
    }

    public string Host { get; }
    public bool ThirdParty { get; }
    public string? Severity { get; }
    public int SeverityRank { get; }
    public List<SecurityGroupReport> Groups { get; }
}

/// <summary>The whole session's findings, by server.</summary>
public class SecurityReport
{
    public SecurityReport(SecurityAnalysisMode mode, bool scanning, SecuritySummary summary, List<SecurityHostReport> hosts)
    {
        Mode     = mode;
        Scanning = scanning;
        Summary  = summary;
        Hosts    = hosts;
    }

    public SecurityAnalysisMode Mode { get; }
    public bool Scanning { get; }
    public SecuritySummary Summary { get; }
    public List<SecurityHostReport> Hosts { get; }
}

/// <summary>
/// The desktop's front for the security analysis: runs the checks on an
/// exchange read back from the archive, and formats what they found.
/// </summary>
public class SecurityInsightsService
{
    private readonly SecuritySettingManager             _settings;
    private readonly ILogger<SecurityInsightsService>   _logger;
    /// <summary>
    /// Optional. When it is null, Analyze runs the checks directly with the settings' analyzer and
    /// stores no body findings anywhere.
    /// </summary>
    private readonly SecurityFindingIndex?              _index;

    public SecurityInsightsService(
        SecuritySettingManager settings,
        ILogger<SecurityInsightsService> logger,
        SecurityFindingIndex? index = null)
    {
        _settings = settings;
        _logger   = logger;
        _index    = index;
    }

    /// <summary>The checks the desktop can run, for the settings panel.</summary>
    public IReadOnlyList<SecurityCheckInfo> Checks => SecurityCatalogInfo.All;

    /// <summary>
    /// Runs every check that applies to the exchange. Returns null when the
    /// exchange is gone from the archive.
    /// </summary>
    public ExchangeSecurityReport? Analyze(IArchiveReader archiveReader, int exchangeId, bool deep = false)
    {
        // Returns null as soon as the archive has no such exchange, before any check runs.
        var exchange = archiveReader.ReadExchange(exchangeId);

        if (exchange is null)
        {
            return null;
        }

        // A connection id of 0 means no connection is read, and the checks are given null.
        var connection = exchange.ConnectionId == 0
            ? null
            : archiveReader.ReadConnection(exchange.ConnectionId);

        var sink = new FindingSink();

        // With an index, AnalyzeInSession receives the exchange, connection and sink and supplies
        // the analyzer used later for the body checks and the check count. The direct Analyze call
        // below is made only when there is no index.
        var analyzer = _index is not null
            ? _index.AnalyzeInSession(exchange, connection, sink)
            : _settings.Analyzer;

        if (_index is null)
        {
            analyzer.Analyze(exchange, connection, sink, null, null);
        }

        ExchangeBodies? bodies = null;

        // Bodies are read only in deep mode, for an exchange that is no longer pending and has a
        // response header. Otherwise bodies stays null, so CheckCount leaves out body checks and
        // BodyChecked and BodyTruncated stay false.
        if (deep && !exchange.Pending && exchange.ResponseHeader is not null)
        {
            // The sink's size before the body checks marks where their findings start. For
            // example, 3 header findings followed by 2 body findings gives Skip(3), so only the 2
            // body findings go to the index.
            var beforeBody = sink.Findings.Count;

            bodies = ExchangeBodies.FromArchive(archiveReader, exchange.Id);
            analyzer.AnalyzeBodies(exchange, connection, sink, bodies);

            _index?.SetBodyFindings(exchange, sink.Findings.Skip(beforeBody).ToList());
        }

        // A failed check is logged here and not rethrown. The report still returns, with the
        // number of failures in FailedCheckCount.
        foreach (var failure in sink.Failures)
        {
            _logger.LogError(failure.Exception, "Security check {CheckId} failed on exchange {ExchangeId}",
                failure.CheckId, failure.ExchangeId);
        }

        // Lookup from check id to its formatted entry. The indexer below throws
        // KeyNotFoundException for a finding whose check id is not in the catalog, and
        // ToDictionary throws if two checks share an id.
        var catalog = SecurityCatalogInfo.All.ToDictionary(c => c.Id, StringComparer.Ordinal);

        // Sort order: unmuted findings first, since false sorts before true, then highest severity
        // rank, then check id and key, both compared ordinally. A muted High finding therefore
        // comes after an unmuted Low one.
        var findings = sink.Findings
            .Select(f => new SecurityFindingInfo(f, catalog[f.Check.Id]))
            .OrderBy(f => f.Muted)
            .ThenByDescending(f => f.SeverityRank)
            .ThenBy(f => f.Check.Id, StringComparer.Ordinal)
            .ThenBy(f => f.Key, StringComparer.Ordinal)
            .ToList();

        // The host shown is the exchange's KnownAuthority. ResponseAvailable only reflects whether
        // a response header was archived. CheckCount counts every active check once bodies were
        // read, and otherwise only the checks that do not need a body.
        return new ExchangeSecurityReport(
            exchange.Id,
            exchange.KnownAuthority,
            exchange.ResponseHeader is not null,
            analyzer.ActiveChecks.Count(c => bodies is not null || !c.Descriptor.NeedsBody),
            sink.Failures.Count,
            findings)
        {
            BodyChecked   = bodies is not null && bodies.ResponseRead,
            BodyTruncated = bodies is not null && bodies.ResponseTruncated
        };
    }
}

/// <summary>One check, as the settings panel and the exchange panel name it.</summary>
public class SecurityCheckInfo
{
    /// <summary>
    /// Copies the descriptor's fields once. Enum fields become their ToString names so the panels
    /// need no enum types. FixAvailable is set from outside, because the descriptor does not carry
    /// it.
    /// </summary>
    public SecurityCheckInfo(SecurityCheckDescriptor descriptor, bool fixAvailable = false)
    {
        FixAvailable      = fixAvailable;
        AcrossExchanges = descriptor.NeedsSession;
        ReadsBody = descriptor.NeedsBody;

        Id              = descriptor.Id;
        Title           = descriptor.Title;
        Category        = descriptor.Category.ToString();
        DefaultSeverity = descriptor.DefaultSeverity.ToString();
        Scope           = descriptor.Scope.ToString();
        Description     = descriptor.Description;
        Remediation     = descriptor.Remediation;
        Cwe             = descriptor.Cwe;
        DocumentationUrl = descriptor.DocumentationUrl;
    }

    public string  Id                  { get; }
    public string  Title               { get; }
    public string  Category            { get; }
    public string  DefaultSeverity     { get; }
    public string  Scope               { get; }
    public string  Description         { get; }
    public string  Remediation         { get; }
    public string?  Cwe                { get; }
    public string? DocumentationUrl    { get; }
    public bool FixAvailable { get; }

    /// <summary>True when the check needs the rest of the session.</summary>
    public bool AcrossExchanges { get; }

    /// <summary>True when the check reads bodies, which only deep mode does.</summary>
    public bool ReadsBody        { get; }
}

/// <summary>The shipped catalog, formatted once for the whole desktop.</summary>
public static class SecurityCatalogInfo
{
    /// <summary>
    /// Built once, when the type is first used. A check is marked FixAvailable exactly when it
    /// implements IFixProposer, the same test SecurityFixService.Propose uses to ask for a fix.
    /// </summary>
    public static IReadOnlyList<SecurityCheckInfo> All { get; } = SecurityCheckCatalog.All
        .Select(c => new SecurityCheckInfo(c.Descriptor, c is IFixProposer))
        .ToArray();
}

/// <summary>One finding, formatted so it needs nothing else on screen.</summary>
public class SecurityFindingInfo
{
    public string? MuteLevel { get; }

    /// <summary>
    /// SeverityRank is the Severity enum's integer value, so sorting by it follows the order the
    /// enum declares its values in. The excerpt and fingerprint are computed here once, not each
    /// time the values are read.
    /// </summary>
    public SecurityFindingInfo(SecurityFinding finding, SecurityCheckInfo check)
    {
        Check            = check;
        Severity         = finding.Severity.ToString();
        SeverityRank     = (int)finding.Severity;
        Location         = finding.Evidence.Location.ToString();
        EvidenceName     = finding.Evidence.Name;
        EvidenceExcerpt  = finding.Evidence.GetExcerpt();
        Note             = finding.Evidence.Note;
        Key              = finding.Key;
        Fingerprint      = finding.GetFingerprint();
        ThirdParty       = finding.ThirdParty;
        Muted            = finding.Muted;
        MuteLevel        = finding.MuteLevel;
    }

    public SecurityCheckInfo Check { get; }
    public string Severity { get; }

    /// <summary>The severity as a number, for sorting.</summary>
    public int    SeverityRank    { get; }

    public string  Location        { get; }

    /// <summary>The cookie or header the evidence points at.</summary>
    public string? EvidenceName    { get; }
    public string? EvidenceExcerpt { get; }
    public string? Note            { get; }

    public string? Key { get; }

    public string  Fingerprint { get; }
    public bool ThirdParty { get; }
    public bool Muted { get; }
}

/// <summary>What a security report export asks for.</summary>
public class SecurityReportRequest
{
    public string? Format       { get; set; }
    public string? FileName     { get; set; }
    public string? FailOn       { get; set; }
    public string? BaselineFileName { get; set; }

    public object? Baseline     { get; set; }
    public bool NewOnly         { get; set; }

    /// <summary>Read bodies this run.</summary>
    public bool Deep { get; set; }
}

/// <summary>The result of writing the reports.</summary>
public class SecurityExportResult
{
    public SecurityExportResult(string fileName, string format, Draretix.SecurityAnalysis.Reporting.SecurityReportSummary summary, Draretix.SecurityAnalysis.Reporting.SecurityReportComparison? comparison)
    {
        FileName   = fileName;
        Format     = format;
        Summary    = summary;
        Comparison = comparison;
    }

    public string FileName { get; }
    public string Format { get; }
    public Draretix.SecurityAnalysis.Reporting.SecurityReportSummary Summary { get; }
    public Draretix.SecurityAnalysis.Reporting.SecurityReportComparison? Comparison { get; }
}

/// <summary>
/// What Analyze returns for one exchange: its sorted findings plus counts of the checks that ran
/// and failed. BodyChecked and BodyTruncated are set at creation and stay false when no body was
/// read.
/// </summary>
public class ExchangeSecurityReport
{
    public ExchangeSecurityReport(int exchangeId, string host, bool responseAvailable, int checkCount, int failedCheckCount, List<SecurityFindingInfo> findings)
    {
        ExchangeId        = exchangeId;
        Host              = host;
        ResponseAvailable = responseAvailable;
        CheckCount        = checkCount;
        FailedCheckCount  = failedCheckCount;
        Findings          = findings;
    }

    public int     ExchangeId         { get; }
    public string  Host               { get; }
    public bool    ResponseAvailable  { get; }
    public int     CheckCount         { get; }

    /// <summary>True when the checks read the response body this time.</summary>
    public bool    BodyChecked        { get; init; }

    /// <summary>True when the checks only saw part of the response body.</summary>
    public bool    BodyTruncated      { get; init; }

    public int     FailedCheckCount   { get; }
    public List<SecurityFindingInfo> Findings { get; }
}
