/*
 * One Set-Cookie header is parsed into slices of the original memory, without copying: name and
 * value come from the part before the first ';', and the attributes that follow are split on ';'
 * and matched by name, without regard to case. Only Secure, HttpOnly, SameSite, Domain and a
 * non-positive Max-Age are read; anything else is skipped. "sid=abc; Path=/; Secure; HttpOnly;
 * SameSite=Lax" gives name "sid", value "abc", Secure, HttpOnly, Lax, no domain and no deletion.
 */
namespace Draretix.SecurityAnalysis;

using System;
using System.Globalization;

/// <summary>
/// A response cookie read from one Set-Cookie header. Kept as spans over the source string : fields are exposed
/// as ReadOnlyMemory so one allocation-free parse can serve several checks and any number of cookies.
/// </summary>
public readonly struct SetCookieInfo
{
    private SetCookieInfo(
        ReadOnlyMemory<char> raw,
        ReadOnlyMemory<char> name,
        ReadOnlyMemory<char> value,
        ReadOnlyMemory<char> domain,
        bool secure,
        bool httpOnly,
        CookieSameSite sameSite,
        bool isDeletion)
    {
        Raw = raw;
        Name = name;
        Value = value;
        Domain = domain;
        Secure = secure;
        HttpOnly = httpOnly;
        SameSite = sameSite;
        IsDeletion = isDeletion;
    }

    public ReadOnlyMemory<char> Raw { get; }

    public ReadOnlyMemory<char> Name { get; }

    public ReadOnlyMemory<char> Value { get; }

    public ReadOnlyMemory<char> Domain { get; }

    public bool Secure { get; }

    public bool HttpOnly { get; }

    public CookieSameSite SameSite { get; }

    /// <summary>Empty value, or Max-Age=0 or negative : the cookie is being deleted, no risk to flag.</summary>
    public bool IsDeletion { get; }

    public static bool TryParse(ReadOnlyMemory<char> raw, out SetCookieInfo cookie)
    {
        cookie = default;

        var span = raw.Span;
        var firstSemicolon = span.IndexOf(';');
        var nameValue = firstSemicolon < 0 ? raw : raw.Slice(0, firstSemicolon);

        var nameValueSpan = nameValue.Span;
        var equals = nameValueSpan.IndexOf('=');
        // Rejects a header with no '=' and one starting with '=', such as "=abc", since neither
        // has a name.
        if (equals <= 0)
            return false;

        var name = nameValue.Slice(0, equals).Trim();
        var value = nameValue.Slice(equals + 1).Trim();
        // Also rejects a name made only of spaces, such as "  =x", which passes the first test but
        // trims to nothing.
        if (name.IsEmpty)
            return false;

        ReadOnlyMemory<char> domain = default;
        var secure = false;
        var httpOnly = false;
        var sameSite = CookieSameSite.Unspecified;
        // An empty value is taken as a deletion from the start; a later Max-Age is only ever able
        // to set this flag, never clear it.
        var isDeletion = value.IsEmpty;

        var attributes = firstSemicolon < 0 ? ReadOnlyMemory<char>.Empty : raw.Slice(firstSemicolon + 1);
        while (!attributes.IsEmpty)
        {
            var next = attributes.Span.IndexOf(';');
            var attribute = (next < 0 ? attributes : attributes.Slice(0, next)).Trim();
            // The remainder moves past the consumed ';', so "a=b;; Secure" yields one empty
            // segment, which is skipped, and then Secure.
            attributes = next < 0 ? ReadOnlyMemory<char>.Empty : attributes.Slice(next + 1);

            if (attribute.IsEmpty)
                continue;

            var attributeEquals = attribute.Span.IndexOf('=');
            var attributeName = (attributeEquals < 0 ? attribute : attribute.Slice(0, attributeEquals)).Trim();
            // An attribute without '=' gets an empty value, so a bare "SameSite" ends up as
            // Unspecified.
            var attributeValue = attributeEquals < 0 ? ReadOnlyMemory<char>.Empty : attribute.Slice(attributeEquals + 1).Trim();

            var attributeNameSpan = attributeName.Span;
            if (attributeNameSpan.Equals("secure".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                secure = true;
            }
            else if (attributeNameSpan.Equals("httponly".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                httpOnly = true;
            }
            else if (attributeNameSpan.Equals("samesite".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                // If SameSite appears twice, the last one wins; values other than Strict, Lax or
                // None give Unspecified.
                sameSite = ParseSameSite(attributeValue.Span);
            }
            else if (attributeNameSpan.Equals("domain".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                // The domain is kept exactly as written, leading dot included, and a later Domain
                // replaces an earlier one.
                domain = attributeValue;
            }
            else if (attributeNameSpan.Equals("max-age".AsSpan(), StringComparison.OrdinalIgnoreCase)
                     && long.TryParse(attributeValue.Span, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var maxAge)
                     && maxAge <= 0)
            {
                // "Max-Age=0" and "Max-Age=-1" mark a deletion; a value that does not parse, such
                // as "abc", is ignored, and an Expires date is never read.
                isDeletion = true;
            }
        }

        // Raw keeps the whole header, attributes included, for checks that show or mask it.
        cookie = new SetCookieInfo(raw, name, value, domain, secure, httpOnly, sameSite, isDeletion);
        return true;
    }

    private static CookieSameSite ParseSameSite(ReadOnlySpan<char> value)
    {
        if (value.Equals("strict".AsSpan(), StringComparison.OrdinalIgnoreCase))
            return CookieSameSite.Strict;

        if (value.Equals("lax".AsSpan(), StringComparison.OrdinalIgnoreCase))
            return CookieSameSite.Lax;

        if (value.Equals("none".AsSpan(), StringComparison.OrdinalIgnoreCase))
            return CookieSameSite.None;

        return CookieSameSite.Unspecified;
    }
}
