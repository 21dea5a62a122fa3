namespace Draretix.Core.Pcap.Pcapng.Merge;

/// <summary>
/// Merges the raw captures of an archive directory (captures/&lt;connectionId&gt;.pcapng) into one
/// pcapng stream. A pcapng file may hold several sections, so the merge appends each capture's
/// sections in connection order.
/// </summary>
public static class PcapMerge
{
    /// <param name="directory">The archive directory.</param>
    /// <param name="output">Receives the merged capture.</param>
    /// <param name="maxConcurrentFiles">Number of capture files opened ahead of the copy.</param>
    /// <param name="connectionIds">The connections to keep; null keeps all.</param>
    public static void MergeDumpDirectory(string directory, Stream output, int maxConcurrentFiles, HashSet<int>? connectionIds)
    {
        var captureDirectory = Draretix.Readers.DirectoryArchiveHelper.GetCaptureDirectory(directory);

        if (!Directory.Exists(captureDirectory))
            return;

        var files = Directory.EnumerateFiles(captureDirectory, "*.pcapng")
            .Select(f => (Path: f, Id: int.TryParse(Path.GetFileNameWithoutExtension(f), out var id) ? id : (int?)null))
            .Where(f => f.Id != null && (connectionIds == null || connectionIds.Contains(f.Id.Value)))
            .OrderBy(f => f.Id)
            .ToList();

        foreach (var chunk in files.Chunk(Math.Max(1, maxConcurrentFiles)))
        {
            var streams = chunk.Select(f => File.OpenRead(f.Path)).ToList();

            try
            {
                foreach (var stream in streams)
                    stream.CopyTo(output);
            }
            finally
            {
                foreach (var stream in streams)
                    stream.Dispose();
            }
        }
    }
}
