/*
 * Mutes are grouped by check id and in-scope host entries are split into exact hosts and wildcard
 * suffixes once, at construction, so each per-finding query only scans short lists. MuteLevelOf
 * matches a mute on host, check and optional value, and lets a user mute win over an archive one.
 * IsInScope accepts every host when no scope entry exists. Options are read only in the
 * constructor, so changes made to them later are not seen.
 */
namespace Draretix.SecurityAnalysis;

using System;
using System.Collections.Generic;

/// <summary>
/// Decides whether a finding should be emitted : through mutes (host + check + value key) and through scope filtering.
/// Shared by the immediate (traffic) path and the deferred (cached body) path so the same rules apply.
/// </summary>
internal sealed class FindingPolicy
{
    /// <summary>
    /// Keyed by check id without regard to case, so a lookup only walks the mutes of that one
    /// check.
    /// </summary>
    private readonly Dictionary<string, List<SecurityMute>> _mutesByCheck = new(StringComparer.OrdinalIgnoreCase);

    private readonly List<string> _exactHosts = new();

    /// <summary>
    /// Stored without the asterisk: "*.example.com" is kept as ".example.com", which IsInScope uses
    /// both as a suffix and, minus the dot, as an exact host.
    /// </summary>
    private readonly List<string> _domainSuffixes = new();

    public FindingPolicy(SecurityAnalysisOptions options)
    {
        foreach (var mute in options.Mutes)
        {
            if (!_mutesByCheck.TryGetValue(mute.CheckId, out var list))
                _mutesByCheck[mute.CheckId] = list = new List<SecurityMute>();
            list.Add(mute);
        }

        foreach (var raw in options.InScopeHosts)
        {
            var entry = raw.Trim();
            if (entry.Length == 0)
                continue;
            if (entry.StartsWith("*.", StringComparison.Ordinal))
                _domainSuffixes.Add(entry.Substring(1)); // '.example.com' and anything under it
            else
                _exactHosts.Add(entry);
        }
    }

    public bool IsMuted(string host, string checkId, ReadOnlySpan<char> key)
    {
        return MuteLevelOf(host, checkId, key) != null;
    }

    /// <summary>
    /// Where the matching mute lives : "user" (the user list) or "archive" (restored from an archive), or null if it isn't muted.
    /// A mute the user chose outranks one the archive merely carried along.
    /// </summary>
    public string? MuteLevelOf(string host, string checkId, ReadOnlySpan<char> key)
    {
        // The Count test skips the dictionary lookup entirely when the user has no mutes at all.
        if (_mutesByCheck.Count == 0 || !_mutesByCheck.TryGetValue(checkId, out var mutes))
            return null;

        string? fromArchive = null;

        // A user mute returns at once; an archive mute is only remembered and the scan goes on,
        // because a later user mute for the same host and value must still win.
        foreach (var mute in mutes)
        {
            if (!mute.Host.Equals(host, StringComparison.OrdinalIgnoreCase))
                continue;

            // No key = "mute this check on that host" whatever the value ; a key narrows it to one specific value.
            if (mute.Key != null && !key.Equals(mute.Key.AsSpan(), StringComparison.Ordinal))
                continue;

            if (!mute.InArchive)
                return "user";

            fromArchive = "archive";
        }

        return fromArchive;
    }

    public bool HasScope => _exactHosts.Count > 0 || _domainSuffixes.Count > 0;

    public bool IsInScope(string host)
    {
        // An empty scope means no filtering, so every host counts as in scope.
        if (!HasScope)
            return true;

        foreach (var exact in _exactHosts)
            if (exact.Equals(host, StringComparison.OrdinalIgnoreCase))
                return true;

        // With suffix ".example.com": "api.example.com" matches by ending, "example.com" matches
        // the suffix minus its dot, and "badexample.com" matches neither.
        foreach (var suffix in _domainSuffixes)
            if (host.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
                || host.AsSpan().Equals(suffix.AsSpan(1), StringComparison.OrdinalIgnoreCase))
                return true;

        return false;
    }
}
