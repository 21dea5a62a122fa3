/*
 * Classifies a media type by comparing spans ignoring case, either against whole known names or
 * against a '+json' or '+xml' suffix or a 'text/' prefix. WithoutParameters should run first,
 * because the whole-name tests compare the entire span: 'text/html; charset=utf-8' passed
 * unstripped fails IsHtml. IsText and IsUserData are built from the narrower tests. IsText accepts
 * the urlencoded form type but not multipart/form-data.
 */
using System;

namespace Draretix.SecurityAnalysis.Parsing;

/// <summary>
/// Span based checks on a Content-Type value ("application/json; charset=utf-8").
/// No allocation: the content type sits on every exchange processed.
/// </summary>
public static class MediaTypes
{
    /// <summary>The media type part, parameters and surrounding whitespace removed.</summary>
    public static ReadOnlySpan<char> WithoutParameters(ReadOnlySpan<char> contentType)
    {
        // Example: ' Application/JSON ; charset=utf-8' gives 'Application/JSON', which IsJson
        // accepts. Without a ';' the whole value is only trimmed.
        var separator = contentType.IndexOf(';');
        return (separator < 0 ? contentType : contentType[..separator]).Trim();
    }

    /// <summary>True for content that the browser would run as markup.</summary>
    public static bool IsHtml(ReadOnlySpan<char> mediaType)
        => Is(mediaType, "text/html") || Is(mediaType, "application/xhtml+xml");

    /// <summary>True for JSON, including structured syntax suffixes.</summary>
    public static bool IsJson(ReadOnlySpan<char> mediaType)
        => Is(mediaType, "application/json") || mediaType.EndsWith("+json".AsSpan(), StringComparison.OrdinalIgnoreCase);

    /// <summary>True for XML, including structured syntax suffixes.</summary>
    public static bool IsXml(ReadOnlySpan<char> mediaType)
    {
        if (Is(mediaType, "application/xml") || Is(mediaType, "text/xml"))
        {
            return true;
        }

        // The suffix rule would also take SVG images and XHTML, so these two are excluded. XHTML
        // counts as HTML through IsHtml instead.
        return mediaType.EndsWith("+xml".AsSpan(), StringComparison.OrdinalIgnoreCase)
               && !Is(mediaType, "image/svg+xml")
               && !Is(mediaType, "application/xhtml+xml");
    }

    /// <summary>
    /// Both form encodings count, multipart included.
    /// </summary>
    public static bool IsForm(ReadOnlySpan<char> mediaType)
        => Is(mediaType, "application/x-www-form-urlencoded") || Is(mediaType, "multipart/form-data");

    /// <summary>Scripts and stylesheets.</summary>
    public static bool IsScriptOrStyle(ReadOnlySpan<char> mediaType)
        => Is(mediaType, "text/javascript") || Is(mediaType, "application/javascript")
           || Is(mediaType, "application/x-javascript") || Is(mediaType, "text/css");

    /// <summary>Anything whose body the shape detectors should read.</summary>
    public static bool IsText(ReadOnlySpan<char> mediaType)
        => mediaType.StartsWith("text/".AsSpan(), StringComparison.OrdinalIgnoreCase)
           || IsHtml(mediaType) || IsJson(mediaType) || IsXml(mediaType) || IsScriptOrStyle(mediaType)
           || Is(mediaType, "application/x-www-form-urlencoded")
           || Is(mediaType, "application/graphql")
           || Is(mediaType, "application/x-ndjson");

    /// <summary>Content a person could have typed into the page.</summary>
    public static bool IsUserData(ReadOnlySpan<char> mediaType)
        => IsHtml(mediaType) || IsJson(mediaType) || IsXml(mediaType) || Is(mediaType, "text/plain");

    /// <summary>
    /// Compares the whole span ignoring case, so parameters or spaces left in it make the test
    /// fail.
    /// </summary>
    private static bool Is(ReadOnlySpan<char> mediaType, string expected)
        => mediaType.Equals(expected.AsSpan(), StringComparison.OrdinalIgnoreCase);
}
