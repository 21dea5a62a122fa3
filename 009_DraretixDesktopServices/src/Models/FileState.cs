namespace Draretix.Desktop.Services.Models
{
    /// <summary>
    /// The open capture: its working directory (an archive directory), the file it is mapped to,
    /// if any, and the operation manager that indexes its content.
    /// </summary>
    public class FileState
    {
        public FileState(FileStateManager owner, string workingDirectory, string? mappedFileFullPath,
            bool unsaved, FileContentOperationManager? contentOperation = null)
        {
            Owner = owner;
            WorkingDirectory = workingDirectory;
            MappedFileFullPath = mappedFileFullPath;
            Unsaved = unsaved;
            ContentOperation = contentOperation ?? new FileContentOperationManager(this, owner.UpdateManager);
            // A republished state (e.g. SetUnsaved) keeps the same content operation.
            ContentOperation.State = this;
        }

        public FileStateManager Owner { get; }

        public string WorkingDirectory { get; }

        public string? MappedFileFullPath { get; }

        public string? MappedFileName => MappedFileFullPath == null ? null : Path.GetFileName(MappedFileFullPath);

        public bool Unsaved { get; }

        public FileContentOperationManager ContentOperation { get; }
    }
}
