using System.Reactive.Linq;
using System.Reactive.Subjects;
using Draretix.Clipboard;
using Draretix.Desktop.Services.Models;
using Draretix.Desktop.Services.Security;
using Draretix.Readers;
using Draretix.Writers;

namespace Draretix.Desktop.Services;

/// <summary>
/// Owns the session's working directory (an archive directory) and its in-memory index. Every
/// exchange or connection written through <see cref="Writer"/> (e.g. by the proxy) is indexed as
/// soon as it is on disk: the new TrunkState is published and the item is pushed to the
/// FileContentUpdateManager.
/// </summary>
public class FileContentOperationManager : IFileContentOperationManager, IExchangeSnapshotSource
{
    private readonly FileContentUpdateManager _updateManager;
    private readonly object _sync = new();
    private readonly SortedDictionary<int, ExchangeInfo> _exchanges = new();
    private readonly SortedDictionary<int, ConnectionInfo> _connections = new();
    private readonly BehaviorSubject<TrunkState> _subject = new(TrunkState.Empty);

    public FileContentOperationManager(FileState state, FileContentUpdateManager updateManager)
    {
        State = state;
        _updateManager = updateManager;

        Writer = new DirectoryArchiveWriter(state.WorkingDirectory, null);
        Writer.Init();

        // An existing archive directory is indexed first.
        using (var reader = new DirectoryArchiveReader(state.WorkingDirectory, true)) {
            foreach (var connection in reader.ReadAllConnections())
                _connections[connection.Id] = connection;

            foreach (var exchange in reader.ReadAllExchanges())
                _exchanges[exchange.Id] = exchange;
        }

        Publish();

        Writer.ExchangeUpdated += AddOrUpdate;
        Writer.ConnectionUpdated += AddOrUpdate;
    }

    public FileState State { get; internal set; }

    /// <summary>
    /// The writer of the working directory. What it writes shows up in the index.
    /// </summary>
    public DirectoryArchiveWriter Writer { get; }

    /// <summary>
    /// The current index; new subscribers get it at once.
    /// </summary>
    public IObservable<TrunkState> Observable => _subject.AsObservable();

    public event Action? BulkChanged;

    public void AddOrUpdate(ExchangeInfo exchangeInfo)
    {
        lock (_sync) {
            _exchanges[exchangeInfo.Id] = exchangeInfo;
            Publish();
        }

        _updateManager.OnExchange(exchangeInfo);
    }

    public void AddOrUpdate(ConnectionInfo connectionInfo)
    {
        lock (_sync) {
            _connections[connectionInfo.Id] = connectionInfo;
            Publish();
        }

        _updateManager.OnConnection(connectionInfo);
    }

    /// <summary>
    /// Removes the exchanges from the index and their records and bodies from the archive.
    /// </summary>
    public void Delete(FileContentDelete deleteOp)
    {
        lock (_sync) {
            foreach (var id in deleteOp.Identifiers) {
                _exchanges.Remove(id);

                var exchangeDirectory = Path.GetDirectoryName(DirectoryArchiveHelper.GetExchangePath(State.WorkingDirectory, id))!;

                if (Directory.Exists(exchangeDirectory))
                    Directory.Delete(exchangeDirectory, true);
            }

            Publish();
        }

        State.Owner.SetUnsaved(true);
        BulkChanged?.Invoke();
    }

    public (ExchangeInfo[] Exchanges, ConnectionInfo[] Connections) Snapshot()
    {
        lock (_sync) {
            return (_exchanges.Values.ToArray(), _connections.Values.ToArray());
        }
    }

    /// <summary>
    /// Writes the pasted exchanges (and their connections) into this archive with new ids and
    /// indexes them.
    /// </summary>
    public async Task InternalPaste(
        ClipboardManager clipboardManager, DirectoryArchiveReader archiveReader,
        DirectoryArchiveWriter archiveWriter, CopyPayload copyPayload)
    {
        var (exchanges, connections) = await clipboardManager.Paste(copyPayload, archiveReader, archiveWriter);

        lock (_sync) {
            foreach (var connection in connections)
                _connections[connection.Id] = connection;

            foreach (var exchange in exchanges)
                _exchanges[exchange.Id] = exchange;

            Publish();
        }

        State.Owner.SetUnsaved(true);
        BulkChanged?.Invoke();
    }

    private void Publish()
    {
        _subject.OnNext(new TrunkState(
            _exchanges.Values.Select(e => new ExchangeContainer(e)).ToList(),
            _connections.Values.Select(c => new ConnectionContainer(c)).ToList()));
    }
}
