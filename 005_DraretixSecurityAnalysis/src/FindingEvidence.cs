/*
 * Evidence keeps its raw value together with a redaction mode chosen by the factory method;
 * masking is applied only when GetExcerpt renders text, so Value itself stays raw. Each factory
 * fixes the location, and some fix the redaction too. WithNote copies everything and replaces only
 * the note.
 */
namespace Draretix.SecurityAnalysis;

using System;

/// <summary>
/// The part of the exchange that supports a finding, ready to be shown to the user and to secure-by-default redaction
/// (values are masked : a report or a build log must not leak the very token the proxy just detected).
/// </summary>
public readonly struct FindingEvidence
{
    private const int MaxExcerptLength = 200;

    private const string RedactedMarker = "<redacted>";

    /// <summary>
    /// Number of leading credential characters kept visible when the credential is long enough.
    /// </summary>
    private const int SecretShownLength = 4;

    // Anything shorter than this is fully masked : no part of it is shown.
    private const int SecretMinLengthToShow = 12;

    // Longest plausible auth scheme ("Negotiate") plus the separating space.
    private const int MaxSchemeLength = 20;

    private FindingEvidence(EvidenceLocation location, string name, ReadOnlyMemory<char> value, EvidenceRedaction redaction, string? note = null)
    {
        Location = location;
        Name = name;
        Value = value;
        Redaction = redaction;
        Note = note;
    }

    public EvidenceLocation Location { get; }

    public string Name { get; }

    public ReadOnlyMemory<char> Value { get; }

    public EvidenceRedaction Redaction { get; }

    public string? Note { get; }

    public static FindingEvidence RequestHeader(string name, ReadOnlyMemory<char> value, EvidenceRedaction redaction = EvidenceRedaction.None)
        => new(EvidenceLocation.RequestHeader, name, value, redaction);

    public static FindingEvidence ResponseHeader(string name, ReadOnlyMemory<char> value, EvidenceRedaction redaction = EvidenceRedaction.None)
        => new(EvidenceLocation.ResponseHeader, name, value, redaction);

    /// <summary>
    /// The default Value is empty, so GetExcerpt returns an empty string for a header that is
    /// missing.
    /// </summary>
    public static FindingEvidence MissingResponseHeader(string name)
        => new(EvidenceLocation.ResponseHeader, name, default, EvidenceRedaction.None);

    public static FindingEvidence Connection(string name, string value)
        => new(EvidenceLocation.Connection, name, value.AsMemory(), EvidenceRedaction.None);

    /// <summary>A name/value pair taken from the request URL : the value is always masked.</summary>
    public static FindingEvidence QueryParameter(ReadOnlyMemory<char> name, ReadOnlyMemory<char> value)
        => new(EvidenceLocation.Url, name.ToString(), value, EvidenceRedaction.Secret);

    public static FindingEvidence ResponseBody(string what, ReadOnlyMemory<char> value, EvidenceRedaction redaction = EvidenceRedaction.None)
        => new(EvidenceLocation.ResponseBody, what, value, redaction);

    /// <summary>
    /// Returns a copy because the struct is read-only; the original keeps its note.
    /// </summary>
    public FindingEvidence WithNote(string? note) => new(Location, Name, Value, Redaction, note);

    /// <summary>Report-ready excerpt with the secret replaced by a marker ; secure by default.</summary>
    public string GetExcerpt()
    {
        if (Value.IsEmpty)
            return string.Empty;

        var text = Redaction switch
        {
            EvidenceRedaction.CookieValue => RedactCookieValue(Value.Span),
            EvidenceRedaction.Secret      => RedactSecret(Value.Span),
            _                             => Value.ToString(),
        };

        // The cut comes after redaction, so a marker is never cut loose from its text; a
        // 250-character excerpt becomes its first 200 characters plus "…".
        return text.Length <= MaxExcerptLength ? text : text[..MaxExcerptLength] + "…";
    }

    /// <summary>
    /// "sid=abc123; Path=/" becomes "sid=&lt;redacted&gt;; Path=/"; input with no '=' or with an
    /// empty value is returned unchanged, since there is nothing to hide.
    /// </summary>
    private static string RedactCookieValue(ReadOnlySpan<char> setCookie)
    {
        var equals = setCookie.IndexOf('=');
        if (equals < 0)
            return setCookie.ToString();

        var afterEquals = setCookie[(equals + 1)..];
        var semicolon = afterEquals.IndexOf(';');
        var value = (semicolon < 0 ? afterEquals : afterEquals[..semicolon]).Trim();
        if (value.IsEmpty)
            return setCookie.ToString();

        var tail = semicolon < 0 ? ReadOnlySpan<char>.Empty : afterEquals[semicolon..];
        return setCookie[..(equals + 1)].ToString() + RedactedMarker + tail.ToString();
    }

    private static string RedactSecret(ReadOnlySpan<char> value)
    {
        // Keep the scheme of an Authorization header (Bearer, Basic...), drop the credential itself.
        var space = value.IndexOf(' ');
        // A scheme is kept only when the first space falls at index 1 to 20, so a value starting
        // with a space, or with its first space further in, is masked whole as the credential.
        var scheme = space > 0 && space <= MaxSchemeLength ? value[..(space + 1)] : ReadOnlySpan<char>.Empty;
        var credential = value[scheme.Length..];

        // "Bearer abcdefghijklmnop" keeps "Bearer " and a 16-character credential, so it shows
        // "Bearer abcd…<redacted>"; "Basic abc" has only 3 credential characters and shows "Basic
        // <redacted>".
        if (credential.Length < SecretMinLengthToShow)
            return scheme.ToString() + RedactedMarker;

        return scheme.ToString() + credential[..SecretShownLength].ToString() + "…" + RedactedMarker;
    }
}
