/*
 * Supplies an archive reader over the working directory of the first FileState emitted by an
 * injected observable, or null when there is none.
 */
using Draretix.Desktop.Services.Models;
using Draretix.Formatters;
using Draretix.Readers;
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace Draretix.Desktop.Services
{
    public class ArchiveReaderProvider : IArchiveReaderProvider
    {
        private readonly IObservable<FileState> _fileStateProvider;

        public ArchiveReaderProvider(IObservable<FileState> fileStateProvider)
        {
            _fileStateProvider = fileStateProvider;
        }

        public async Task<IArchiveReader?> Get()
        {
            // Awaiting waits until the source emits or completes; a source that completes without
            // emitting yields null, handled below.
            var directoryInfo = await _fileStateProvider.FirstOrDefaultAsync();

            if (directoryInfo == null)
                return null;

            var reader = new DirectoryArchiveReader(directoryInfo.WorkingDirectory, true);

            return reader;
        }
    }
}
