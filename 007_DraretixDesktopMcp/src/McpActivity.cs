/*
 * Keeps MCP usage statistics for the status view: global counts of tool calls and denied calls,
 * plus one entry per client in a concurrent dictionary. SessionStarted and SessionEnded mark a
 * session's entry connected or ended, and RecordToolCall updates both the totals and the client's
 * entry, creating it on first sight. Calls without a session id share one entry per client name
 * and count as connected only for a time after their last call. Snapshot copies everything into
 * model objects, and Prune caps the entry count after each insert.
 */
using System.Collections.Concurrent;
using Draretix.Desktop.Mcp.Models;
using ModelContextProtocol.Protocol;

namespace Draretix.Desktop.Mcp;

public sealed class McpActivity
{
    /// <summary>
    /// This is a soft cap: Prune removes only entries that are no longer connected, so with more
    /// than 20 live clients the dictionary grows past it.
    /// </summary>
    const int MaxTrackedClients = 20;

    readonly ConcurrentDictionary<string, Entry> _clients = new();
    long _toolCalls;
    long _deniedCalls;
    string? _lastToolName;
    DateTimeOffset? _lastCallAt;

    /// <summary>How long a client whose transport exposes no lifetime signal stays "connected",
    /// counted from its last call.</summary>
    static readonly TimeSpan StatelessActiveWindow = TimeSpan.FromSeconds(90);

    public void SessionStarted(string? sessionId)
    {
        if (string.IsNullOrEmpty(sessionId))
            return;
        // Overwrites any existing entry with the same id, which resets its counters and
        // FirstSeenAt.
        _clients[sessionId] = new Entry(sessionId, DateTimeOffset.UtcNow, stateless: false);
        Prune();
    }

    public void SessionEnded(string? sessionId)
    {
        if (string.IsNullOrEmpty(sessionId))
            return;
        // The entry stays in the dictionary, shown as disconnected, until Prune evicts it.
        if (_clients.TryGetValue(sessionId, out var entry))
            entry.Connected = false;
    }

    public void RecordToolCall(string? sessionId, Implementation? client, string toolName, bool denied)
    {
        var now = DateTimeOffset.UtcNow;

        Interlocked.Increment(ref _toolCalls);
        if (denied)
            Interlocked.Increment(ref _deniedCalls);

        // Last writer wins when calls race; only the two counters above are updated atomically.
        _lastToolName = toolName;
        _lastCallAt = now;

        // Calls without a session id expose no lifetime signal, so those connections are never
        // marked ended. Keeping them "connected" until they go quiet for StatelessActiveWindow
        // keeps a quit client off the dashboard.
        var stateless = string.IsNullOrEmpty(sessionId);
        // Example: a stateless call from a client named "x" uses key "stateless:x", so all
        // stateless clients sharing a name, or sending none ("stateless:unknown"), merge into one
        // entry.
        var key = stateless ? $"stateless:{client?.Name ?? "unknown"}" : sessionId!;

        var entry = _clients.GetOrAdd(key, _ => new Entry(key, now, stateless));
        // Concurrent calls on the same key mutate these fields, and Snapshot takes the same lock
        // to read a consistent copy.
        lock (entry)
        {
            // Revives a session that SessionEnded marked as ended.
            entry.Connected = true;
            // Prefers Title over Name and keeps earlier values when a call carries no client info.
            entry.ClientName = client?.Title ?? client?.Name ?? entry.ClientName;
            entry.ClientVersion = client?.Version ?? entry.ClientVersion;
            entry.LastSeenAt = now;
            entry.ToolCalls++;
            entry.LastToolName = toolName;
            if (denied)
                entry.DeniedCalls++;
        }

        Prune();
    }

    public McpActivitySnapshot Snapshot()
    {
        var now = DateTimeOffset.UtcNow;

        var clients = _clients.Values
            .Select(e =>
            {
                lock (e)
                {
                    return new McpClientActivity
                    {
                        SessionId = e.SessionId,
                        Stateless = e.Stateless,
                        Connected = e.Stateless
                            ? now - e.LastSeenAt < StatelessActiveWindow
                            : e.Connected,
                        ClientName = e.ClientName,
                        ClientVersion = e.ClientVersion,
                        FirstSeenAt = e.FirstSeenAt,
                        LastSeenAt = e.LastSeenAt,
                        ToolCalls = e.ToolCalls,
                        DeniedCalls = e.DeniedCalls,
                        LastToolName = e.LastToolName
                    };
                }
            })
            .OrderByDescending(c => c.Connected)
            .ThenByDescending(c => c.LastSeenAt)
            .ToList();

        return new McpActivitySnapshot
        {
            ToolCalls = Interlocked.Read(ref _toolCalls),
            DeniedCalls = Interlocked.Read(ref _deniedCalls),
            LastToolName = _lastToolName,
            LastCallAt = _lastCallAt,
            ConnectedClients = clients.Count(c => c.Connected),
            Clients = clients
        };
    }

    void Prune()
    {
        // Long-running instances accumulate one entry per session ever seen; keep the set bounded.
        if (_clients.Count <= MaxTrackedClients)
            return;
        var now = DateTimeOffset.UtcNow;
        // Candidates are the entries that Snapshot would show as disconnected, oldest LastSeenAt
        // first, and only enough to get back to 20 are taken. Example: 23 entries with 5 stale
        // drop the 3 oldest stale ones; with only 1 stale, 22 remain.
        foreach (var stale in _clients.Values
                     .Where(e => e.Stateless
                         ? now - e.LastSeenAt >= StatelessActiveWindow
                         : !e.Connected)
                     .OrderBy(e => e.LastSeenAt)
                     .Take(_clients.Count - MaxTrackedClients)
                     .ToList())
        {
            // SessionId equals the dictionary key, because Entry is always constructed with the
            // key.
            _clients.TryRemove(stale.SessionId, out _);
        }
    }

    /// <summary>
    /// Mutable per-client record; RecordToolCall and Snapshot lock on the instance while touching
    /// it.
    /// </summary>
    sealed class Entry
    {
        public Entry(string sessionId, DateTimeOffset now, bool stateless)
        {
            SessionId = sessionId;
            Stateless = stateless;
            FirstSeenAt = now;
            LastSeenAt = now;
        }

        public string SessionId { get; }
        public bool Stateless { get; }
        /// <summary>
        /// Starts true so that a new session or a first call shows as connected.
        /// </summary>
        public bool Connected { get; set; } = true;
        public string? ClientName { get; set; }
        public string? ClientVersion { get; set; }
        public DateTimeOffset FirstSeenAt { get; }
        public DateTimeOffset LastSeenAt { get; set; }
        public int ToolCalls { get; set; }
        public int DeniedCalls { get; set; }
        public string? LastToolName { get; set; }
    }
}
