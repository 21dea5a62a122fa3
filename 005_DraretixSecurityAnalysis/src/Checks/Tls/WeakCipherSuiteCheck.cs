/*
 * Flags a connection whose negotiated TLS cipher suite has a recognised weakness, judging the
 * suite by the text of its TlsCipherSuite enum name. Inspect skips exchanges without TLS details
 * or without a suite. It looks the suite up in a process-wide cache that Evaluate fills once per
 * suite, then reports the weakness text with the suite name as evidence.
 */
using System.Collections.Concurrent;
using System.Net.Security;

namespace Draretix.SecurityAnalysis.Checks.Tls;

/// <summary>
/// The negotiated cipher suite has a known weakness.
/// </summary>
public sealed class WeakCipherSuiteCheck : ISecurityCheck
{
    /// <summary>
    /// Static, so every instance and thread shares it. Under contention GetOrAdd may call Evaluate
    /// more than once for one suite; Evaluate has no side effects, so any duplicate result is
    /// equivalent.
    /// </summary>
    private static readonly ConcurrentDictionary<TlsCipherSuite, Verdict> Verdicts = new();

    public SecurityCheckDescriptor Descriptor { get; } = new(
        "FXZ-TLS-002",
        "Weak cipher suite negotiated",
        SecurityCheckCategory.Tls,
        SecuritySeverity.Medium,
        SecurityCheckNeeds.Connection)
    {
        Scope = SecurityFindingScope.Connection,
        Description = "The server chose a cipher suite with a known weakness (RC4, 3DES, DES, export or null " +
                      "encryption, anonymous key exchange, MD5, or CBC with a SHA-1 MAC). This is what the " +
                      "server picked from Draretix's offer; it says nothing about the original client.",
        Remediation = "Restrict the server to AEAD suites (AES-GCM, ChaCha20-Poly1305) and let it prefer them.",
        Cwe         = "CWE-327"
    };

    public void Inspect(ExchangeView exchange, FindingSink sink)
    {
        var connection = exchange.Connection;

        // TLS_NULL_WITH_NULL_NULL is the value for no suite agreed, so it is skipped rather than
        // reported as null encryption.
        if (connection?.SslInfo == null ||
            connection.SslInfo.NegotiatedCipherSuite == TlsCipherSuite.TLS_NULL_WITH_NULL_NULL)
            return;

        var verdict = Verdicts.GetOrAdd(connection.SslInfo.NegotiatedCipherSuite, Evaluate);

        if (verdict.Weakness == null)
            return;

        sink.Report(this, FindingEvidence
            .Connection("cipher suite", verdict.Name)
            .WithNote(verdict.Weakness));
    }

    private static Verdict Evaluate(TlsCipherSuite suite)
    {
        var name = suite.ToString();

        return new Verdict(name, Weakness(name));
    }

    /// <summary>
    /// The first matching rule wins, so order matters. TLS_RSA_WITH_3DES_EDE_CBC_SHA matches
    /// "_3DES_" and is reported as 3DES, so it never reaches the CBC-with-SHA-1 rule. Only the
    /// "_anon_" test ignores case, and the method returns null when no rule matches.
    /// </summary>
    internal static string? Weakness(string suiteName)
    {
        if (suiteName.Contains("_NULL_", StringComparison.Ordinal)) return "no encryption";
        if (suiteName.Contains("_EXPORT", StringComparison.Ordinal)) return "export-grade encryption";
        if (suiteName.Contains("_anon_", StringComparison.OrdinalIgnoreCase)) return "anonymous key exchange";
        if (suiteName.Contains("_RC4_", StringComparison.Ordinal)) return "RC4";
        if (suiteName.Contains("_3DES_", StringComparison.Ordinal)) return "3DES";

        if (suiteName.Contains("_DES_", StringComparison.Ordinal) ||
            suiteName.Contains("_DES40_", StringComparison.Ordinal))
            return "DES";

        if (suiteName.EndsWith("_MD5", StringComparison.Ordinal)) return "MD5";
        // This only catches SHA-1, because names ending "_CBC_SHA256" or "_CBC_SHA384" do not end
        // with this text.
        if (suiteName.EndsWith("_CBC_SHA", StringComparison.Ordinal)) return "CBC with a SHA-1 MAC";

        return null;
    }

    private readonly record struct Verdict(string Name, string? Weakness);
}
