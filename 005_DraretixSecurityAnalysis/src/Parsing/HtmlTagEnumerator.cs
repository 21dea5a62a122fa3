/*
 * Finds opening tags one at a time in a text buffer, keeping only a read position between calls.
 * Each MoveNext scans forward from that position to the next opening tag, builds an HtmlTag of
 * slices over the same memory and leaves the position just past the tag. Comments, closing tags
 * and stray '<' characters are passed over. After a script or style opening tag the position jumps
 * to its closing text. GetEnumerator returns the struct by value, so foreach advances a copy and
 * the original keeps its position.
 */
using System;

namespace Draretix.SecurityAnalysis.Parsing;

/// <summary>
/// Walks an HTML document tag by tag, without building a full DOM and without
/// decoding entities: only tag boundaries and attribute values are needed, and
/// they are plain text in the source.
///
/// Script and style bodies are skipped: they can contain quoted markup that would
/// read as tags.
/// </summary>
public struct HtmlTagEnumerator
{
    private readonly ReadOnlyMemory<char> _html;
    private int _position;

    public HtmlTagEnumerator(ReadOnlyMemory<char> html)
    {
        _html = html;
    }

    public HtmlTag Current { get; private set; }

    public HtmlTagEnumerator GetEnumerator() => this;

    public bool MoveNext()
    {
        var span = _html.Span;

        while (_position < span.Length)
        {
            var open = span[_position..].IndexOf('<');
            if (open < 0)
            {
                break;
            }

            var tagStart = _position + open;
            var rest = span[tagStart..];

            if (rest.StartsWith("<!--".AsSpan(), StringComparison.Ordinal))
            {
                var close = rest.IndexOf("-->".AsSpan(), StringComparison.Ordinal);
                _position = close < 0 ? span.Length : tagStart + close + 3;
                continue;
            }

            if (rest.Length < 2 || !char.IsAsciiLetter(rest[1]))
            {
                // '</x', '<!...', or a '<' in text.
                _position = tagStart + 1;
                continue;
            }

            // The name starts at the letter after '<' and takes letters, digits and '-'. For
            // '<my-el x>' nameLength ends at 5.
            var nameLength = 1;
            while (nameLength + 1 < rest.Length && (char.IsAsciiLetterOrDigit(rest[nameLength + 1]) || rest[nameLength + 1] == '-'))
            {
                nameLength++;
            }

            // tagEnd is an index into rest, which starts at the '<'.
            var tagEnd = FindTagEnd(rest);
            if (tagEnd < 0)
            {
                // Unterminated tag: stop rather than report a garbled tag.
                break;
            }

            var name = _html.Slice(tagStart + 1, nameLength);
            // Attributes run from just after the name to just before '>'. For '<div class=a>',
            // tagEnd is 12 and nameLength is 3, which gives the 8 characters ' class=a'.
            var attributes = _html.Slice(tagStart + 1 + nameLength, tagEnd - 1 - nameLength);
            Current = new HtmlTag(name, attributes, _html.Slice(tagStart, tagEnd + 1));

            _position = tagStart + tagEnd + 1;

            // The body is skipped by moving to its closing text. That closing tag starts with
            // '</', so the next call passes over it like any other. Without a closing tag, the
            // rest of the document is skipped.
            if (Current.Is("script") || Current.Is("style"))
            {
                var closing = Current.Is("script") ? "</script" : "</style";
                var bodyEnd = span[_position..].IndexOf(closing.AsSpan(), StringComparison.OrdinalIgnoreCase);
                _position = bodyEnd < 0 ? span.Length : _position + bodyEnd;
            }

            return true;
        }

        // Leaves the enumerator exhausted, so later calls return false at once.
        _position = span.Length;
        return false;
    }

    /// <summary>
    /// Index of the '>' that closes the tag, quoted attribute values skipped over.
    /// </summary>
    private static int FindTagEnd(ReadOnlySpan<char> tag)
    {
        // The loop starts at 1, so the opening '<' is never examined. An unbalanced quote makes
        // the result -1, and that stops the whole enumeration, not just this tag.
        var quote = '\0';

        for (var i = 1; i < tag.Length; i++)
        {
            var c = tag[i];

            if (quote != '\0')
            {
                if (c == quote)
                {
                    quote = '\0';
                }
            }
            else if (c is '"' or '\'')
            {
                quote = c;
            }
            else if (c == '>')
            {
                return i;
            }
        }

        return -1;
    }
}
