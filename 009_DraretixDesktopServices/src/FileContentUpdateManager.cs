using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Draretix.Desktop.Services;

/// <summary>
/// Streams each exchange and connection as it is added to or updated in the open session.
/// </summary>
public class FileContentUpdateManager
{
    private readonly Subject<ExchangeInfo> _exchangeUpdates = new();
    private readonly Subject<ConnectionInfo> _connectionUpdates = new();

    public IObservable<ExchangeInfo> ExchangeUpdates => _exchangeUpdates.AsObservable();

    public IObservable<ConnectionInfo> ConnectionUpdates => _connectionUpdates.AsObservable();

    internal void OnExchange(ExchangeInfo exchange) => _exchangeUpdates.OnNext(exchange);

    internal void OnConnection(ConnectionInfo connection) => _connectionUpdates.OnNext(connection);
}
