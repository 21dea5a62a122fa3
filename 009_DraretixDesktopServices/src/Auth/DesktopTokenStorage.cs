/*
 * Persists the sign-in token as the first line of a file and exposes it as an observable current
 * value. The constructor reads the file once. Update writes or deletes the file under a
 * cross-process guard, then emits the new token, so subscribers are notified only after the file
 * has changed.
 */
using System.Reactive.Subjects;

namespace Draretix.Desktop.Services.Auth;


/// <summary>
/// Wraps the raw token text that HttpHelper sends in its auth header.
/// </summary>
public record  DesktopToken(string Value);

public class DesktopTokenStorage : ObservableProvider<DesktopToken>, IDisposable
{
    private readonly string             _filePath;
    private readonly CrossProcessFileGuard _guard = new("TokenStorage");

    public DesktopTokenStorage()
    {
        var certificateDir = Environment.ExpandEnvironmentVariables(PathConfig.RootDirectory + "/licenses/certificates");
        Directory.CreateDirectory(certificateDir);

        _filePath = Path.Combine(certificateDir, "id-ndb.bin");

        var subject = new BehaviorSubject<DesktopToken?>(InternalRead());

        Subject = subject;
    }

    /// <summary>
    /// A missing file, an empty first line and any read error all yield null.
    /// </summary>
    private DesktopToken? InternalRead()
    {
        return _guard.Execute(() => {
            if (!File.Exists(_filePath)) {
                return null;
            }

            try {
                var val = File.ReadAllLines(_filePath).FirstOrDefault();
                if (string.IsNullOrEmpty(val)) return null;
                return new DesktopToken(val);
            }
            catch {
                return null;
            }
        });
    }

    private void InternalUpdate(DesktopToken? desktopToken)
    {
        _guard.Execute(() => {
            // A null or whitespace-only token deletes the file, so Update(null) is how sign-out
            // clears storage.
            if (desktopToken is null || string.IsNullOrWhiteSpace(desktopToken.Value)) {
                if (File.Exists(_filePath)) {
                    File.Delete(_filePath);
                }

                return;
            }

            File.WriteAllText(_filePath, desktopToken.Value);
        });
    }

    protected override BehaviorSubject<DesktopToken?> Subject { get; }

    public DesktopToken? Current => Subject.Value;

    /// <summary>
    /// Persists before emitting, so a subscriber reacting to the new value finds it already on
    /// disk.
    /// </summary>
    public void Update(DesktopToken? desktopToken)
    {
        InternalUpdate(desktopToken);
        Subject.OnNext(desktopToken);
    }

    public void Dispose()
    {
        _guard.Dispose();
    }
}
