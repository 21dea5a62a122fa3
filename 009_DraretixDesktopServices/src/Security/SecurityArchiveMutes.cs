/*
 * Keeps the muted findings of the open capture as versioned JSON in one archive property and hands
 * them to the settings manager. Each file change queues a load, and Concat runs the queued loads
 * one after another. Adds and removals reread the stored list, apply the change and write only
 * when the result serializes differently. A semaphore of one keeps loads and changes from
 * interleaving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Draretix.Desktop.Services.Security;

/// <summary>
/// Mutes of the capture ride in its archive: they travel with the file. Reads and writes go through
/// one gate, so a capture change cannot overlap an add or a delete.
/// </summary>
public sealed class SecurityArchiveMutes : IDisposable
{
    public const string PropertyKey = "draretix.security.mutes";
    public const int SchemaVersion = 1;

    /// <summary>
    /// Names are written in camel case and read case-insensitively, and a null key is left out of
    /// the JSON.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly SecuritySettingManager _settings;
    private readonly ISecurityArchiveProperties _properties;
    private readonly ILogger<SecurityArchiveMutes> _logger;
    private readonly IDisposable _subscription;

    public SecurityArchiveMutes(SecuritySettingManager settings, ISecurityArchiveProperties properties,
        ILogger<SecurityArchiveMutes> logger)
    {
        _settings = settings;
        _properties = properties;
        _logger = logger;

        // A new capture is a new archive: its mutes are read again.
        _subscription = properties.FileChanged
            .Select(_ => Observable.FromAsync(LoadAsync))
            .Concat()
            .Subscribe();
    }

    /// <summary>
    /// Replaces the mutes on the view with those of the current capture. A capture with no mutes clears them.
    /// </summary>
    public async Task LoadAsync()
    {
        await _gate.WaitAsync();

        try
        {
            // Any failure leaves the view with no archive mutes rather than those of the previous
            // capture.
            _settings.SetArchiveMutes(await ReadAsync());
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Reading the muted findings of the capture failed");
            _settings.SetArchiveMutes(Array.Empty<SecurityMuteSetting>());
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// An empty key becomes null, so it dedupes and serializes like a missing key.
    /// </summary>
    public Task<SecurityAnalysisSetting> MuteAsync(string host, string checkId, string? key) =>
        ChangeAsync(mutes => mutes.Add(new SecurityMuteSetting
        {
            Host = host, CheckId = checkId, Key = string.IsNullOrEmpty(key) ? null : key
        }));

    /// <summary>
    /// Every stored mute that Matches accepts is removed; when none matches, the list is unchanged
    /// and nothing is written.
    /// </summary>
    public Task<SecurityAnalysisSetting> UnmuteAsync(string host, string checkId, string? key) =>
        ChangeAsync(mutes => mutes.RemoveAll(m => SecuritySettingManager.Matches(m, host, checkId, key)));

    public void Dispose()
    {
        _subscription.Dispose();
        _gate.Dispose();
    }

    private async Task<SecurityAnalysisSetting> ChangeAsync(Action<List<SecurityMuteSetting>> change)
    {
        await _gate.WaitAsync();

        try
        {
            // The list is read from the archive inside the gate, not taken from the view. Both
            // sides are cleaned before comparing, so muting an already muted (host, check, key)
            // dedupes back to the same JSON and skips the write.
            var before = Clean(await ReadAsync());
            var after = before.ToList();
            change(after);
            after = Clean(after);

            var beforeText = Serialize(before);
            var afterText = Serialize(after);

            // Equal texts, including two empty lists that both serialize to null, count as stored
            // without touching the archive.
            var stored = string.Equals(beforeText, afterText, StringComparison.Ordinal) ||
                         await _properties.WriteAsync(PropertyKey, afterText);

            // A refused or unverified write throws before SetArchiveMutes, so the view keeps its
            // previous mutes.
            if (!stored)
                throw new DesktopException("This capture cannot keep muted findings. Mute for every file on this machine instead.");

            return _settings.SetArchiveMutes(after);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<List<SecurityMuteSetting>> ReadAsync()
    {
        var text = await _properties.ReadAsync(PropertyKey);

        if (string.IsNullOrWhiteSpace(text))
            return new List<SecurityMuteSetting>();

        try
        {
            // Null entries are dropped and a missing host or check id becomes an empty string.
            // Text that is not valid JSON is logged and read as no mutes.
            var stored = JsonSerializer.Deserialize<StoredMutes>(text, SerializerOptions);

            return (stored?.Mutes ?? new List<StoredMute>())
                .Where(m => m != null)
                .Select(m => new SecurityMuteSetting { Host = m.Host ?? "", CheckId = m.CheckId ?? "", Key = m.Key })
                .ToList();
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "The muted findings of the capture cannot be read and are ignored");
            return new List<SecurityMuteSetting>();
        }
    }

    /// <summary>
    /// One form for reading, writing and comparing: normalized by the settings, then deduped on (host, check, key).
    /// </summary>
    private static List<SecurityMuteSetting> Clean(IEnumerable<SecurityMuteSetting> mutes)
    {
        // Dedup keeps the first of each group: host is compared lower-cased, check id upper-cased
        // and key exactly. So ("Shop", "x1", null) and ("shop", "X1", null) become one entry.
        var normalized = new SecurityAnalysisSetting { MutedFindings = mutes.ToList() }.Normalize();

        return normalized.MutedFindings
            .DistinctBy(m => (m.Host.ToLowerInvariant(), m.CheckId.ToUpperInvariant(), m.Key))
            .ToList();
    }

    private static string? Serialize(List<SecurityMuteSetting> mutes)
    {
        // An empty list gives null, so no mutes and no stored text compare as equal.
        if (mutes.Count == 0)
            return null;

        return JsonSerializer.Serialize(
            new StoredMutes { Version = SchemaVersion, Mutes = mutes.Select(m => new StoredMute { Host = m.Host, CheckId = m.CheckId, Key = m.Key }).ToList() },
            SerializerOptions);
    }

    private sealed class StoredMutes
    {
        public int Version { get; set; }

        public List<StoredMute>? Mutes { get; set; }
    }

    private sealed class StoredMute
    {
        public string? Host { get; set; }

        public string? CheckId { get; set; }

        public string? Key { get; set; }
    }
}
