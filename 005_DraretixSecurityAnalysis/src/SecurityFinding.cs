/*
 * A finding is stored with its strings already rendered, and it keeps the raw flagged value so
 * that a fingerprint can be taken without the redacted excerpt. FindingFingerprint hashes check
 * id, lower-cased host and raw key into 16 hex characters, so the same issue gets the same id
 * across runs whatever its exchange id or order. SecurityFixProposal groups alternative rule sets
 * for one finding. SecurityFixRules builds those rules, each limited to one exact host and
 * optionally to HTML responses, and names them with a fixed prefix so the UI can find them again.
 */
namespace Draretix.SecurityAnalysis;

using System;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// One issue, already rendered to strings : this is what the UI lists, what reports serialize and what the archive stores.
/// </summary>
public readonly struct SecurityFinding
{
    // The fingerprint stays computable without ever materializing the value itself.
    private readonly ReadOnlyMemory<char> _key;

    /// <param name="key">The raw, un-redacted <see cref="FindingEvidence.Value"/> : kept to compute the fingerprint. Pass it as built, never its redacted excerpt (or another check giving the same value would get another fingerprint).</param>
    /// <param name="checkSeverity">The check's unadjusted severity, before host markers.</param>
    internal SecurityFinding(
        SecurityCheckDescriptor check,
        int exchangeId,
        string host,
        SecuritySeverity severity,
        SecuritySeverity checkSeverity,
        ReadOnlyMemory<char> key,
        FindingEvidence evidence,
        bool thirdParty,
        string? muteLevel)
    {
        Check = check;
        ExchangeId = exchangeId;
        Host = host;
        Severity = severity;
        CheckSeverity = checkSeverity;
        _key = key;
        Evidence = evidence;
        ThirdParty = thirdParty;
        MuteLevel = muteLevel;
    }

    /// <summary>Static metadata of the check that produced it : id, title, description, remediation, CWE.</summary>
    public SecurityCheckDescriptor Check { get; }

    /// <summary>The exchange where the issue was seen.</summary>
    public int ExchangeId { get; }

    public string Host { get; }

    public SecuritySeverity Severity { get; }

    /// <summary>
    /// The severity the check itself gave, before the third-party markers lowered or raised it.
    /// </summary>
    public SecuritySeverity CheckSeverity { get; }

    public FindingEvidence Evidence { get; }

    public bool ThirdParty { get; }

    /// <summary>
    /// Derived from MuteLevel, so a muted finding always has a level, "user" or "archive".
    /// </summary>
    public bool Muted => MuteLevel != null;

    /// <summary>
    /// Where the matching mute lives : "user" (it is the user's own list) or "archive" (restored from an archive).
    /// Null when the finding is not muted.
    /// </summary>
    public string? MuteLevel { get; }

    /// <summary>The value the check flagged, as a string. Allocates on each access.</summary>
    public string Key => _key.IsEmpty ? string.Empty : _key.ToString();

    /// <summary>
    /// Gives internal callers the raw key without the allocation that Key makes.
    /// </summary>
    internal ReadOnlyMemory<char> KeyMemory => _key;

    /// <summary>
    /// Stable identifier across runs, used to compare two reports without depending on ordering or counters.
    /// </summary>
    public string GetFingerprint() => FindingFingerprint.Compute(Check.Id, Host, _key.Span);
}

/// <summary>
/// Fingerprint hashing : SHA-256 over check id, lower-cased host and key.
/// </summary>
public static class FindingFingerprint
{
    public static string Compute(string checkId, string host, ReadOnlySpan<char> key)
    {
        // Newlines keep the fields apart, so check "a" with host "bc" differs from check "ab" with
        // host "c"; only the host is lower-cased, so the key and check id stay case-sensitive.
        var keySource = $"{checkId}\n{host.ToLowerInvariant()}\n{key}";
        // 32 bytes is the SHA-256 digest size; only the first 8 are turned into hex below.
        Span<byte> digest = stackalloc byte[32];
        // The UTF-8 byte array is allocated on each call; the digest itself stays on the stack.
        SHA256.HashData(Encoding.UTF8.GetBytes(keySource), digest);

        // 16 hex characters are plenty to tell two issues apart.
        return Convert.ToHexStringLower(digest[..8]);
    }
}

/// <summary>
/// Several candidate edits for one finding : the user picks the one matching their policy, expressed as rules.
/// </summary>
public sealed class SecurityFixProposal
{
    /// <summary>
    /// Rules is stored as passed, so a proposal with no rules is allowed and comes out as an empty
    /// list.
    /// </summary>
    public SecurityFixProposal(string summary, params Draretix.Rules.Rule[] rules)
    {
        Summary = summary;
        Rules = rules;
    }

    /// <summary>One line explaining this alternative.</summary>
    public string Summary { get; }

    public System.Collections.Generic.IReadOnlyList<Draretix.Rules.Rule> Rules { get; }
}

/// <summary>
/// Helpers building the small, clearly named rules a check proposes as an actual fix (add a response header on a host).
/// </summary>
public static class SecurityFixRules
{
    /// <summary>
    /// Every rule name starts with this prefix, through NameOf.
    /// </summary>
    public const string NamePrefix = "Security fix trial";

    /// <summary>
    /// With pagesOnly, Create also limits the rule to HTML responses, so the header is added to
    /// pages but not to scripts or images.
    /// </summary>
    public static Draretix.Rules.Rule AddResponseHeader(ISecurityCheck check, string host, string name, string value, bool pagesOnly = false)
        => Create(check, host, new Draretix.Rules.Actions.AddResponseHeaderAction(name, value), pagesOnly, $"add {name}");

    /// <summary>Sets the header, replacing an existing value (for headers where several lines would be wrong, like X-Frame-Options).</summary>
    public static Draretix.Rules.Rule SetResponseHeader(ISecurityCheck check, string host, string name, string value)
        => Create(check, host, new Draretix.Rules.Actions.UpdateResponseHeaderAction(name, value) { AddIfMissing = true }, pagesOnly: false, $"set {name}");

    /// <summary>Proposes removing a response header.</summary>
    public static Draretix.Rules.Rule RemoveResponseHeader(ISecurityCheck check, string host, string name)
        => Create(check, host, new Draretix.Rules.Actions.DeleteResponseHeaderAction(name), pagesOnly: false, $"remove {name}");

    /// <summary>Name given to the rules created here : how the UI recognizes and lists them.</summary>
    public static string NameOf(ISecurityCheck check, string host) => $"{NamePrefix}: {check.Descriptor.Id} on {host}";

    /// <summary>
    /// All three helpers end here, so each rule gets the same host filter and naming scheme.
    /// </summary>
    private static Draretix.Rules.Rule Create(ISecurityCheck check, string host, Draretix.Rules.Action action, bool pagesOnly, string what)
    {
        Draretix.Rules.Filters.Filter filter = new Draretix.Rules.Filters.RequestFilters.HostFilter(host, Draretix.Rules.Filters.StringSelectorOperation.Exact);

        // Both conditions must hold: the host must match and the response must be HTML.
        if (pagesOnly)
            filter = new Draretix.Rules.Filters.FilterCollection(filter, new Draretix.Rules.Filters.ResponseFilters.HtmlResponseFilter()) { Operation = Draretix.Rules.Filters.SelectorCollectionOperation.And };

        // For check "cookies/without-http-only" on "example.com", adding X-Content-Type-Options
        // gives "Security fix trial: cookies/without-http-only on example.com (add
        // X-Content-Type-Options)".
        return new Draretix.Rules.Rule(action, filter) { Name = $"{NameOf(check, host)} ({what})" };
    }
}
