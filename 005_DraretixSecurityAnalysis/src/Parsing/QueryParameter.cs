/*
 * Holds a query pair as two undecoded slices of its source; Value is empty when the pair has no
 * '='.
 */
using System;

namespace Draretix.SecurityAnalysis.Parsing;

/// <summary>
/// One "name" or "name=value" pair of a query string, as slices of its source.
/// </summary>
public readonly struct QueryParameter
{
    public QueryParameter(ReadOnlyMemory<char> name, ReadOnlyMemory<char> value)
    {
        Name = name;
        Value = value;
    }

    public ReadOnlyMemory<char> Name { get; }

    public ReadOnlyMemory<char> Value { get; }
}
