/*
 * Persists the desktop authentication token as a one-line file under the license folder and
 * exposes it as an observable value. Reads and writes go through a cross-process guard. Update
 * writes the file first and then publishes the new token, so subscribers see a value that is
 * already on disk. The subject is seeded from the file at construction.
 */
using System.Reactive.Subjects;

namespace Draretix.Desktop.Services.Auth;

public class DesktopTokenStorage : ObservableProvider<DesktopToken>, IDisposable
{
    private readonly string _filePath;
    private readonly CrossProcessFileGuard _guard
        = new("TokenStorage");

    public DesktopTokenStorage()
    {
        var accountFolder = Environment.ExpandEnvironmentVariables(
            PathConfig.RootDirectory + "/licenses/certificates");

        Directory.CreateDirectory(accountFolder);

        _filePath = Path.Combine(accountFolder, "id-ndb.bin");

        var subject = new BehaviorSubject<DesktopToken?>(
            InternalRead());

        Subject = subject;
    }

    /// <summary>
    /// Only the first line counts; a missing file, an empty first line or any read error gives
    /// null.
    /// </summary>
    private DesktopToken? InternalRead()
    {
        return _guard.Execute(() =>
        {
            if (!File.Exists(_filePath))
                return null;

            try
            {
                var firstLine = File.ReadAllLines(_filePath).FirstOrDefault();
                return string.IsNullOrEmpty(firstLine) ? null : new DesktopToken(firstLine);
            }
            catch
            {
                return null;
            }
        });
    }

    private void InternalUpdate(DesktopToken? desktopToken)
    {
        _guard.Execute(() =>
        {
            // A null or whitespace token deletes the file instead of writing it, which is how
            // logout clears storage.
            if (desktopToken == null || string.IsNullOrWhiteSpace(desktopToken.Value))
            {
                if (File.Exists(_filePath))
                    File.Delete(_filePath);

                return;
            }

            File.WriteAllText(_filePath, desktopToken.Value);
        });
    }

    protected override BehaviorSubject<DesktopToken?> Subject { get; }

    public DesktopToken? Current => Subject.Value;

    /// <summary>
    /// Publishes the argument unchanged after the file step; a whitespace-only token is published
    /// as given while the file is removed.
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

/// <summary>
/// Wraps the raw token string that HttpHelper sends in its auth header.
/// </summary>
public record DesktopToken(string Value);
