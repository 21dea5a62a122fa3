/*
 * Searches a response body for a PEM private key header and for credentials in a fixed set of
 * provider formats. Inspect runs InspectPrivateKeys first and then walks Formats in order.
 * InspectFormat finds a prefix, measures the run of allowed characters after it and reports the
 * first run whose length fits. Report sends each finding to the sink with the format key as
 * subject, redacting provider values as secrets.
 */
namespace Draretix.SecurityAnalysis.Checks.Body;

/// <summary>
/// Credentials of both kinds, in what the server sends: a private key, and the keys of
/// the providers that people still paste into pages by mistake. Provider keys are
/// redacted in the output.
/// </summary>
/// <remarks>
/// Only credential formats that are safe to recognise: they always carry their prefix, they
/// are long and random, so a match out of them is very sure. Generic patterns (API key,
/// password=…) were left out, they would be right very often and, as importantly, wrong
/// very often.
/// </remarks>
public sealed class SecretInResponseBodyCheck : ISecurityCheck
{
    private const string Alphanumeric = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

    public SecurityCheckDescriptor Descriptor { get; } = new(
        "FXZ-SECRET-004",
        "Secret in a response body",
        SecurityCheckCategory.Secret, SecuritySeverity.High,
        SecurityCheckNeeds.ResponseBody)
    {
        Description =
            "The response contains a private key or a credential in a provider's format " +
            "(AWS, GitHub, Slack, Stripe). Anyone who can make the same request, or read a " +
            "cache or a log that keeps the response, gets it.",
        Remediation =
            "Remove the secret from what the server sends, then revoke and replace it: it " +
            "must be considered disclosed. Keep secrets on the server and give the client a " +
            "short-lived, narrowly scoped token instead.",
        Cwe = "CWE-200"
    };
    
    /// <summary>
    /// Needles, searched with <c>IndexOf</c>: no pattern compilation, no allocation on
    /// the first check. Most bodies are HTML or JSON and contain none of these, so the
    /// cost of the whole check is mostly this scan.
    /// </summary>
    private static readonly SecretFormat[] Formats =
    [
        new("aws-access-key", "AWS access key id", "AKIA", "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 16, 16),
        new("github-token", "GitHub token", "ghp_", Alphanumeric, 36, 255),
        new("github-token", "GitHub token", "gho_", Alphanumeric, 36, 255),
        new("github-token", "GitHub token", "ghs_", Alphanumeric, 36, 255),
        new("github-token", "GitHub token", "github_pat_", Alphanumeric + "_", 60, 255),
        new("slack-token", "Slack token", "xoxb-", Alphanumeric + "-", 24, 255),
        new("slack-token", "Slack token", "xoxp-", Alphanumeric + "-", 24, 255),
        new("stripe-secret-key", "Stripe secret key", "sk_live_", Alphanumeric, 24, 255)
    ];

    private const string PrivateKeyKey = "private-key";
    private const string PemStart = "-----BEGIN ";
    private const string PemPrivateKey = "PRIVATE KEY-----";

    public void Inspect(ExchangeView exchange, FindingSink sink)
    {
        var body = exchange.ResponseBodyText;
        if (body.IsEmpty)
            return;

        InspectPrivateKeys(body, sink);

        // lastReported skips a format whose Key was just reported, so the four github-token
        // entries give at most one GitHub finding. This works only because entries with the same
        // Key sit next to each other in Formats.
        string? lastReported = null;
        foreach (var format in Formats)
        {
            if (format.Key != lastReported && InspectFormat(format, body, sink))
                lastReported = format.Key;
        }
    }

    private void InspectPrivateKeys(ReadOnlyMemory<char> body, FindingSink sink)
    {
        var span = body.Span;
        for (var begin = span.IndexOf(PemStart, StringComparison.Ordinal); begin >= 0;)
        {
            // The label must end within 64 characters of the start, which -----BEGIN RSA PRIVATE
            // KEY----- easily does. A -----BEGIN not followed by PRIVATE KEY----- on the same line
            // is passed over.
            var header = span.Slice(begin, Math.Min(64, span.Length - begin));
            var end = header.IndexOf(PemPrivateKey, StringComparison.Ordinal);

            // PEM does not contain line ends inside a header, so a stray diagram does not
            // turn into a finding.
            if (end >= 0 && header[..end].IndexOfAny('\r', '\n') < 0)
            {
                // The evidence runs from -----BEGIN to the closing dashes, so no key material is
                // copied and no redaction is used. Only the first private key in the body is
                // reported.
                Report(sink, PrivateKeyKey, "private key", body.Slice(begin, end + PemPrivateKey.Length), EvidenceRedaction.None);
                return;
            }

            // The next search starts after this -----BEGIN, so a certificate or public key block
            // ahead of the private key does not stop the scan.
            var next = span[(begin + PemStart.Length)..].IndexOf(PemStart, StringComparison.Ordinal);
            begin = next < 0 ? -1 : begin + PemStart.Length + next;
        }
    }

    private bool InspectFormat(SecretFormat format, ReadOnlyMemory<char> body, FindingSink sink)
    {
        var span = body.Span;
        for (var position = 0; position < span.Length;)
        {
            var index = span[position..].IndexOf(format.Prefix, StringComparison.Ordinal);
            if (index < 0)
                return false;

            var start = position + index;
            var valueStart = start + format.Prefix.Length;
            var length = 0;
            // length may reach MaxLength + 1, so an overlong run can be told apart. For AKIA,
            // exactly 16 uppercase letters or digits pass the length test below, while a run of 17
            // fails it.
            while (valueStart + length < span.Length && length <= format.MaxLength
                                                     && format.Alphabet.Contains(span[valueStart + length]))
                length++;

            // The scan resumes past the whole run whether or not it is reported, so a rejected
            // candidate is never examined again.
            position = valueStart + length;

            // Inside a longer token, or not the length of a real key.
            if (start > 0 && char.IsAsciiLetterOrDigit(span[start - 1]))
                continue;
            if (length < format.MinLength || length > format.MaxLength)
                continue;

            // The evidence spans the prefix plus the value, for example 4 + 16 = 20 characters for
            // an AWS key id, and returning true stops this format after its first match.
            Report(sink, format.Key, format.Name, body.Slice(start, format.Prefix.Length + length), EvidenceRedaction.Secret);
            return true;
        }

        return false;
    }

    private void Report(FindingSink sink, string key, string what, ReadOnlyMemory<char> value,
        EvidenceRedaction redaction)
        => sink.Report(this, FindingEvidence.ResponseBody(what, value, redaction), key.AsMemory());

    /// <summary>
    /// MinLength and MaxLength count only the characters after Prefix, and Alphabet lists every
    /// character allowed there.
    /// </summary>
    private sealed record SecretFormat(string Key, string Name, string Prefix, string Alphabet, int MinLength, int MaxLength);
}
