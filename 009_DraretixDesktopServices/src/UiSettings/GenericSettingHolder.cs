/*
 * Keeps a string-keyed dictionary of T values in memory and persists it as indented JSON in
 * settings-<name>.json under the expanded root directory. The constructor loads the file once, and
 * HasKey and TryGet answer only from that in-memory copy. Update re-reads the file, applies one
 * key and writes the whole dictionary back. Both the constructor's load and Update run inside
 * Execute on a CrossProcessFileGuard named after the setting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Json;

namespace Draretix.Desktop.Services.UiSettings;

public abstract class GenericSettingHolder<T> : IDisposable
{
    private readonly CrossProcessFileGuard _guard;
    private readonly string _fullPath;
    private Dictionary<string, T> _localSettings = new();

    protected GenericSettingHolder(string settingName)
    {
        var resolvedRoot = Environment.ExpandEnvironmentVariables(PathConfig.RootDirectory ?? "");

        Directory.CreateDirectory(resolvedRoot);

        _fullPath = Path.Combine(
            resolvedRoot,
            $"settings-" + settingName + ".json");

        _guard = new CrossProcessFileGuard("Settings_" + settingName);
        
        _guard.Execute(() =>
        {
            if (File.Exists(_fullPath)) {
                try {
                    var configFileBody = File.ReadAllText(_fullPath);

                    _localSettings = JsonSerializer.Deserialize<Dictionary<string, T>>(configFileBody)!;
                }
                catch {
                    _localSettings = new Dictionary<string, T>();
                }
            }
        });
    }

    public virtual bool HasKey(string key)
    {
        return _localSettings.ContainsKey(key);
    }

    public virtual bool TryGet(string key, [MaybeNullWhen(false)] out T result)
    {
        result = default;

        if (_localSettings.TryGetValue(key, out var resultT)) {
            result = resultT;

            return true;
        }

        return false;
    }

    public virtual bool Update(string key, T value)
    {
        _guard.Execute(() =>
        {
            // Reloading before the write keeps keys saved by other holders since this one last
            // loaded. If the file can't be read or parsed, the write replaces it with a dictionary
            // holding only this key.
            if (File.Exists(_fullPath)) {
                try {
                    var configFileBody = File.ReadAllText(_fullPath);
                    _localSettings = JsonSerializer.Deserialize<Dictionary<string, T>>(configFileBody)!;
                }
                catch {
                    _localSettings = new Dictionary<string, T>();
                }
            }

            _localSettings[key] = value;

            var modifiedBodyJson = JsonSerializer.Serialize(_localSettings, new JsonSerializerOptions
            {
                WriteIndented = true
            });

            File.WriteAllText(_fullPath, modifiedBodyJson);
        });

        return true;
    }

    public void Dispose()
    {
        _guard.Dispose();
    }
}
