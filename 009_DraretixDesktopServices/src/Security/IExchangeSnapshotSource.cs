/*
 * What the security services read from the open capture: a snapshot of its exchanges and
 * connections, and a signal when its history changed in bulk (load, clear, paste).
 */
using System;

namespace Draretix.Desktop.Services.Security;

public interface IExchangeSnapshotSource
{
    /// <summary>Raised when the history changed in bulk; a full rescan follows in Live mode.</summary>
    event Action BulkChanged;

    /// <summary>The exchanges and connections of the capture at this moment.</summary>
    (ExchangeInfo[] Exchanges, ConnectionInfo[] Connections) Snapshot();
}
