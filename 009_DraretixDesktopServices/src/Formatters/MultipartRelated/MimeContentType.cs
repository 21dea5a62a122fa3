/*
 * Parses a Content-Type style header into a lowercase media type and a case-insensitive parameter
 * map. Parse splits on semicolons that lie outside double quotes via SplitOutsideQuotes and takes
 * the first segment as the media type. Each later name=value segment becomes a parameter, after
 * Unquote strips surrounding quotes and backslash escapes. Malformed parameter segments are
 * skipped rather than failing the parse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Draretix.Desktop.Services.Formatters.MultipartRelated;

/// <summary>
///     Parsed Content-Type or MIME part header value (media type + parameters)
/// </summary>
public sealed class MimeContentType
{
    private MimeContentType(string mediaType, Dictionary<string, string> parameters)
    {
        MediaType = mediaType;
        Parameters = parameters;
    }

    /// <summary>
    ///     Lowercase media type, parameters excluded
    /// </summary>
    public string MediaType { get; }

    /// <summary>
    /// Keys are compared case-insensitively, and a repeated parameter name keeps its last value.
    /// </summary>
    public IReadOnlyDictionary<string, string> Parameters { get; }

    /// <summary>
    ///     Case-insensitive parameter lookup, null when the parameter is absent
    /// </summary>
    public string? this[string parameterName] =>
        Parameters.TryGetValue(parameterName, out var value) ? value : null;

    /// <summary>
    ///     Parses a header value of the form
    ///     <code>media/type; param1=value1; param2="quoted value"</code>
    /// </summary>
    public static MimeContentType? Parse(string? headerValue)
    {
        if (string.IsNullOrWhiteSpace(headerValue))
            return null;

        var segments = SplitOutsideQuotes(headerValue, ';');

        if (segments.Count == 0)
            return null;

        var mediaType = segments[0].Trim().ToLowerInvariant();

        // A slash is required, so "text" alone or "; charset=x" returns null.
        if (mediaType.Length == 0 || !mediaType.Contains('/'))
            return null;

        var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var segment in segments.Skip(1))
        {
            var separatorIndex = segment.IndexOf('=');

            // Segments without '=' or starting with it, such as "flag" or "=x", are ignored.
            if (separatorIndex <= 0)
                continue;

            var name = segment.Substring(0, separatorIndex).Trim();
            var value = segment.Substring(separatorIndex + 1).Trim();

            // Catches names that are only whitespace, as in " =x".
            if (name.Length == 0)
                continue;

            parameters[name] = Unquote(value);
        }

        return new MimeContentType(mediaType, parameters);
    }

    internal static List<string> SplitOutsideQuotes(string input, char separator)
    {
        var segments = new List<string>();
        var buffer = new StringBuilder();
        var inQuotes = false;

        for (var i = 0; i < input.Length; i++)
        {
            var character = input[i];

            // Inside quotes, a backslash and the character after it are copied together, so an
            // escaped quote does not end the quoted run.
            if (character == '\\' && inQuotes && i + 1 < input.Length)
            {
                buffer.Append(character).Append(input[++i]);
                continue;
            }

            if (character == '"')
            {
                // Quote characters are kept in the segment for Unquote to remove. An unbalanced
                // quote puts the rest of the input into one segment.
                inQuotes = !inQuotes;
                buffer.Append(character);
                continue;
            }

            if (character == separator && !inQuotes)
            {
                segments.Add(buffer.ToString());
                buffer.Clear();
                continue;
            }

            buffer.Append(character);
        }

        // A trailing separator adds no empty final segment, so "a;b;" gives two segments. An empty
        // middle segment, as in "a;;b", is kept.
        if (buffer.Length > 0)
            segments.Add(buffer.ToString());

        return segments;
    }

    internal static string Unquote(string value)
    {
        // Inside double quotes, each backslash escape is reduced to the escaped character, so a
        // backslash before a quote yields a bare quote. A lone trailing backslash is kept.
        if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
        {
            var inner = value.Substring(1, value.Length - 2);
            var builder = new StringBuilder(inner.Length);

            for (var i = 0; i < inner.Length; i++)
            {
                if (inner[i] == '\\' && i + 1 < inner.Length)
                    builder.Append(inner[++i]);
                else
                    builder.Append(inner[i]);
            }

            return builder.ToString();
        }

        // Single-quoted values are stripped without any escape processing.
        if (value.Length >= 2 && value[0] == '\'' && value[value.Length - 1] == '\'')
            return value.Substring(1, value.Length - 2);

        return value;
    }
}
