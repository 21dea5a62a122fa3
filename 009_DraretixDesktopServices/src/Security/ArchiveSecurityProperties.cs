/*
 * Reads and writes named properties kept in the working directory of the open capture, taking the
 * capture from the first value of the file-state stream on every call. FileChanged fires only when
 * that directory differs from the previous one.
 */
using System;
using System.IO;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Draretix.Desktop.Services.Models;
using Draretix.Readers;
using Draretix.Writers;

namespace Draretix.Desktop.Services.Security;

/// <summary>
/// Reads and writes properties of the capture in the foreground.
/// </summary>
public sealed class ArchiveSecurityProperties : ISecurityArchiveProperties
{
    private readonly IObservable<FileState> _fileStates;

    public ArchiveSecurityProperties(IObservable<FileState> fileStates)
    {
        _fileStates = fileStates;
    }

    public IObservable<object> FileChanged => _fileStates
        .Select(f => f.WorkingDirectory)
        .DistinctUntilChanged();

    public async Task<string?> ReadAsync(string key)
    {
        var fileState = await _fileStates.FirstOrDefaultAsync();

        return fileState == null ? null : Read(fileState, key);
    }

    public async Task<bool> WriteAsync(string key, string? value)
    {
        var fileState = await _fileStates.FirstOrDefaultAsync();

        if (fileState == null)
            return false;

        bool updated;

        try
        {
            // IO and access errors turn into a false result; any other exception propagates to the
            // caller.
            updated = new DirectoryArchiveWriter(fileState.WorkingDirectory, null).UpdateProperty(key, value);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }

        // A write counts only if reading the property back gives exactly the value written,
        // compared ordinally.
        if (!string.Equals(Read(fileState, key), value, StringComparison.Ordinal))
            return false;

        // The capture is marked unsaved only when the writer reports an actual change, so
        // rewriting an equal value leaves the saved flag alone.
        if (updated)
            fileState.Owner.SetUnsaved(true);

        return true;
    }

    private static string? Read(FileState fileState, string key)
    {
        using var reader = new DirectoryArchiveReader(fileState.WorkingDirectory, true);

        // A key missing from the meta information reads as null.
        return reader.ReadMetaInformation().Properties.TryGetValue(key, out var properties) ? properties : null;
    }
}
