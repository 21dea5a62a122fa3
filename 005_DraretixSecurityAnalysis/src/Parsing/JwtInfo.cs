/*
 * Recognises JWT-shaped strings and pulls the algorithm and three time claims out of a
 * three-segment token. LooksLikeJwt is a cheap test on characters and dots. TryParse then splits
 * the token and passes the header and the payload to TryReadJson in turn, and ReadAlgorithm and
 * ReadSeconds turn single JSON values into a string or a count of seconds. Only the header
 * supplies the algorithm and only the payload supplies the times; the third segment is never read.
 * A parsed token also keeps the evidence and capture key the caller gave.
 */
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Text.Json;

namespace Draretix.SecurityAnalysis.Parsing;

/// <summary>
/// The two JSON objects of a JSON Web Token, parsed for the checks that look at
/// the token itself.
/// </summary>
public readonly partial struct JwtInfo
{
    private const int StackBufferSize = 1024;

    private JwtInfo(
        FindingEvidence source,
        ReadOnlyMemory<char> sourceKey,
        string algorithm,
        long? expiresAt,
        long? issuedAt,
        long? notBefore)
    {
        Source = source;
        SourceKey = sourceKey;
        Algorithm = algorithm;
        ExpiresAt = expiresAt;
        IssuedAt = issuedAt;
        NotBefore = notBefore;
    }

    /// <summary>Where the token was found.</summary>
    public FindingEvidence Source { get; }

    /// <summary>Capture key of the cookie it was read from, empty otherwise.</summary>
    public ReadOnlyMemory<char> SourceKey { get; }

    /// <summary>The "alg" member of the protected header.</summary>
    public string Algorithm { get; }

    /// <summary>
    /// ExpiresAt, IssuedAt and NotBefore come from the payload segment only, and each is null when
    /// the payload gives no value for it.
    /// </summary>
    public long? ExpiresAt { get; }

    public long? IssuedAt { get; }

    public long? NotBefore { get; }

    /// <summary>
    /// True when the value has the shape of a JWT: three or five segments, Base64url
    /// text, starting with "eyJ" (a base64 JSON object).
    /// </summary>
    public static bool LooksLikeJwt(ReadOnlySpan<char> value)
    {
        // A value under 20 characters, or one not starting with eyJ, is rejected before the
        // character scan.
        if (value.Length < 20 || !value.StartsWith("eyJ".AsSpan(), StringComparison.Ordinal))
        {
            return false;
        }

        var dots = 0;
        // Letters, digits, '-', '_' and '=' padding are accepted between the dots. Any other
        // character, a space for example, rejects the value.
        foreach (var c in value)
        {
            if (c == '.')
            {
                dots++;
            }
            else if (!char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_' && c != '=')
            {
                return false;
            }
        }

        // header.payload.signature, or header.encrypted-key.iv.ciphertext.tag (JWE).
        return dots == 2 || dots == 4;
    }

    public static bool TryParse(ReadOnlyMemory<char> token, FindingEvidence source, ReadOnlyMemory<char> sourceKey, out JwtInfo jwt)
    {
        jwt = default;
        var value = token.Span;

        // first must be positive: a leading dot (an empty header) or no dot at all fails.
        var first = value.IndexOf('.');
        if (first <= 0)
        {
            return false;
        }

        var rest = value[(first + 1)..];
        // Exactly two dots are required. 'h.p.s' passes, 'h.p' has no second dot, and 'h.p.s.x'
        // has a third.
        var second = rest.IndexOf('.');
        if (second < 0 || rest[(second + 1)..].Contains('.'))
        {
            // Only the three-segment payload is inspected; JWE tokens are opaque.
            return false;
        }

        string? algorithm = null;
        long? expiresAt = null, issuedAt = null, notBefore = null;

        // The header must parse and must name an algorithm, or there is no result.
        if (!TryReadJson(value[..first], ref algorithm, ref expiresAt, ref issuedAt, ref notBefore)
            || algorithm is null)
        {
            return false;
        }

        // Times read from the header are dropped here, so only the claims from the payload are
        // kept.
        expiresAt = issuedAt = notBefore = null;
        // A throwaway target, so an alg member in the payload cannot replace the algorithm taken
        // from the header.
        string? ignored = null;

        if (!TryReadJson(rest[..second], ref ignored, ref expiresAt, ref issuedAt, ref notBefore))
        {
            return false;
        }

        jwt = new JwtInfo(source, sourceKey, algorithm, expiresAt, issuedAt, notBefore);
        return true;
    }

    /// <summary>
    /// Literal strings for the usual algorithms, so the common cases don't allocate.
    /// </summary>
    private static string ReadAlgorithm(ref Utf8JsonReader reader)
    {
        if (reader.ValueTextEquals("RS256"u8))
        {
            return "RS256";
        }

        if (reader.ValueTextEquals("HS256"u8))
        {
            return "HS256";
        }

        if (reader.ValueTextEquals("ES256"u8))
        {
            return "ES256";
        }

        // Any other algorithm name is allocated as a new string.
        return reader.GetString()!;
    }

    private static long? ReadSeconds(ref Utf8JsonReader reader)
    {
        // Moves from the property name onto its value. A string, object or null gives null. Skip
        // steps over a whole object or array, so the caller stays on the right token.
        reader.Read();
        if (reader.TokenType != JsonTokenType.Number)
        {
            reader.Skip();
            return null;
        }

        // Integers that fit in a long are returned as they are. 1700000000.9 takes the double path
        // and becomes 1700000000, because the cast truncates. A value outside the long range, such
        // as 1e19, gives null instead of reaching the cast.
        return reader.TryGetInt64(out var seconds)
            ? seconds
            // NumericDate is in seconds and may carry a fraction; truncation is fine.
            : reader.TryGetDouble(out var value) && value is > -9.223372036854776E18 and < 9.223372036854776E18
                ? (long)value
                : null;
    }
}
