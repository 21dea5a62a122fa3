using System.IO;
using System.Reactive.Subjects;
using System.Text.Json;
using Draretix.Desktop.Services.Models;

namespace Draretix.Desktop.Services;

/// <summary>
/// Loads and saves the application settings (settings-draretix.json under PathConfig.RootDirectory)
/// and publishes the current value; new subscribers get it at once.
/// </summary>
public class DraretixSettingManager : ObservableProvider<DraretixSettingsHolder>
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true
    };

    private readonly CrossProcessFileGuard _guard = new("Settings_draretix");
    private readonly string _filePath;

    public DraretixSettingManager()
        : this(Path.Combine(Environment.ExpandEnvironmentVariables(PathConfig.RootDirectory), "settings-draretix.json"))
    {
    }

    public DraretixSettingManager(string filePath)
    {
        _filePath = filePath;
        Subject = new BehaviorSubject<DraretixSettingsHolder>(Read());
    }

    protected override BehaviorSubject<DraretixSettingsHolder> Subject { get; }

    public DraretixSettingsHolder Current => Subject.Value;

    /// <summary>
    /// Writes the holder and publishes it, with a view model rebuilt from its startup setting.
    /// </summary>
    public void Update(DraretixSettingsHolder holder)
    {
        holder.UpdateViewModel();

        _guard.Execute(() =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            File.WriteAllText(_filePath, JsonSerializer.Serialize(holder, SerializerOptions));
        });

        Subject.OnNext(holder);
    }

    private DraretixSettingsHolder Read()
    {
        var holder = _guard.Execute(() =>
        {
            if (!File.Exists(_filePath))
                return null;

            // A damaged file falls back to the defaults, like the other setting holders.
            try {
                return JsonSerializer.Deserialize<DraretixSettingsHolder>(File.ReadAllText(_filePath), SerializerOptions);
            }
            catch (JsonException) {
                return null;
            }
        }) ?? new DraretixSettingsHolder(new DraretixSetting());

        holder.UpdateViewModel();

        return holder;
    }
}
