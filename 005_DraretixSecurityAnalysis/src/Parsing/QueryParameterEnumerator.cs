/*
 * Yields the pairs of a query string in order. Only the unread remainder is kept between calls,
 * and GetEnumerator hands foreach a copy of the struct.
 */
using System;

namespace Draretix.SecurityAnalysis.Parsing;

/// <summary>
/// Walks the name=value pairs of a query string, without decoding them.
/// </summary>
public struct QueryParameterEnumerator
{
    private ReadOnlyMemory<char> _rest;

    public QueryParameterEnumerator(ReadOnlyMemory<char> pathAndQuery)
    {
        // The query is everything after the first '?' and before the first '#' that follows it.
        // With no '?', nothing is yielded.
        var question = pathAndQuery.Span.IndexOf('?');
        if (question < 0)
        {
            _rest = ReadOnlyMemory<char>.Empty;
        }
        else
        {
            var afterQuestion = pathAndQuery[(question + 1)..];
            var fragment = afterQuestion.Span.IndexOf('#');
            _rest = fragment < 0 ? afterQuestion : afterQuestion[..fragment];
        }
    }

    public QueryParameter Current { get; private set; }

    public QueryParameterEnumerator GetEnumerator() => this;

    public bool MoveNext()
    {
        while (!_rest.IsEmpty)
        {
            // Example: 'x=1&&y&a=b=c' gives x=1, then y with an empty value, then a with the value
            // 'b=c'. The empty pair between '&&' is skipped, and only the first '=' splits a pair.
            var separator = _rest.Span.IndexOf('&');
            var pair = separator < 0 ? _rest : _rest[..separator];

            _rest = separator < 0 ? default : _rest[(separator + 1)..];

            if (pair.IsEmpty)
            {
                continue;
            }

            var equals = pair.Span.IndexOf('=');
            Current = equals < 0
                ? new QueryParameter(pair, default)
                : new QueryParameter(pair[..equals], pair[(equals + 1)..]);

            return true;
        }

        return false;
    }
}
