/*
 * Keeps a fixed list of parameter names that carry credentials in a frozen set compared ignoring
 * case. Lookups go through an alternate lookup keyed by span, so no string is built per query.
 */
using System;
using System.Collections.Frozen;

namespace Draretix.SecurityAnalysis.Parsing;

/// <summary>
/// Names under which a credential travels. Matched case insensitively, on spans,
/// without allocating.
/// </summary>
public static class SecretNames
{
    /// <summary>
    /// Only whole names match: 'Access_Token' matches, but 'my_token' does not.
    /// </summary>
    private static readonly FrozenSet<string>.AlternateLookup<ReadOnlySpan<char>> TokenParameters =
        new[]
        {
            "access_token", "accesstoken", "id_token", "refresh_token", "token", "auth_token", "authtoken",
            "api_key", "apikey", "api-key", "x-api-key", "client_secret", "secret", "jwt", "bearer",
            "session_id", "sessionid", "session_token",
        }.ToFrozenSet(StringComparer.OrdinalIgnoreCase).GetAlternateLookup<ReadOnlySpan<char>>();

    /// <summary>True for a name that normally carries a credential.</summary>
    public static bool IsTokenParameter(ReadOnlySpan<char> name) => TokenParameters.Contains(name);
}
