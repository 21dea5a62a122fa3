/*
 * Keeps the user's security-analysis settings in a JSON file and serves an effective view that
 * layers in-memory history-scope mutes on top. Every mutating call takes _gate and builds the next
 * setting from _user. It then goes through Apply (write file, store, publish), or straight to
 * Publish for archive mutes, which are never written. Publish rebuilds the analyzer and pushes the
 * merged snapshot to Changes subscribers, so Current, Analyzer and the last published value all
 * come from the same merge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reactive.Subjects;
using System.Text.Json;
using System.Text.Json.Serialization;
using Draretix.SecurityAnalysis;

namespace Draretix.Desktop.Services.Security;

/// <summary>
/// Holds the user-tunable <see cref="SecurityAnalysisSetting"/>, persists it beside the other
/// setting files, and keeps an up-to-date <see cref="Draretix.SecurityAnalysis.SecurityAnalyzer"/>.
/// </summary>
public sealed class SecuritySettingManager : IDisposable
{
    /// <summary>
    /// History-scope mutes, set via <see cref="SetArchiveMutes"/>. Not persisted
    /// to <c>settings-security.json</c>; they are layered on top of
    /// <see cref="SecurityAnalysisSetting.MutedFindings"/> when publishing.
    /// </summary>
    private List<SecurityMuteSetting> _archiveMutes = new();

    /// <summary>
    /// Names are written in camelCase but read case-insensitively, and enums are stored as strings,
    /// so a hand-edited file with other casing still loads.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Reads and writes of the settings file both run through this guard.
    /// </summary>
    private readonly CrossProcessFileGuard _guard = new("Settings_security");

    private readonly string _filePath;
    private readonly BehaviorSubject<SecurityAnalysisSetting> _subject;
    private readonly object _gate = new();
    /// <summary>
    /// Volatile so callers reading Analyzer without the lock see the analyzer swapped in by the
    /// latest Publish.
    /// </summary>
    private volatile SecurityAnalyzer _analyzer;
    /// <summary>
    /// Persisted user part only; every path into it starts from it, from Read, or passes through
    /// UserPart, so archive-scope mutes never land here.
    /// </summary>
    private SecurityAnalysisSetting _user;

    public SecuritySettingManager()
        : this(Path.Combine(System.Environment.ExpandEnvironmentVariables(PathConfig.RootDirectory), "settings-security.json"))
    {
    }

    public SecuritySettingManager(string filePath)
    {
        _filePath = filePath;
        // No archive mutes exist yet, so the effective settings equal the user file, and the first
        // analyzer and the subject's seed value are built from it directly.
        _user = Read();
        _analyzer = new SecurityAnalyzer(_user.ToOptions(), null);
        _subject = new BehaviorSubject<SecurityAnalysisSetting>(_user);
    }

    public SecurityAnalysisSetting Current => _subject.Value;

    public SecurityAnalyzer Analyzer => _analyzer;

    public IObservable<SecurityAnalysisSetting> Changes => _subject;

    /// <summary>
    /// Replaces the user settings (history mutes are managed via
    /// <see cref="SetArchiveMutes"/>), persists them, rebuilds the analyzer and
    /// publishes to subscribers.
    /// </summary>
    public SecurityAnalysisSetting Update(SecurityAnalysisSetting setting)
    {
        lock (_gate)
        {
            // Archive-scope rows the caller passes in, for example in a snapshot taken from
            // Current, are dropped here. This keeps them out of the file and stops Publish from
            // adding them a second time.
            var user = UserPart(setting.Normalize());
            return Apply(user);
        }
    }

    /// <summary>Adds a mute for a finding.</summary>
    public SecurityAnalysisSetting Mute(string host, string checkId, string key)
    {
        lock (_gate)
        {
            var next = Copy(_user);
            // The new mute keeps the default Level, so UserPart keeps it and it is written to the
            // file.
            next.MutedFindings.Add(new SecurityMuteSetting { Host = host, CheckId = checkId, Key = key });
            return Apply(next.Normalize());
        }
    }

    public SecurityAnalysisSetting Unmute(string host, string checkId, string key)
    {
        lock (_gate)
        {
            var next = Copy(_user);
            // With a null or empty key this removes every mute for the host and check; see
            // Matches.
            next.MutedFindings.RemoveAll(m => Matches(m, host, checkId, key));
            return Apply(next.Normalize());
        }
    }

    /// <summary>
    /// Snapshot of the history-scope mutes.
    /// </summary>
    public IReadOnlyList<SecurityMuteSetting> ArchiveMutes
    {
        get
        {
            lock (_gate)
            {
                return _archiveMutes.ToList();
            }
        }
    }

    /// <summary>
    /// Replaces the history-scope mutes. Does NOT touch
    /// <see cref="SecurityAnalysisSetting.MutedFindings"/>, so the persisted user file is untouched;
    /// the analyzer is rebuilt from user + archive mutes.
    /// </summary>
    public SecurityAnalysisSetting SetArchiveMutes(IEnumerable<SecurityMuteSetting> mutes)
    {
        lock (_gate)
        {
            // Normalize through the setting's MutedFindings so the archive and user lists
            // have the same shape.
            var normalized = new SecurityAnalysisSetting
            {
                MutedFindings = mutes.Select(m => new SecurityMuteSetting
                {
                    Host = m.Host,
                    CheckId = m.CheckId,
                    Key = m.Key,
                    Level = SecurityMuteScope.Archive
                }).ToList()
            }.Normalize().MutedFindings;

            // Skip the publish when nothing changed.
            if (normalized.Count == _archiveMutes.Count
                && normalized.Zip(_archiveMutes).All(p => p.First.Host == p.Second.Host
                                                         && p.First.CheckId == p.Second.CheckId
                                                         && p.First.Key == p.Second.Key))
            {
                // Host, check and key are compared pairwise by position with case-sensitive ==, so
                // after normalization any difference in order or casing counts as a change and
                // republishes.
                return Current;
            }

            // Only the in-memory list changes and nothing is written, so these mutes last only as
            // long as this instance.
            _archiveMutes = normalized;
            return Publish();
        }
    }

    /// <summary>
    /// Host and check ignore case and the key is compared ordinally. For example, a mute with Host
    /// "Api" and Key "k1" matches ("api", check, null) and ("api", check, "k1"), but not ("api",
    /// check, "K1").
    /// </summary>
    internal static bool Matches(SecurityMuteSetting mute, string host, string checkId, string? key) =>
        mute.Host.Equals(host, StringComparison.OrdinalIgnoreCase)
        && mute.CheckId.Equals(checkId, StringComparison.OrdinalIgnoreCase)
        // A null or empty key matches every key on the same host and check.
        && (string.IsNullOrEmpty(key) || string.Equals(mute.Key, key, StringComparison.Ordinal));

    /// <summary>Enables or disables a check globally.</summary>
    public SecurityAnalysisSetting SetCheckEnabled(string checkId, bool enabled)
    {
        lock (_gate)
        {
            var next = Copy(_user);
            // Removing first, ignoring case, keeps at most one entry per check. Disabling an
            // already disabled check therefore still leaves a single entry.
            next.DisabledChecks.RemoveAll(c => c.Equals(checkId, StringComparison.OrdinalIgnoreCase));
            if (!enabled)
                next.DisabledChecks.Add(checkId);
            return Apply(next.Normalize());
        }
    }

    public void Dispose()
    {
        // After this, Current and any further update fail, because the disposed subject throws on
        // Value and OnNext.
        _guard.Dispose();
        _subject.Dispose();
    }

    private SecurityAnalysisSetting Apply(SecurityAnalysisSetting user)
    {
        // Writing first means an exception from the file write leaves _user, the analyzer and
        // subscribers unchanged.
        Write(user);
        _user = user;
        return Publish();
    }

    /// <summary>
    /// Builds the merged effective settings, rebuilds the analyzer with it, and notifies
    /// subscribers. Always returns the effective snapshot (user + archive).
    /// </summary>
    private SecurityAnalysisSetting Publish()
    {
        var effective = Copy(_user);
        effective.MutedFindings.AddRange(_archiveMutes);
        // A fresh analyzer is built on each publish, so a caller that fetched the previous
        // instance keeps using that one.
        _analyzer = new SecurityAnalyzer(effective.ToOptions(), null);
        // Subscribers are notified synchronously while the caller still holds _gate.
        _subject.OnNext(effective);
        return effective;
    }

    /// <summary>Strips non-user-scope mutes so we never persist history rows to the user file.</summary>
    private static SecurityAnalysisSetting UserPart(SecurityAnalysisSetting setting)
    {
        // Mutates the passed setting's list in place and returns the same object; only mutes whose
        // Level is the enum's default value survive.
        setting.MutedFindings.RemoveAll(m => m.Level != default);
        return setting;
    }

    private static SecurityAnalysisSetting Copy(SecurityAnalysisSetting setting) => setting.Normalize();

    private SecurityAnalysisSetting Read()
    {
        try
        {
            return _guard.Execute(() =>
            {
                if (!File.Exists(_filePath))
                    return new SecurityAnalysisSetting();
                // A file containing JSON null deserializes to null and falls back to defaults.
                var deserialized = JsonSerializer.Deserialize<SecurityAnalysisSetting>(File.ReadAllText(_filePath), SerializerOptions)
                                   ?? new SecurityAnalysisSetting();
                // History-scope mutes are never kept from the user file.
                return UserPart(deserialized.Normalize());
            });
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            // A missing, unreadable or malformed file yields defaults instead of failing
            // construction, while other exception types still propagate. The bad file stays on
            // disk until the next change overwrites it.
            return new SecurityAnalysisSetting();
        }
    }

    private void Write(SecurityAnalysisSetting setting)
    {
        _guard.Execute(() =>
        {
            var folder = Path.GetDirectoryName(_filePath)!;
            // Creates the settings folder on first save; an existing folder is left as is.
            Directory.CreateDirectory(folder);
            File.WriteAllText(_filePath, JsonSerializer.Serialize(setting, SerializerOptions));
        });
    }
}
