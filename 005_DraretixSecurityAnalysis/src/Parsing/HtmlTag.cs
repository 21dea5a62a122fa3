/*
 * Holds one tag as three slices of the source text and reads attribute values out of the
 * attributes slice on demand. Is compares the name ignoring case, and HasAttribute and
 * TryGetAttribute both go through TryFind. TryFind walks the attributes text once per call and
 * returns offsets into it, so a value is always a slice of the same memory and no characters are
 * copied. Nothing is cached: each lookup scans again from the start of the attributes.
 */
using System;
using System.Runtime.CompilerServices;

namespace Draretix.SecurityAnalysis.Parsing;

/// <summary>
/// A tag token found in an HTML document, as slices of the source text.
/// </summary>
public readonly struct HtmlTag
{
    public HtmlTag(ReadOnlyMemory<char> name, ReadOnlyMemory<char> attributes, ReadOnlyMemory<char> raw)
    {
        Name = name;
        Attributes = attributes;
        Raw = raw;
    }

    /// <summary>The tag name, with its original casing.</summary>
    public ReadOnlyMemory<char> Name { get; }

    /// <summary>
    /// Everything between the tag name and the closing '>', quotes included.
    /// </summary>
    public ReadOnlyMemory<char> Attributes { get; }

    /// <summary>The whole tag, from '&lt;' to '&gt;' included.</summary>
    public ReadOnlyMemory<char> Raw { get; }

    /// <summary>True when the tag has this name, whatever its casing.</summary>
    public bool Is(string name) =>
        Name.Span.Equals(name.AsSpan(), StringComparison.OrdinalIgnoreCase);

    /// <summary>True when the tag carries this attribute, with or without a value.</summary>
    public bool HasAttribute(string name) => TryFind(name, out _, out _);

    /// <summary>
    /// Value of the named attribute, quotes stripped. An attribute without a value
    /// gives an empty value. False when the attribute is absent.
    /// </summary>
    public bool TryGetAttribute(string name, out ReadOnlyMemory<char> value)
    {
        if (TryFind(name, out var start, out var length))
        {
            // start and length are offsets within Attributes, so the returned value points into
            // the original document text.
            value = Attributes.Slice(start, length);
            return true;
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Scans attribute by attribute, left to right, and stops at the first name that matches
    /// ignoring case, so when an attribute appears twice the first one wins. Each round skips
    /// whitespace and '/', reads a name up to whitespace, '=' or '/', then reads an optional '='
    /// and value. For ' type="text" name=pass disabled', looking up name gives start 18 and length
    /// 4.
    /// </summary>
    private bool TryFind(string name, out int valueStart, out int valueLength)
    {
        var span = Attributes.Span;
        var position = 0;
        valueStart = 0;
        valueLength = 0;

        while (position < span.Length)
        {
            while (position < span.Length && (char.IsWhiteSpace(span[position]) || span[position] == '/'))
            {
                position++;
            }

            var nameStart = position;
            while (position < span.Length && !char.IsWhiteSpace(span[position]) && span[position] != '=' && span[position] != '/')
            {
                position++;
            }

            var attributeName = span[nameStart..position];
            while (position < span.Length && char.IsWhiteSpace(span[position]))
            {
                position++;
            }

            // Without '=' the value stays empty and starts at the current position. This is how a
            // bare attribute such as disabled reports an empty value rather than none.
            var attributeValueStart = position;
            var attributeValueLength = 0;
            if (position < span.Length && span[position] == '=')
            {
                position++;
                while (position < span.Length && char.IsWhiteSpace(span[position]))
                {
                    position++;
                }

                // A quoted value runs to the next matching quote. Without a closing quote it runs
                // to the end of the attributes text, and the scan ends there.
                if (position < span.Length && span[position] is '"' or '\'')
                {
                    var quote = span[position++];
                    attributeValueStart = position;
                    var end = span[position..].IndexOf(quote);
                    attributeValueLength = end < 0 ? span.Length - position : end;
                    position = end < 0 ? span.Length : position + end + 1;
                }
                else
                {
                    attributeValueStart = position;
                    // An unquoted value ends at the first whitespace, so a '/' before that belongs
                    // to the value.
                    while (position < span.Length && !char.IsWhiteSpace(span[position]))
                    {
                        position++;
                    }

                    attributeValueLength = position - attributeValueStart;
                }
            }

            // This branch is also reached when only whitespace or '/' was left. Nothing was read
            // then, and the increment below ends the loop.
            if (attributeName.IsEmpty)
            {
                // A '=' with no name before it. Move on, or the scan never ends.
                if (position == nameStart)
                {
                    position++;
                }

                continue;
            }

            if (attributeName.Equals(name.AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                valueStart = attributeValueStart;
                valueLength = attributeValueLength;
                return true;
            }
        }

        return false;
    }
}
