/*
 * Exports captured traffic to one file by merging the dump files in the current working directory.
 * Export takes the first FileState from the observable. It then merges either every dump or, for
 * the Visible policy, only the connections behind exchanges that FilteredExchangeManager currently
 * shows. Those exchanges are read from the archive supplied by the caller. Success means the
 * output file exists and is non-empty.
 */
using System.Reactive.Linq;
using Draretix.Core.Pcap.Pcapng.Merge;
using Draretix.Desktop.Services.Models;
using Draretix.Formatters;

namespace Draretix.Desktop.Services;

public class PcapExportingService
{
    private readonly IObservable<FileState> _fileStateService;
    private readonly FilteredExchangeManager _exchangeManager;

    public PcapExportingService(
        IObservable<FileState> fileStateService,
        FilteredExchangeManager exchangeManager)
    {
        _fileStateService = fileStateService;
        _exchangeManager = exchangeManager;
    }

    public async Task<bool> Export(PcapExportRequest request, IArchiveReaderProvider archiveReaderProvider)
    {
        // Awaits the first FileState the observable emits; its WorkingDirectory is the merge
        // source.
        var fileState = await _fileStateService.FirstAsync();

        switch (request.Policy)
        {
            case PcapExportPolicy.All:
                var hostWorkingDirectory = fileState.WorkingDirectory;

                using (var outputFileHost = File.Create(request.FileName))
                {
                    // Passing null as the connection set merges every dump file.
                    PcapMerge.MergeDumpDirectory(hostWorkingDirectory, outputFileHost, 40, null);
                }

                // A zero-length result counts as failure, though the created file stays on disk.
                if (!File.Exists(request.FileName) || new FileInfo(request.FileName).Length == 0)
                {
                    return false;
                }

                return true;

            case PcapExportPolicy.Visible:
                var exchangeState = await _exchangeManager.ProvidedObservable.FirstAsync();
                var visibleWorkingDirectory = fileState.WorkingDirectory;
                var rs = await archiveReaderProvider.Get();

                if (rs == null)
                    return false;

                // Maps visible exchange ids to their connection ids; the HashSet keeps one entry
                // per connection even when several exchanges share it.
                var visibleConnectionIds = rs.ReadAllExchanges()
                                            .Where(s => exchangeState.Exchanges.Contains(s.Id))
                                            .Select(s => s.ConnectionId)
                                            .ToHashSet();

                using (var outputFile = File.Create(request.FileName))
                {
                    PcapMerge.MergeDumpDirectory(visibleWorkingDirectory, outputFile, 40, visibleConnectionIds);
                }

                if (!File.Exists(request.FileName) || new FileInfo(request.FileName).Length == 0)
                {
                    return false;
                }

                return true;
        }

        // Any other policy value writes nothing and reports failure.
        return false;
    }
}
