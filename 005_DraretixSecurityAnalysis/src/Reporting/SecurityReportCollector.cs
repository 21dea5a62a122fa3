/*
 * Runs the analyzer over each exchange and groups its findings into issues by check, host and key,
 * so repeated hits build up one issue. Add must be called for every exchange before Build. It
 * counts exchanges and read bodies, keeps check failures, and tracks each issue's highest
 * severity, its occurrence count and a capped list of exchange IDs. Build splits the issues into
 * active and muted findings and sorts them. It then summarises the counts, can compare against a
 * baseline and apply a gate, and last describes every check that appears.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Draretix.SecurityAnalysis.Reporting;

/// <summary>
///  Folds exchange snapshots into a <see cref="SecurityReportDocument" />.
///  Findings are grouped by check, host and key across the whole session.
/// </summary>
public sealed class SecurityReportCollector
{
    /// <summary>
    /// Occurrences still counts every hit, so an issue seen 35 times reports 35 occurrences but
    /// keeps only the first 20 IDs.
    /// </summary>
    public const int MaxExchangeIds = 20;

    /// <summary>
    /// Applied after the query and fragment are cut off.
    /// </summary>
    private const int MaxUrlLength = 300;

    /// <summary>
    /// IssueKeyComparer matches the check by reference, the host ignoring case and the key by exact
    /// characters.
    /// </summary>
    private readonly Dictionary<IssueKey, Issue> _issues = new(new IssueKeyComparer());
    private readonly List<SecurityCheckFailure> _failures = new();
    private readonly SecurityAnalyzer _analyzer;
    private readonly FindingSink _sink = new();
    /// <summary>
    /// The same session is passed to every Analyze call, so whatever the analyzer stores in it
    /// carries over between exchanges.
    /// </summary>
    private readonly SecuritySession _session = new();
    private int _exchangeCount;
    private int _bodiesRead;

    public SecurityReportCollector(SecurityAnalyzer analyzer)
    {
        _analyzer = analyzer;
    }

    public IReadOnlyList<SecurityCheckFailure> Failures => _failures;

    public void Add(ExchangeInfo exchange, ConnectionInfo? connection, ExchangeBodies? bodies = null)
    {
        _exchangeCount++;
        // The sink is reused; clearing it first stops the previous exchange's findings and
        // failures from being counted again.
        _sink.Clear();
        _analyzer.Analyze(exchange, connection, _sink, _session, bodies);
        // Only exchanges whose response body was read count toward BodiesChecked.
        if (bodies is { ResponseRead: true })
            _bodiesRead++;

        _failures.AddRange(_sink.Failures);

        foreach (var finding in _sink.Findings) {
            var key = new IssueKey(finding.Check, finding.Host, finding.KeyMemory);

            // The first finding for a key creates the issue and fixes its evidence, mute state and
            // URL; later findings only update its counters.
            if (!_issues.TryGetValue(key, out var issue))
                _issues[key] = issue = new Issue(finding) { Url = WithoutQuery(exchange.FullUrl) };

            issue.Occurrences++;

            // Severity only rises: after Low then High the issue is High, and a later Medium does
            // not lower it.
            if (finding.Severity > issue.Severity)
                issue.Severity = finding.Severity;

            if (issue.ExchangeIds.Count < MaxExchangeIds)
                issue.ExchangeIds.Add(finding.ExchangeId);
        }
    }

    public SecurityReportDocument Build(SecurityReportBuildOptions? buildOptions = null)
    {
        buildOptions ??= new SecurityReportBuildOptions();

        var options = _analyzer.Options;
        // Kept in the analyzer's order; the version hash sorts its own copy, so it does not depend
        // on this order.
        var activeIds = _analyzer.ActiveChecks.Select(c => c.Descriptor.Id).ToList();

        // Disabled checks are sorted ignoring case so the same configuration always renders alike,
        // and each mute is labelled archive or user from its InArchive flag.
        var document = new SecurityReportDocument {
            ToolVersion = buildOptions.ToolVersion,
            GeneratedUtc = ExchangeView.ToUtc(buildOptions.GeneratedUtc ?? DateTime.UtcNow),
            Source = buildOptions.Source,
            ExchangeCount = _exchangeCount,
            BodiesChecked = _bodiesRead,
            CheckSet = new SecurityReportCheckSet {
                Version = ComputeCheckSetVersion(activeIds),
                Ids = activeIds
            },
            Options = new SecurityReportOptions {
                DisabledChecks = options.DisabledChecks.Order(StringComparer.OrdinalIgnoreCase).ToList(),
                InScopeHosts = options.InScopeHosts.ToList(),
                CertificateExpiryDays = options.CertificateExpiryDays,
                Mutes = options.Mutes.Select(m => new SecurityReportMute {
                    Host = m.Host,
                    CheckId = m.CheckId,
                    Key = m.Key,
                    Level = m.InArchive ? "archive" : "user"
                }).ToList()
            }
        };

        foreach (var issue in _issues.Values) {
            var entry = issue.ToFinding();

            // Muted issues go to their own list and are left out of the severity counts and the
            // gate.
            if (issue.Muted) {
                entry.MuteLevel = issue.MuteLevel;
                document.MutedFindings.Add(entry);
            }
            else {
                document.Findings.Add(entry);
            }
        }

        // Same total order as the comparer uses for fixed findings, so repeated runs give
        // identical lists.
        document.Findings.Sort(SecurityReportOrder.Compare);
        document.MutedFindings.Sort(SecurityReportOrder.Compare);

        // Counted before the comparison, so the summary covers every active finding even when
        // NewOnly later drops unchanged ones.
        Summarize(document);

        if (buildOptions.Baseline is not null)
            SecurityReportComparer.Apply(document, buildOptions.Baseline, buildOptions.NewOnly);

        // Runs after the comparison, so with NewOnly only new and worsened findings can trip it;
        // the gate fails if any active finding ranks at or above the threshold.
        if (buildOptions.FailOn is { } failOn) {
            var triggered = document.Findings.Any(f => SecurityReportOrder.Rank(f.Severity) >= (int) failOn);

            document.Summary.FailOn = failOn.ToString();
            document.Summary.Gate = triggered ? "failed" : "passed";
        }

        // Runs last so check IDs found only among fixed findings are described too.
        document.Checks = DescribeChecks(document);
        return document;
    }

    private static void Summarize(SecurityReportDocument document)
    {
        var summary = document.Summary;

        foreach (var finding in document.Findings) {
            // Ranks 3, 2 and 1 count as High, Medium and Low; any other rank, including the 0
            // given to an unknown name, counts as Info.
            switch (SecurityReportOrder.Rank(finding.Severity)) {
                case 3: summary.High++; break;
                case 2: summary.Medium++; break;
                case 1: summary.Low++; break;
                default: summary.Info++; break;
            }
        }

        summary.Total = document.Findings.Count;
        summary.Muted = document.MutedFindings.Count;
    }

    private List<SecurityReportCheck> DescribeChecks(SecurityReportDocument document)
    {
        var remaining = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Each distinct check ID, matched ignoring case, keeps the title of the first finding
        // seen.
        foreach (var finding in document.Findings.Concat(document.MutedFindings).Concat(document.FixedFindings ?? Enumerable.Empty<SecurityReportFinding>()))
            remaining.TryAdd(finding.CheckId, finding.Title);

        var result = new List<SecurityReportCheck>(remaining.Count);

        // Active checks are searched before the catalog, and removing the ID on its first match
        // describes each check only once.
        foreach (var check in _analyzer.ActiveChecks.Concat(SecurityCheckCatalog.All)) {
            var descriptor = check.Descriptor;

            if (!remaining.Remove(descriptor.Id))
                continue;

            result.Add(new SecurityReportCheck {
                Id = descriptor.Id,
                Title = descriptor.Title,
                Category = descriptor.Category.ToString(),
                DefaultSeverity = descriptor.DefaultSeverity.ToString(),
                Description = descriptor.Description,
                Remediation = descriptor.Remediation,
                Cwe = descriptor.Cwe,
                DocumentationUrl = descriptor.DocumentationUrl
            });
        }

        // IDs with no descriptor get only ID and title, appended in ordinal order for stable
        // output.
        foreach (var (id, title) in remaining.OrderBy(t => t.Key, StringComparer.Ordinal))
            result.Add(new SecurityReportCheck { Id = id, Title = title });

        return result;
    }

    private static string ComputeCheckSetVersion(IEnumerable<string> ids)
    {
        // Sorting first makes the hash depend only on which IDs ran: {b, a} and {a, b} both hash
        // a, newline, b.
        var joined = string.Join('\n', ids.Order(StringComparer.Ordinal));
        Span<byte> hash = stackalloc byte[32];

        System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(joined), hash);

        // The first four bytes of the digest become an eight-character lowercase hex string.
        return Convert.ToHexStringLower(hash[..4]);
    }

    private static string? WithoutQuery(string? url)
    {
        if (string.IsNullOrEmpty(url))
            return null;

        // Cuts at the first ? or #, then caps the length: /p?token=x becomes /p, and a
        // 500-character URL without a query keeps its first 300 characters.
        var query = url.AsSpan().IndexOfAny('?', '#');
        var cut = Math.Min(query < 0 ? url.Length : query, MaxUrlLength);

        return cut == url.Length ? url : url[..cut];
    }

    /// <summary>
    ///  An issue is a finding grouped by check, host and key.
    ///  The evidence of the first occurrence is kept as the representative excerpt.
    /// </summary>
    private sealed class Issue
    {
        /// <summary>
        /// Evidence, host, key, fingerprint and mute state all come from this first finding.
        /// </summary>
        private readonly SecurityFinding _first;

        public Issue(SecurityFinding first)
        {
            _first = first;
            Severity = first.Severity;
        }

        public List<int> ExchangeIds { get; } = new(1);

        public bool Muted => _first.Muted;

        public string? MuteLevel => _first.MuteLevel;

        public SecuritySeverity Severity { get; set; }

        public int Occurrences { get; set; }

        public string? Url { get; init; }

        /// <summary>
        /// Empty keys and excerpts are reported as null.
        /// </summary>
        public SecurityReportFinding ToFinding()
        {
            var evidence = _first.Evidence;
            var excerpt = evidence.GetExcerpt();
            var key = _first.Key;

            return new SecurityReportFinding {
                Fingerprint = _first.GetFingerprint(),
                CheckId = _first.Check.Id,
                Title = _first.Check.Title,
                Severity = Severity.ToString(),
                Host = _first.Host,
                Key = key.Length == 0 ? null : key,
                Scope = _first.Check.Scope.ToString(),
                ThirdParty = _first.ThirdParty,
                Occurrences = Occurrences,
                ExchangeIds = ExchangeIds,
                Url = Url,
                Evidence = new SecurityReportEvidence {
                    Location = evidence.Location.ToString(),
                    Name = evidence.Name,
                    Excerpt = excerpt.Length == 0 ? null : excerpt,
                    Note = evidence.Note
                }
            };
        }
    }

    private readonly record struct IssueKey(SecurityCheckDescriptor Check, string Host, ReadOnlyMemory<char> Key);

    private sealed class IssueKeyComparer : IEqualityComparer<IssueKey>
    {
        public bool Equals(IssueKey x, IssueKey y)
        {
            return ReferenceEquals(x.Check, y.Check)
                && x.Host.Equals(y.Host, StringComparison.OrdinalIgnoreCase)
                && x.Key.Span.SequenceEqual(y.Key.Span);
        }

        /// <summary>
        /// Each part of the hash matches its equality test, so keys that compare equal always hash
        /// alike.
        /// </summary>
        public int GetHashCode(IssueKey key)
        {
            return HashCode.Combine(
                ReferenceHashCode(key.Check),
                string.GetHashCode(key.Host, StringComparison.OrdinalIgnoreCase),
                string.GetHashCode(key.Key.Span));
        }

        private static int ReferenceHashCode(object value) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(value);
    }
}
