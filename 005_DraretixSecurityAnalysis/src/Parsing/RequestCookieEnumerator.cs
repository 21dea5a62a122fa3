/*
 * Turns the Cookie headers of a request into name and value items, reading each header only when
 * the previous one is used up. MoveNext takes the current header's remainder one ';' item at a
 * time and calls MoveToNextCookieHeader when it runs out, so items come in header order. It is a
 * ref struct because it holds the header span, and GetEnumerator returns a copy for foreach.
 */
using System;

namespace Draretix.SecurityAnalysis.Parsing;

/// <summary>
/// One "Name=Value" item of a Cookie request header.
/// </summary>
public readonly struct RequestCookie
{
    public RequestCookie(ReadOnlyMemory<char> pair, ReadOnlyMemory<char> name, ReadOnlyMemory<char> value)
    {
        Pair = pair;
        Name = name;
        Value = value;
    }

    /// <summary>The item as written, "Name=Value".</summary>
    public ReadOnlyMemory<char> Pair { get; }

    public ReadOnlyMemory<char> Name { get; }

    public ReadOnlyMemory<char> Value { get; }
}

/// <summary>
/// Walks the "Cookie" request headers of an exchange. Several Cookie headers are
/// allowed by the protocol, and every item in each of them is one cookie.
/// </summary>
public ref struct RequestCookieEnumerator
{
    private readonly ReadOnlySpan<HeaderFieldInfo> _headers;
    private int _nextHeader;
    private ReadOnlyMemory<char> _rest;

    public RequestCookieEnumerator(ReadOnlySpan<HeaderFieldInfo> requestHeaders)
    {
        _headers = requestHeaders;
        _nextHeader = 0;
        _rest = ReadOnlyMemory<char>.Empty;
    }

    public RequestCookie Current { get; private set; }

    public RequestCookieEnumerator GetEnumerator() => this;

    public bool MoveNext()
    {
        while (!_rest.IsEmpty || MoveToNextCookieHeader())
        {
            var separator = _rest.Span.IndexOf(';');

            // Each item is trimmed before it is split. An item without '=', or one starting with
            // '=', is dropped. 'a=1; b ; =x; c = 2' gives a=1, then c=2, with the spaces around
            // the second '=' trimmed away.
            var item = (separator < 0 ? _rest : _rest[..separator]).Trim();
            _rest = separator < 0 ? default : _rest[(separator + 1)..];

            var equals = item.Span.IndexOf('=');
            if (equals > 0)
            {
                Current = new RequestCookie(
                    item,
                    item[..equals].TrimEnd(),
                    item[(equals + 1)..].TrimStart());
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Skips headers that ExchangeView.IsNamed does not match to cookie, and Cookie headers with an
    /// empty value. _nextHeader always advances, so each header is read once.
    /// </summary>
    private bool MoveToNextCookieHeader()
    {
        while (_nextHeader < _headers.Length)
        {
            var header = _headers[_nextHeader++];
            if (!ExchangeView.IsNamed(header, "cookie"))
            {
                continue;
            }

            if (!header.Value.IsEmpty)
            {
                _rest = header.Value;
                return true;
            }
        }

        return false;
    }
}
