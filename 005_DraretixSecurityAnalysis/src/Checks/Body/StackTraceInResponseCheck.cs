/*
 * Looks for a server stack trace in the body of an error response. Each format pairs an opening
 * marker with a frame marker. The first format whose opening is followed by a matching frame
 * yields the only finding, carrying the trimmed line holding the opening and the platform key.
 * Frame markers ending in "at " must also be followed by a call or a file position.
 */
using System.Buffers;

namespace Draretix.SecurityAnalysis.Checks.Body;

public sealed class StackTraceInResponseCheck : ISecurityCheck
{
    /// <summary>
    /// The first match wins, so a Node trace whose body also contains "Exception" meets the second
    /// java entry first and is reported as java.
    /// </summary>
    private static readonly TraceFormat[] Formats =
    [
        new("python", "Traceback (most recent call last)", "  File \""),
        new("php", "Stack trace:", "#0 "),
        new("php", "Fatal error: Uncaught", " in /"),
        new("java", "Exception", "\tat "),
        new("java", "Exception", "\n    at "),
        new("dotnet", "Exception", "\n   at "),
        new("node", "Error", "\n    at "),
        new("ruby", "Error", ":in `"),
    ];

    public SecurityCheckDescriptor Descriptor { get; } = new(
        "FXZ-LEAK-003",
        "Stack trace in an error response",
        SecurityCheckCategory.Leak,
        SecuritySeverity.Low,
        SecurityCheckNeeds.ResponseHeaders | SecurityCheckNeeds.ResponseBody)
    {
        Description = "The error page shows the server's stack trace: file paths, class and library names, sometimes the query " +
                      "or the value that failed. It tells an attacker what runs behind the site and where to push.",
        Remediation = "Turn off detailed error pages outside development and answer errors with a generic message " +
                      "and a reference to look up in the server log.",
        Cwe = "CWE-209",
        DocumentationUrl = "https://owasp.org/www-community/Improper_Error_Handling"
    };

    public void Inspect(ExchangeView exchange, FindingSink sink)
    {
        if (exchange.StatusCode < 400)
        {
            return;
        }

        var text = exchange.ResponseBodyText;

        if (text.IsEmpty)
        {
            return;
        }

        var span = text.Span;

        foreach (var format in Formats)
        {
            // Only the first occurrence of the opening is tried, using a case-sensitive ordinal
            // search.
            var open = span.IndexOf(format.Opening.AsSpan(), StringComparison.Ordinal);

            // The frame is searched from the opening onward, so frames printed before it don't
            // count.
            if (open < 0 || !HasFrame(span[open..], format.Frame))
            {
                continue;
            }

            sink.Report(this, FindingEvidence.ResponseBody("stack trace", LineAt(text, open)), format.Key.AsMemory());

            return;
        }
    }

    private static bool HasFrame(ReadOnlySpan<char> text, string frame)
    {
        // This is true for the java, dotnet and node markers; the other markers succeed on their
        // first hit.
        var requirePosition = frame.EndsWith("at ", StringComparison.Ordinal);

        while (true)
        {
            var mark = text.IndexOf(frame.AsSpan(), StringComparison.Ordinal);

            if (mark < 0)
            {
                return false;
            }

            text = text[(mark + frame.Length)..];

            if (!requirePosition)
            {
                return true;
            }

            var lineEnd = text.IndexOfAny(['\r', '\n']);
            var line = lineEnd < 0 ? text : text[..lineEnd];

            var openParen = line.IndexOf('(');

            // This is the call shape: in "\tat com.app.Main.run(Main.java:12)", "(" sits at 16,
            // after the dotted name "com.app.Main.run", and a ")" follows it.
            if (openParen > 0 && line[openParen..].Contains(')') && line[..openParen].Contains('.'))
            {
                return true;
            }

            var colon = line.LastIndexOf(':');

            // This is the position shape: "/srv/app.js:10:5" ends in a digit and has a digit
            // before its last colon.
            if (colon > 0 && colon < line.Length - 1 && char.IsAsciiDigit(line[^1]) && char.IsAsciiDigit(line[colon - 1]))
            {
                return true;
            }
        }
    }

    private static ReadOnlyMemory<char> LineAt(ReadOnlyMemory<char> text, int position)
    {
        var span = text.Span;
        // With no line break before the position, the search returns -1, so the line starts at 0.
        var start = span[..position].LastIndexOfAny(['\r', '\n']) + 1;
        var stop = span[position..].IndexOfAny(['\r', '\n']);
        var end = stop < 0 ? span.Length : position + stop;

        return text[start..end].Trim();
    }

    private sealed record TraceFormat(string Key, string Opening, string Frame);
}
