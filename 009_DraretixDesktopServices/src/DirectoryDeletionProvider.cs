/*
 * Periodically prunes capture-* folders under the expanded temp/expand directory, keeping the 15
 * most recently written plus any whose full path equals the current working directory. The
 * constructor subscribes to file state to track that working directory and reads the loop interval
 * from an environment variable. RunDeletionLoop starts a background loop that waits 20 seconds,
 * idles until a working directory is known, then purges and sleeps for the interval until the
 * token is cancelled.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Draretix.Desktop.Services.Models;

namespace Draretix.Desktop.Services
{
    public class DirectoryDeletionProvider

    {
        private string? _currentWorkingDirectory;
        private readonly string _tempDirectory;
        private readonly int _tempoSeconds;

        public DirectoryDeletionProvider(IObservable<FileState> fileStateProvider)
        {
            fileStateProvider
                .Select(s => s.WorkingDirectory)
                .DistinctUntilChanged()
                .Do(s => _currentWorkingDirectory = s)
                .Subscribe();

            _tempDirectory = Environment.ExpandEnvironmentVariables(PathConfig.RootDirectory + "/temp/expand");

            _tempoSeconds = 120;

            // A missing or non-numeric variable leaves the 120-second default in place.
            if (int.TryParse(
                    Environment.GetEnvironmentVariable("DRARETIX_DESKTOP_DELETE_TEMPO_SECONDS"),
                    out var newTempo)) {
                _tempoSeconds = newTempo;
            }
        }

        public void RunDeletionLoop(CancellationToken token)
        {
            if (LaunchSetting.NoCapture) {
                return;
            }
            Task.Run(() => InternalDeleteDirectory(token), token);
        }

        private async Task InternalDeleteDirectory(CancellationToken token)
        {
            await Task.Delay(TimeSpan.FromSeconds(20), token);

            while (!token.IsCancellationRequested) {
                if (_currentWorkingDirectory == null) {
                    await Task.Delay(1000, token);
                    continue;
                }

                // Purge errors are swallowed so a single failure does not stop the loop.
                try {
                    ExecutePurge();
                }
                catch {
                }

                await Task.Delay(TimeSpan.FromSeconds(_tempoSeconds), token);
            }

        }

        public void ExecutePurge()
        {
            var currentDirectory = new DirectoryInfo(_tempDirectory);

            if (!currentDirectory.Exists) {
                return;
            }

            var subDirectories = currentDirectory.EnumerateDirectories("capture-*").ToList();

            lock (this) {
                var wd = _currentWorkingDirectory;
                // Example: with 20 folders, the 5 oldest by last write time are deleted unless one
                // of them is the working directory.
                foreach (var dir in subDirectories.OrderByDescending(d => d.LastWriteTimeUtc).Skip(15).Where(s => !s.FullName.Equals(wd))) {
                    DirectoryDeletionHelper.DeleteDirectory(dir.FullName);
                }
            }
        }
    }
}
