using System.Reactive.Subjects;
using Draretix.Desktop.Services.Models;

namespace Draretix.Desktop.Services;

/// <summary>
/// Publishes the open capture. The session starts on a fresh working directory under
/// PathConfig.RootDirectory/temp/expand (capture-*, where DirectoryDeletionProvider purges old ones) unless a
/// directory is given.
/// </summary>
public class FileStateManager : ObservableProvider<FileState>
{
    public FileStateManager(FileContentUpdateManager updateManager, string? workingDirectory = null)
    {
        UpdateManager = updateManager;

        workingDirectory ??= Path.Combine(Environment.ExpandEnvironmentVariables(PathConfig.RootDirectory),
            "temp", "expand", "capture-" + Guid.NewGuid().ToString("N"));

        Directory.CreateDirectory(workingDirectory);

        Subject = new BehaviorSubject<FileState>(new FileState(this, workingDirectory, null, false));
    }

    internal FileContentUpdateManager UpdateManager { get; }

    protected override BehaviorSubject<FileState> Subject { get; }

    public FileState Current => Subject.Value;

    public void SetUnsaved(bool unsaved)
    {
        var current = Subject.Value;

        if (current.Unsaved == unsaved)
            return;

        Subject.OnNext(new FileState(this, current.WorkingDirectory, current.MappedFileFullPath, unsaved,
            current.ContentOperation));
    }
}
