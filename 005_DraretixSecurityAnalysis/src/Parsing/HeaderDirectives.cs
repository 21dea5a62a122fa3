/*
 * Reads directives of the form name or name=value from a header value split on a separator the
 * caller chooses, and tests comma-separated token lists. Has and TryGetSeconds are built on
 * TryGet, and every name or token comparison ignores case.
 */
using System.Globalization;

namespace Draretix.SecurityAnalysis.Parsing;

public static class HeaderDirectives
{
    /// <summary>
    /// The first matching directive wins. Without '=' the value is empty but the result is still
    /// true, and a quoted value loses its quotes, so max-age="60" gives 60.
    /// </summary>
    public static bool TryGet(ReadOnlySpan<char> headerValue, char separator, ReadOnlySpan<char> name, out ReadOnlySpan<char> value)
    {
        while (!headerValue.IsEmpty) {
            int boundary = headerValue.IndexOf(separator);
            var directive = (boundary < 0 ? headerValue : headerValue[..boundary]).Trim();
            headerValue = boundary < 0 ? ReadOnlySpan<char>.Empty : headerValue[(boundary + 1)..];

            int assignment = directive.IndexOf('=');
            var directiveName = (assignment < 0 ? directive : directive[..assignment]).TrimEnd();
            if (directiveName.Equals(name, StringComparison.OrdinalIgnoreCase)) {
                value = assignment < 0 ? ReadOnlySpan<char>.Empty : directive[(assignment + 1)..].Trim().Trim('"');
                return true;
            }
        }

        value = default;
        return false;
    }

    public static bool Has(ReadOnlySpan<char> headerValue, char separator, ReadOnlySpan<char> name)
    {
        return TryGet(headerValue, separator, name, out _);
    }

    public static bool TryGetSeconds(ReadOnlySpan<char> headerValue, char separator, ReadOnlySpan<char> name, out long seconds)
    {
        // seconds stays 0 unless the directive exists and its value is a plain integer with an
        // optional sign: "-5" gives -5, while an empty value, "1e3" or a number beyond the range
        // of long gives false.
        seconds = 0;
        return TryGet(headerValue, separator, name, out var value)
               && long.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out seconds);
    }

    /// <summary>
    /// Only whole tokens match: "nosniff" matches "NoSniff, x" but not "nosniffing".
    /// </summary>
    public static bool HasToken(ReadOnlySpan<char> headerValue, ReadOnlySpan<char> token)
    {
        while (!headerValue.IsEmpty) {
            int boundary = headerValue.IndexOf(',');
            var current = (boundary < 0 ? headerValue : headerValue[..boundary]).Trim();
            headerValue = boundary < 0 ? ReadOnlySpan<char>.Empty : headerValue[(boundary + 1)..];
            if (current.Equals(token, StringComparison.OrdinalIgnoreCase)) {
                return true;
            }
        }

        return false;
    }
}
