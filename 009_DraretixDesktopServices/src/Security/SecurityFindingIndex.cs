/*
 * Maintains an in-memory index of security findings for captured exchanges, grouped per host and
 * per check, and publishes badge changes to a display callback. Public calls and the settings,
 * content and live observables only enqueue work items on a single-reader channel. One background
 * worker drains that channel in batches under _gate, walks rebuild snapshots in slices and pushes
 * deltas at most once per interval. A rebuild is always a Reset item followed by a Snapshot item,
 * so a rescan never mixes with state from before the clear. Readers such as GetState and
 * GetReportAsync take _gate to see a consistent view between batches.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Draretix.SecurityAnalysis;
using Microsoft.Extensions.Logging;

namespace Draretix.Desktop.Services.Security;

public sealed partial class SecurityFindingIndex : IDisposable
{
    /// <summary>
    /// Minimum time between two pushes to the display, used when the constructor is given no
    /// interval.
    /// </summary>
    private static readonly TimeSpan DefaultPushInterval = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Upper bound on the queue items processed, or snapshot exchanges analyzed, per hold of _gate,
    /// so readers are never blocked for a whole backlog.
    /// </summary>
    private const int BatchSize = 256;

    /// <summary>
    /// Unbounded, so Enqueue never waits; SingleReader matches the one worker started in the
    /// constructor.
    /// </summary>
    private readonly Channel<WorkItem> _queue = Channel.CreateUnbounded<WorkItem>(
        new UnboundedChannelOptions { SingleReader = true });

    /// <summary>
    /// Cancelled by Dispose, which ends the worker's wait and its push delays.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private readonly SecuritySettingManager _settings;
    private readonly IObservable<ExchangeInfo> _exchangeUpdates;
    private readonly IObservable<ConnectionInfo> _connectionUpdates;
    private readonly Action<SecurityFindingDelta> _push;
    private readonly ILogger<SecurityFindingIndex> _logger;
    private readonly TimeSpan _pushInterval;

    /// <summary>
    /// Subscriptions made in the constructor, disposed together by Dispose.
    /// </summary>
    private readonly List<IDisposable> _subscriptions = new();
    private readonly Task _worker;
    /// <summary>
    /// Serializes mode, content and live-subscription changes; it is separate from _gate so that
    /// rewiring never waits for the worker's batches.
    /// </summary>
    private readonly object _wiringGate = new();

    /// <summary>
    /// The current history source; Rebuild takes its snapshot, and its BulkChanged event triggers a
    /// rebuild in Live mode.
    /// </summary>
    private IExchangeSnapshotSource? _content;
    private IDisposable? _liveExchanges;
    private IDisposable? _liveConnections;
    /// <summary>
    /// Written under _wiringGate and read by GetReportAsync and SetBodyFindings.
    /// </summary>
    private SecurityAnalysisMode _mode;

    // State
    private readonly object _gate = new();
    /// <summary>
    /// Exchange id to its entry; an exchange with no mark at all has no entry here.
    /// </summary>
    private readonly Dictionary<int, Entry> _byExchange = new();
    private readonly Dictionary<int, ConnectionInfo> _connections = new();
    /// <summary>
    /// Case-insensitive, so "Example.com" and "example.com" share one HostStat, matching
    /// GetExchangeIds' comparison.
    /// </summary>
    private readonly Dictionary<string, HostStat> _hosts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Exchange id to its new badge, -1 when the badge went away; Push sends these as id/badge
    /// pairs and then empties the map.
    /// </summary>
    private readonly Dictionary<int, int> _pendingBadges = new();
    /// <summary>
    /// Exchanges analyzed live while a rebuild is running; the snapshot slices skip them so an
    /// older copy never overwrites a newer result.
    /// </summary>
    private readonly HashSet<int> _seenLive = new();
    /// <summary>
    /// Check ids already logged as failing; it is never cleared, so each check logs at most one
    /// failure over the index's lifetime.
    /// </summary>
    private readonly HashSet<string> _reportedFailures = new();
    /// <summary>
    /// Catalog descriptor to its position in SecurityCheckCatalog.All, stored as a byte so marks
    /// stay small.
    /// </summary>
    private readonly Dictionary<SecurityCheckDescriptor, byte> _checkIndexes = new();
    /// <summary>
    /// Body findings per exchange id, kept so a reanalysis of the exchange can merge them back in.
    /// </summary>
    private readonly Dictionary<int, BodyHit[]> _bodyHits = new();
    /// <summary>
    /// Indexed by check number; body hits of checks that are not active are dropped in
    /// TryCreateEntry.
    /// </summary>
    private bool[] _activeChecks = Array.Empty<bool>();
    /// <summary>
    /// Hash of a mark sequence to one shared array, so equal entries reuse the same array; emptied
    /// only by Reset.
    /// </summary>
    private readonly Dictionary<ulong, FindingMark[]> _sharedMarks = new();
    /// <summary>
    /// Reused buffer for building one entry's marks before Share copies them out.
    /// </summary>
    private FindingMark[] _scratchMarks = new FindingMark[16];
    /// <summary>
    /// Reused for every Analyze call; it is cleared first, and only the worker touches it under
    /// _gate.
    /// </summary>
    private readonly FindingSink _sink = new();

    /// <summary>
    /// Assigned in the constructor before the worker starts, and replaced only by Reset.
    /// </summary>
    private SecurityAnalyzer _analyzer = null!;
    private SecuritySession _session = new();
    private SecuritySummary _summary = new();
    private SecuritySeverity _minimumSeverity;
    /// <summary>
    /// Set whenever counts change; GetSummary recomputes only when it is set.
    /// </summary>
    private bool _summaryStale;
    private bool _rebuilding;
    /// <summary>
    /// Tells the next push to send Reset so the display drops every badge it holds.
    /// </summary>
    private bool _pendingReset;
    private bool _changed;
    /// <summary>
    /// Whether badge deltas are sent; _wasPushing keeps the value of the last push, so switching
    /// from Live to Off still sends one final reset delta.
    /// </summary>
    private bool _pushing;
    private bool _wasPushing;
    /// <summary>
    /// Scanning state at the last push; a change of it alone is enough to push.
    /// </summary>
    private bool _lastScanning;
    /// <summary>
    /// Items written to the channel but not yet taken by ProcessBatch; together with
    /// _snapshotRemaining it drives IsScanning.
    /// </summary>
    private int _queued;

    /// <summary>
    /// The snapshot being walked; _snapshotPosition is the next exchange to analyze.
    /// </summary>
    private SnapshotRequest? _snapshot;
    private int _snapshotPosition;
    /// <summary>
    /// Exchanges of the current snapshot left to analyze, read without the lock by IsScanning.
    /// </summary>
    private int _snapshotRemaining;
    /// <summary>
    /// Completions that must wait until the current snapshot finishes, such as markers or a
    /// superseded snapshot's completion.
    /// </summary>
    private readonly List<TaskCompletionSource> _waiters = new();

    // ----- Construction & wiring -----
    public SecurityFindingIndex(
        SecuritySettingManager settings,
        IObservable<ExchangeInfo> exchangeUpdates,
        IObservable<ConnectionInfo> connectionUpdates,
        IObservable<IExchangeSnapshotSource> contentObservable,
        Action<SecurityFindingDelta> push,
        ILogger<SecurityFindingIndex> logger,
        TimeSpan? pushInterval = null)
    {
        _pushInterval = pushInterval ?? DefaultPushInterval;
        _settings = settings;
        _exchangeUpdates = exchangeUpdates;
        _connectionUpdates = connectionUpdates;
        _push = push;
        _logger = logger;

        _analyzer = settings.Analyzer;
        _minimumSeverity = settings.Current.MinimumSeverity;
        // Check number i is the catalog position; the byte cast assumes the catalog holds at most
        // 256 checks.
        for (var i = 0; i < SecurityCheckCatalog.All.Count; i++)
            _checkIndexes[SecurityCheckCatalog.All[i].Descriptor] = (byte)i;

        // Computed before the worker starts so that the first analyses already see it.
        _activeChecks = ActiveChecksOf(_analyzer);

        // The worker runs from construction on, and the subscriptions below may enqueue at once.
        _worker = Task.Run(RunAsync);

        // Settings changes drive the mode; the index stays idle until a setting or content
        // arrives.
        _subscriptions.Add(settings.Changes.Subscribe(OnSettingChanged));
        // DistinctUntilChanged keeps a re-emitted identical source from triggering another
        // rebuild.
        _subscriptions.Add(contentObservable.DistinctUntilChanged().Subscribe(OnContentChanged));
    }

    /// <summary>
    /// Returns the current badges as a flat array of id/badge pairs, for example [12, 2, 40, 3] for
    /// exchanges 12 and 40, along with the summary and the scanning flag.
    /// </summary>
    public SecurityState GetState()
    {
        lock (_gate)
        {
            var badges = new List<int>();
            foreach (var (id, entry) in _byExchange)
            {
                // An entry whose marks are all muted, global or below the minimum severity has
                // badge -1 and is left out.
                if (entry.Badge >= 0)
                {
                    badges.Add(id);
                    badges.Add(entry.Badge);
                }
            }

            return new SecurityState
            {
                Setting = _settings.Current,
                Badges = badges.ToArray(),
                Summary = GetSummary(),
                Scanning = IsScanning
            };
        }
    }

    /// <summary>
    /// In OnDemand mode it first rescans the whole history and waits for that scan; in other modes
    /// it reports the index as it stands.
    /// </summary>
    public async Task<SecurityReport> GetReportAsync()
    {
        Task? scan = null;
        SecurityAnalysisMode mode;
        lock (_wiringGate)
        {
            // On demand: analyze the current history now (writes, serialized here).
            mode = _mode;
            // Rebuild must run under _wiringGate because it reads _content and enqueues a Reset
            // and Snapshot pair that must stay adjacent.
            if (mode == SecurityAnalysisMode.OnDemand)
                scan = Rebuild(push: false);
        }

        if (scan is not null)
            await scan.ConfigureAwait(false);

        // Reads only after the scan has completed and outside _wiringGate, so settings changes can
        // proceed meanwhile.
        lock (_gate)
        {
            var hosts = new List<SecurityHostReport>(_hosts.Count);
            foreach (var (host, stat) in _hosts)
            {
                var groups = new List<SecurityGroupReport>(stat.Groups.Count);
                // -1 means the host has only muted groups; such hosts get a null severity and sort
                // last.
                var hostHighest = -1;

                foreach (var (key, group) in stat.Groups)
                {
                    // Group keys are the check number shifted left with the muted flag in bit 0,
                    // so check 3 muted is key 7 and 7 >> 1 gives 3 back.
                    var muted = (key & 1) == 1;
                    var severity = group.HighestSeverity;
                    // Muted groups still appear in the report but never raise the host's severity.
                    if (!muted && severity > hostHighest) hostHighest = severity;

                    groups.Add(new SecurityGroupReport(
                        SecurityCatalogInfo.All[key >> 1],
                        ((SecuritySeverity)severity).ToString(),
                        severity,
                        group.Total,
                        muted));
                }

                // Actionable checks first, muted ones at the bottom.
                groups.Sort((a, b) =>
                {
                    // Muted groups go last; the rest are ordered by severity descending, with ties
                    // broken by check id ordinally.
                    if (a.Muted != b.Muted) return a.Muted ? 1 : -1;
                    return a.SeverityRank == b.SeverityRank
                        ? string.CompareOrdinal(a.Check.Id, b.Check.Id)
                        : b.SeverityRank.CompareTo(a.SeverityRank);
                });

                hosts.Add(new SecurityHostReport(
                    host,
                    stat.ThirdParty,
                    hostHighest < 0 ? null : ((SecuritySeverity)hostHighest).ToString(),
                    hostHighest,
                    groups));
            }

            // Hosts are ordered by their highest unmuted severity descending, with ties broken by
            // name case-insensitively.
            hosts.Sort((a, b) => a.SeverityRank == b.SeverityRank
                ? string.Compare(a.Host, b.Host, StringComparison.OrdinalIgnoreCase)
                : b.SeverityRank.CompareTo(a.SeverityRank));

            return new SecurityReport(mode, IsScanning, GetSummary(), hosts);
        }
    }

    /// <summary>
    /// Lists, in ascending order, the exchanges on the host with at least one mark of the check in
    /// the requested muted state, by scanning every entry.
    /// </summary>
    public List<int> GetExchangeIds(string host, string checkId, bool muted)
    {
        var result = new List<int>();
        lock (_gate)
        {
            foreach (var (id, entry) in _byExchange)
            {
                if (!entry.Host.Equals(host, StringComparison.OrdinalIgnoreCase))
                    continue;

                foreach (var mark in entry.Marks)
                {
                    if (mark.Muted != muted) continue;
                    if (!SecurityCatalogInfo.All[mark.CheckIndex].Id.Equals(checkId, StringComparison.OrdinalIgnoreCase))
                        continue;

                    result.Add(id);
                    // One match is enough; an exchange with several marks of the check is listed
                    // once.
                    break;
                }
            }
        }

        result.Sort();
        return result;
    }

    /// <summary>
    /// Runs the current analyzer for an outside caller under _gate, so it never runs at the same
    /// time as the worker; results go to the caller's sink, not into the index.
    /// </summary>
    public SecurityAnalyzer AnalyzeInSession(ExchangeInfo exchange, ConnectionInfo? connection, FindingSink sink)
    {
        lock (_gate)
        {
            // Pending exchanges are analyzed without a session, so an unfinished exchange leaves
            // no trace in the shared session state.
            _analyzer.Analyze(exchange, connection, sink, exchange.Pending ? null : _session);
            return _analyzer;
        }
    }

    /// <summary>
    /// Reduces decoded-body findings to BodyHits and queues them for the worker; it ignores pending
    /// exchanges and does nothing while analysis is Off.
    /// </summary>
    public void SetBodyFindings(ExchangeInfo exchange, IReadOnlyList<SecurityFinding> findings)
    {
        if (exchange.Pending || _mode == SecurityAnalysisMode.Off)
            return;

        var hits = new List<BodyHit>(findings.Count);
        foreach (var finding in findings)
        {
            // Only checks that need a body and are known to the catalog are kept; other findings
            // come from the regular analysis instead.
            if (finding.Check.NeedsBody && _checkIndexes.TryGetValue(finding.Check, out var index))
                hits.Add(new BodyHit(index, finding.CheckSeverity, finding.Key!));
        }

        // An empty hits array is still queued, so previously stored hits for the exchange can be
        // dropped.
        Enqueue(new WorkItem(WorkKind.BodyFindings, new BodyFindingsRequest(exchange, hits.ToArray())));
    }

    public int[] GetExchangeIdsWithBodyFindings()
    {
        lock (_gate)
            return _bodyHits.Keys.ToArray();
    }

    /// <summary>
    /// Completes once every item queued before this call has been processed, including a rebuild
    /// scan still in progress.
    /// </summary>
    public Task WhenIdleAsync()
    {
        // Continuations run asynchronously, so awaiting code never runs inline on the worker
        // thread.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Enqueue(new WorkItem(WorkKind.Marker, completion));
        return completion.Task;
    }

    /// <summary>
    /// Unsubscribes and detaches from the content, then completes the channel; later Enqueue calls
    /// fail to write and release their waiters right away.
    /// </summary>
    public void Dispose()
    {
        lock (_wiringGate)
        {
            StopListening();
            if (_content is not null)
                _content.BulkChanged -= OnBulkChanged;
            _content = null;
        }

        foreach (var subscription in _subscriptions)
            subscription.Dispose();

        _queue.Writer.TryComplete();
        // Cancelling ends the worker's wait, and its finally block releases whatever is still
        // queued.
        _stop.Cancel();
    }

    /// <summary>
    /// True while items wait in the channel or a snapshot still has exchanges to analyze.
    /// </summary>
    private bool IsScanning => Volatile.Read(ref _queued) > 0 || Volatile.Read(ref _snapshotRemaining) > 0;

    // ----- Wiring -----
    private void OnSettingChanged(SecurityAnalysisSetting setting)
    {
        // Each settings change drops the live subscriptions first, so at most one pair is ever
        // active.
        lock (_wiringGate)
        {
            _mode = setting.Mode;
            StopListening();

            // Subscribing before the rebuild means exchanges captured during the scan arrive as
            // live items and mark _seenLive.
            if (setting.Mode == SecurityAnalysisMode.Live)
            {
                _liveExchanges = _exchangeUpdates.Subscribe(OnExchangeUpdated);
                _liveConnections = _connectionUpdates.Subscribe(OnConnectionUpdated);
                Rebuild(push: true);
            }
            else
            {
                // Off and OnDemand both empty the index; OnDemand fills it only when a report is
                // requested.
                Clear();
            }
        }
    }

    private void OnContentChanged(IExchangeSnapshotSource content)
    {
        lock (_wiringGate)
        {
            // Detaches from the old source before attaching to the new one, so only one
            // BulkChanged handler is ever attached.
            if (_content is not null)
                _content.BulkChanged -= OnBulkChanged;

            _content = content;
            _content.BulkChanged += OnBulkChanged;

            // Anything remembered for exchanges of the previous database is stale, and of no use
            // when it scales with the very history stopping the analysis was meant to reclaim.
            Enqueue(new WorkItem(WorkKind.ForgetBodies));

            // In Live mode the new source is rescanned at once; otherwise the index is emptied.
            if (_mode == SecurityAnalysisMode.Live)
                Rebuild(push: true);
            else
                Clear();
        }
    }

    /// <summary>
    /// A bulk change of the history is handled by a full rescan, and only in Live mode.
    /// </summary>
    private void OnBulkChanged()
    {
        lock (_wiringGate)
        {
            if (_mode == SecurityAnalysisMode.Live)
                Rebuild(push: true);
        }
    }

    /// <summary>
    /// Disposes both live subscriptions and clears the fields, so calling it twice is harmless.
    /// </summary>
    private void StopListening()
    {
        _liveExchanges?.Dispose();
        _liveConnections?.Dispose();
        _liveExchanges = null;
        _liveConnections = null;
    }

    private void OnExchangeUpdated(ExchangeInfo exchange)
    {
        // Pending exchanges are skipped; their final state arrives as a later update.
        if (!exchange.Pending)
            Enqueue(new WorkItem(WorkKind.LiveExchange, exchange));
    }

    private void OnConnectionUpdated(ConnectionInfo connection)
    {
        // Connections are stored even when no exchange of them has been seen yet, so later
        // exchanges can find them.
        Enqueue(new WorkItem(WorkKind.LiveConnection, connection));
    }

    // ----- Work queue -----
    // A rebuild takes the whole snapshot in one item so that nothing between the bulk and the
    // snapshot can slip away, and so the scan is ordered after the clear.
    private Task Rebuild(bool push)
    {
        // Must be called under _wiringGate so that no other Reset or Snapshot pair can interleave
        // with this one.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Enqueue(new WorkItem(WorkKind.Reset,
            new ResetRequest(_settings.Analyzer, _settings.Current.MinimumSeverity, push, SnapshotFollows: true)));

        (ExchangeInfo[] exchanges, ConnectionInfo[] connections) = _content is null
            ? (Array.Empty<ExchangeInfo>(), Array.Empty<ConnectionInfo>())
            : _content.Snapshot();

        // The snapshot is taken after the Reset is queued, so any live update queued in between is
        // applied after the clear.
        Enqueue(new WorkItem(WorkKind.Snapshot,
            new SnapshotRequest(exchanges, connections, completion)));

        // Completes when this snapshot has been fully analyzed, when a later rebuild's scan
        // finishes after superseding it, or when the worker stops.
        return completion.Task;
    }

    /// <summary>
    /// Empties the index with no scan to follow and no deltas pushed from then on.
    /// </summary>
    private void Clear()
    {
        Enqueue(new WorkItem(WorkKind.Reset,
            new ResetRequest(_settings.Analyzer, _settings.Current.MinimumSeverity,
                Push: false, SnapshotFollows: false)));
    }

    private void Enqueue(WorkItem item)
    {
        // Counted before the write, so IsScanning is already true by the time the worker could
        // read the item.
        Interlocked.Increment(ref _queued);
        if (!_queue.Writer.TryWrite(item))
        {
            // The queue of a disposed index refuses writes.
            Interlocked.Decrement(ref _queued);
            // Releasing the item's completion keeps callers of a disposed index from waiting
            // forever.
            Release(item);
        }
    }

    /// <summary>
    /// Only markers and snapshots carry completions; other kinds have nothing to release.
    /// </summary>
    private static void Release(WorkItem item)
    {
        if (item.Payload is TaskCompletionSource marker)
            marker.TrySetResult();
        else if (item.Payload is SnapshotRequest snapshot)
            snapshot.Completion.TrySetResult();
    }

    /// <summary>
    /// Items are handled strictly in queue order; a Reset clears the state that every later item
    /// builds on.
    /// </summary>
    private enum WorkKind
    {
        Reset,
        Snapshot,
        LiveConnection,
        LiveExchange,
        BodyFindings,
        ForgetBodies,
        Marker
    }

    /// <summary>
    /// Payload type depends on Kind: ResetRequest, SnapshotRequest, ConnectionInfo, ExchangeInfo,
    /// BodyFindingsRequest, TaskCompletionSource, or null for ForgetBodies.
    /// </summary>
    private readonly record struct WorkItem(WorkKind Kind, object? Payload = null);
    /// <summary>
    /// The analyzer and minimum severity are captured when the item is queued, so the worker
    /// applies the settings that were current at that moment.
    /// </summary>
    private sealed record ResetRequest(
        SecurityAnalyzer Analyzer, SecuritySeverity MinimumSeverity, bool Push, bool SnapshotFollows);
    /// <summary>
    /// Connections are added to the state at once; exchanges are analyzed slice by slice later.
    /// </summary>
    private sealed record SnapshotRequest(
        ExchangeInfo[] Exchanges, ConnectionInfo[] Connections, TaskCompletionSource Completion);

    /// <summary>
    /// Carries the whole exchange, so the worker can rerun the full analysis with the new hits
    /// merged in.
    /// </summary>
    private sealed record BodyFindingsRequest(ExchangeInfo Exchange, BodyHit[] Hits);

    /// <summary>A body finding, reduced to what is needed to bind it again to its exchange.</summary>
    private readonly record struct BodyHit(byte CheckIndex, SecuritySeverity Severity, string Key);

    // ----- Worker -----
    private async Task RunAsync()
    {
        var reader = _queue.Reader;
        var token = _stop.Token;
        // Completions collected during one iteration and set only after the lock is released.
        var completions = new List<TaskCompletionSource>();
        // Starts one second in the past, so with the default 500 ms interval the first change can
        // be pushed without waiting.
        var lastPush = Stopwatch.GetTimestamp() - Stopwatch.Frequency;
        // Kept across iterations, so a started wait is never abandoned along with a result it
        // already holds.
        Task<bool>? waiting = null;

        try
        {
            while (true)
            {
                // The wait survives the elapsed interval: interrupting a wait with its result
                // pending would lose an exchange queued while the previous slice was being pushed.
                waiting ??= reader.WaitToReadAsync(token).AsTask();

                // While a snapshot is being walked the worker never blocks and moves straight on
                // to the next slice.
                if (!waiting.IsCompleted && Volatile.Read(ref _snapshotRemaining) == 0)
                {
                    if (HasSomethingToPush())
                    {
                        // With something to push, it waits only until the interval is up or work
                        // arrives, whichever comes first.
                        var wait = _pushInterval - Stopwatch.GetElapsedTime(lastPush);
                        if (wait > TimeSpan.Zero)
                            await Task.WhenAny(waiting, Task.Delay(wait, token)).ConfigureAwait(false);
                    }
                    else
                    {
                        // With nothing to push, it sleeps until the channel has data or is
                        // completed.
                        await waiting.ConfigureAwait(false);
                    }
                }

                if (waiting.IsCompleted)
                {
                    // False means the channel is completed and drained, which only Dispose causes.
                    if (!await waiting.ConfigureAwait(false))
                        break;

                    waiting = null;
                    // A batch handles at most BatchSize items; anything left is picked up in later
                    // iterations.
                    ProcessBatch(reader, completions);
                }

                // A resumed analysis takes back the time it can take: a slice moved to the back
                // of the queue would wait behind every exchange captured until then.
                ProcessSnapshotSlice(completions);

                // Time decides when to push: a queue that outruns its consumer would otherwise
                // maintain the display indefinitely.
                if (Stopwatch.GetElapsedTime(lastPush) >= _pushInterval && Push())
                    lastPush = Stopwatch.GetTimestamp();

                // Set outside _gate, so that continuations never run while the lock is held.
                foreach (var completion in completions)
                    completion.TrySetResult();
                completions.Clear();

                // Yields so a long run of iterations never monopolizes the thread that resumed the
                // loop.
                await Task.Yield();
            }
        }
        catch (OperationCanceledException)
        {
            // Disposing.
        }
        catch (Exception ex)
        {
            // Any unexpected failure ends the worker; the finally block still releases everything
            // that is waiting.
            _logger.LogError(ex, "The security analysis worker stopped");
        }
        finally
        {
            // Nothing may be left waiting on work that will never be processed.
            foreach (var completion in completions)
                completion.TrySetResult();

            // Items left in the channel are dropped, and only their completions are released.
            while (reader.TryRead(out var item))
                Release(item);

            lock (_gate)
            {
                // A snapshot in progress and any deferred waiters are released too, so no caller
                // of WhenIdleAsync or GetReportAsync hangs.
                _snapshot?.Completion.TrySetResult();
                foreach (var waiter in _waiters)
                    waiter.TrySetResult();
            }
        }
    }

    /// <summary>
    /// Analyzes up to BatchSize exchanges of the current snapshot and, after the last one,
    /// completes the snapshot and its deferred waiters.
    /// </summary>
    private void ProcessSnapshotSlice(List<TaskCompletionSource> completions)
    {
        lock (_gate)
        {
            var snapshot = _snapshot;
            if (snapshot is null)
                return;

            // With 600 exchanges, the slices cover 0–255, 256–511 and 512–599, so readers can take
            // _gate between slices.
            var end = Math.Min(_snapshotPosition + BatchSize, snapshot.Exchanges.Length);
            while (_snapshotPosition < end)
            {
                var exchange = snapshot.Exchanges[_snapshotPosition];
                try
                {
                    // An exchange of the snapshot still being carried out is newer than its own
                    // copy of the otherwise-unchanged exchange.
                    if (!_seenLive.Contains(exchange.Id))
                        Analyze(exchange);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "The security analysis of exchange {ExchangeId} failed", exchange.Id);
                }

                _snapshotPosition++;
            }

            // For an empty snapshot this turns the placeholder 1 into 0, ending the scanning
            // state.
            Volatile.Write(ref _snapshotRemaining, snapshot.Exchanges.Length - _snapshotPosition);

            // Finishing steps below run only once the snapshot has been walked to its end.
            if (_snapshotPosition < snapshot.Exchanges.Length)
                return;

            // Bodies remembered for exchanges flushed in the meantime have no owner left.
            ForgetBodiesOfRemovedExchanges(snapshot);

            // The scan is done: live exchanges are no longer tracked apart, and the dictionary
            // shrinks to what the history needs.
            _snapshot = null;
            _rebuilding = false;
            _seenLive.Clear();
            _byExchange.TrimExcess();
            completions.Add(snapshot.Completion);
            completions.AddRange(_waiters);
            _waiters.Clear();
        }
    }

    /// <summary>
    /// Takes queued items under one lock hold, counting each off _queued, with failures logged per
    /// item so one bad item never stops the rest.
    /// </summary>
    private void ProcessBatch(ChannelReader<WorkItem> reader, List<TaskCompletionSource> completions)
    {
        lock (_gate)
        {
            var processed = 0;
            while (processed < BatchSize && reader.TryRead(out var item))
            {
                Interlocked.Decrement(ref _queued);
                try
                {
                    Process(item, completions);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "A security analysis work item failed ({Kind})", item.Kind);
                }

                processed++;
            }
        }
    }

    /// <summary>
    /// Dispatches one queued item; always called under _gate from ProcessBatch.
    /// </summary>
    private void Process(WorkItem item, List<TaskCompletionSource> completions)
    {
        switch (item.Kind)
        {
            case WorkKind.Reset:
                Reset((ResetRequest)item.Payload!, completions);
                break;

            case WorkKind.Snapshot:
            {
                var snapshot = (SnapshotRequest)item.Payload!;
                // TryAdd keeps a connection that arrived live after the reset over the snapshot's
                // possibly older copy.
                foreach (var connection in snapshot.Connections)
                    _connections.TryAdd(connection.Id, connection);

                // Exchanges are not analyzed here; ProcessSnapshotSlice walks them from position
                // 0.
                _snapshot = snapshot;
                _snapshotPosition = 0;
                // Branches cleared by the reset must reappear even when the history is empty.
                Volatile.Write(ref _snapshotRemaining, Math.Max(1, snapshot.Exchanges.Length));
                break;
            }

            case WorkKind.LiveConnection:
            {
                var connection = (ConnectionInfo)item.Payload!;
                _connections[connection.Id] = connection;
                break;
            }

            case WorkKind.LiveExchange:
            {
                var exchange = (ExchangeInfo)item.Payload!;
                // During a rebuild the live result wins, and the snapshot's copy of this exchange
                // will be skipped.
                if (_rebuilding)
                    _seenLive.Add(exchange.Id);
                Analyze(exchange);
                break;
            }

            case WorkKind.BodyFindings:
            {
                var request = (BodyFindingsRequest)item.Payload!;
                _bodyHits.TryGetValue(request.Exchange.Id, out var known);

                // Body decoding reruns on every change of the capture, to the identical outcome
                // most of the time: a review pass over thousands of exchanges must not be one
                // analysis pass per exchange.
                if (SameHits(known, request.Hits))
                    break;

                // An empty hit list removes the stored hits, so a repeated empty list matches
                // SameHits and is skipped next time.
                if (request.Hits.Length == 0)
                    _bodyHits.Remove(request.Exchange.Id);
                else
                    _bodyHits[request.Exchange.Id] = request.Hits;

                // A full reanalysis, so the entry and counts reflect the merged findings.
                Analyze(request.Exchange);
                break;
            }

            case WorkKind.ForgetBodies:
                // Forgets every stored body hit, for example when the content source is replaced.
                _bodyHits.Clear();
                _bodyHits.TrimExcess();
                break;

            case WorkKind.Marker:
                // A rebuild waiting its snapshot defers the marker, so that WhenIdleAsync still
                // covers what it was issued after.
                if (_snapshot is not null)
                    _waiters.Add((TaskCompletionSource)item.Payload!);
                else
                    completions.Add((TaskCompletionSource)item.Payload!);
                break;
        }
    }

    // ----- Processing -----
    private void Reset(ResetRequest request, List<TaskCompletionSource> completions)
    {
        // A Reset arriving while a snapshot is still walked abandons it and moves its completion
        // to the waiters.
        if (_snapshot is not null)
        {
            // Superseded by the snapshot just queued, whose own completion must wait for it.
            _waiters.Add(_snapshot.Completion);
            _snapshot = null;
            Volatile.Write(ref _snapshotRemaining, 0);
        }

        // Without a following snapshot nothing will ever complete the waiters, so they are
        // released with this batch.
        if (!request.SnapshotFollows)
        {
            completions.AddRange(_waiters);
            _waiters.Clear();
        }

        // Everything derived from exchanges is cleared; _bodyHits survive, so decoded bodies still
        // merge into the rescan.
        _byExchange.Clear();
        _connections.Clear();
        _hosts.Clear();
        _pendingBadges.Clear();
        _seenLive.Clear();
        _sharedMarks.Clear();

        _byExchange.TrimExcess();
        _connections.TrimExcess();
        _pendingBadges.TrimExcess();

        // Analyzer, active checks, severity and session are replaced together, so the following
        // scan runs with one consistent configuration.
        _analyzer = request.Analyzer;
        _activeChecks = ActiveChecksOf(_analyzer);
        _session = new SecuritySession();
        _minimumSeverity = request.MinimumSeverity;
        // Whether this Reset starts pushing deltas; Live rebuilds pass true, while Clear and
        // on-demand rebuilds pass false.
        _pushing = request.Push;
        // True only when a snapshot follows, which enables the _seenLive bookkeeping.
        _rebuilding = request.SnapshotFollows;
        _summaryStale = true;
        // Marks the summary stale and forces a push, so the display is told to drop all badges.
        _pendingReset = true;
        _changed = true;
    }

    /// <summary>
    /// Reanalyzes one exchange, then replaces its entry by first uncounting the old one and then
    /// counting the new one, and records a badge change only when the badge differs.
    /// </summary>
    private void Analyze(ExchangeInfo exchange)
    {
        _connections.TryGetValue(exchange.ConnectionId, out var connection);

        _sink.Clear();
        _analyzer.Analyze(exchange, connection, _sink, _session);
        // Logs the first failure of each check reported by this analysis.
        ReportFailures();

        var hadEntry = _byExchange.TryGetValue(exchange.Id, out var previous);
        var hasEntry = TryCreateEntry(exchange, out var entry);
        // No entry before and none now: nothing changed, and no push is requested.
        if (!hadEntry && !hasEntry)
            return;

        // Uncounted before counting, so a reanalysis never counts an exchange twice.
        if (hadEntry) Count(previous, -1);

        if (hasEntry)
        {
            _byExchange[exchange.Id] = entry;
            Count(entry, +1);
        }
        else
        {
            _byExchange.Remove(exchange.Id);
        }

        // -1 stands for no badge on either side; for example, going from a badge of 2 to no entry
        // records -1.
        var previousBadge = hadEntry ? previous.Badge : -1;
        var badge = hasEntry ? entry.Badge : -1;
        if (previousBadge != badge)
            _pendingBadges[exchange.Id] = badge;

        _summaryStale = true;
        _changed = true;
    }

    /// <summary>
    /// Builds the marks for the sink's findings plus the stored body hits, and a badge equal to the
    /// highest qualifying severity, or -1.
    /// </summary>
    private bool TryCreateEntry(ExchangeInfo exchange, out Entry entry)
    {
        var findings = _sink.Findings;
        _bodyHits.TryGetValue(exchange.Id, out var hits);
        // An exchange with neither findings nor body hits gets no entry.
        var capacity = findings.Count + (hits?.Length ?? 0);
        if (capacity == 0)
        {
            entry = default;
            return false;
        }

        // Grows to twice the needed size, so repeated small increases do not reallocate every
        // time.
        if (_scratchMarks.Length < capacity)
            _scratchMarks = new FindingMark[capacity * 2];
        var marks = _scratchMarks.AsSpan(0, capacity);
        int length, severity = -1;

        for (var i = 0; i < findings.Count; i++)
        {
            var finding = findings[i];
            // Connection-scope findings are marked but never count toward the exchange's badge.
            var global = finding.Check.Scope == SecurityFindingScope.Connection;
            marks[i] = new FindingMark(
                _checkIndexes[finding.Check], finding.Severity, finding.Muted, finding.ThirdParty, global);

            // The badge counts only unmuted findings at or above the minimum severity.
            if (!finding.Muted && !global && finding.Severity >= _minimumSeverity && (int)finding.Severity > severity)
                severity = (int)finding.Severity;
        }

        // Entries without a known authority are grouped under an empty host name.
        var host = exchange.KnownAuthority ?? string.Empty;
        length = findings.Count;

        if (hits is not null)
        {
            var inScope = _analyzer.IsInScope(host);
            foreach (var hit in hits)
            {
                // Hits of checks that the current analyzer does not run are left out.
                if (!_activeChecks[hit.CheckIndex])
                    continue;

                var muted = _analyzer.IsMuted(host, SecurityCatalogInfo.All[hit.CheckIndex].Id, hit.Key);
                // Outside the analyzer's scope, a hit is downgraded to Info and flagged
                // third-party.
                var hitSeverity = inScope ? hit.Severity : SecuritySeverity.Info;
                marks[length++] = new FindingMark(hit.CheckIndex, hitSeverity, muted, thirdParty: !inScope, false);

                if (!muted && hitSeverity >= _minimumSeverity && (int)hitSeverity > severity)
                    severity = (int)hitSeverity;
            }

            // Nothing but decisions — and nothing to review: no need to hold an entry for them.
            if (length == 0)
            {
                entry = default;
                return false;
            }
        }

        // The sbyte cast holds, since severity is either -1 or a value read from a severity enum.
        entry = new Entry(host, Share(marks[..length]), (sbyte)severity);
        return true;
    }

    /// <summary>Which checks are configured to run, as an array indexable by check number.</summary>
    private static bool[] ActiveChecksOf(SecurityAnalyzer analyzer)
    {
        // Positions follow SecurityCheckCatalog.All, the same numbering as _checkIndexes.
        var active = new bool[SecurityCheckCatalog.All.Count];
        for (var index = 0; index < active.Length; index++)
            active[index] = analyzer.ActiveChecks.Contains(SecurityCheckCatalog.All[index]);
        return active;
    }

    private static bool SameHits(BodyHit[]? known, BodyHit[] hits)
    {
        // An unknown exchange matches an empty list, and otherwise the two arrays are compared
        // element by element.
        return known is null ? hits.Length == 0 : known.AsSpan().SequenceEqual(hits);
    }

    /// <summary>
    /// Decoded bodies are kept for the exchanges they have been decoded from, which is also what
    /// scales with the history being stopped from being analyzed. Whatever a database flush removed
    /// is no longer visited by any pass, so its bodies could only ever age here.
    ///
    /// A live exchange resets and captured while the scan runs is not in the snapshot, but is no
    /// less alive for it.
    /// </summary>
    private void ForgetBodiesOfRemovedExchanges(SnapshotRequest snapshot)
    {
        // Nothing to forget, so the set of alive ids is not built.
        if (_bodyHits.Count == 0)
            return;

        var alive = new HashSet<int>(snapshot.Exchanges.Length);
        foreach (var exchange in snapshot.Exchanges)
            alive.Add(exchange.Id);

        // The keys are copied to an array, because removing entries while enumerating the
        // dictionary would throw.
        foreach (var id in _bodyHits.Keys.ToArray())
        {
            if (!alive.Contains(id) && !_seenLive.Contains(id))
                _bodyHits.Remove(id);
        }
    }

    /// <summary>
    /// Equal mark sets are common (the same kind of request repeated on a host) and are worth deduplicating to
    /// keep the memory footprint low, even for hundreds of thousands of exchanges.
    /// </summary>
    private FindingMark[] Share(ReadOnlySpan<FindingMark> marks)
    {
        // Collisions are only ever spurious matches, never wrong results: marks are compared below.
        var hash = 14695981039346656037UL;
        // Each mark contributes its check index and then its bits, each folded in with an xor
        // followed by a multiply.
        foreach (var mark in marks)
        {
            hash = (hash ^ mark.CheckIndex) * 1099511628211UL;
            hash = (hash ^ mark.Bits) * 1099511628211UL;
        }

        // On a hash hit with different marks, a fresh array is returned and the cached one stays
        // in place.
        if (_sharedMarks.TryGetValue(hash, out var existing))
            return Same(existing, marks) ? existing : marks.ToArray();

        var owned = marks.ToArray();
        _sharedMarks[hash] = owned;
        return owned;
    }

    /// <summary>
    /// Adds or removes one entry's marks in its host's groups; empty groups, and then hosts with no
    /// groups, are removed.
    /// </summary>
    private void Count(Entry entry, int delta)
    {
        if (!_hosts.TryGetValue(entry.Host, out var stat))
        {
            // Removing from a host that is not present is ignored.
            if (delta < 0) return;
            _hosts[entry.Host] = stat = new HostStat();
        }

        foreach (var mark in entry.Marks)
        {
            var key = (mark.CheckIndex << 1) | (mark.Muted ? 1 : 0);
            if (!stat.Groups.TryGetValue(key, out var group))
            {
                // When removing, a group that is missing is skipped rather than created.
                if (delta < 0) continue;
                stat.Groups[key] = group = new GroupStat();
            }

            group.Add(mark.Severity, delta);
            // A group that drops to zero is removed, so GetSummary and reports never show empty
            // groups.
            if (group.Total <= 0) stat.Groups.Remove(key);

            // The third-party flag only ever turns on; it goes away only when the host is removed.
            if (delta > 0 && mark.ThirdParty)
                stat.ThirdParty = true;
        }

        if (stat.Groups.Count == 0)
            _hosts.Remove(entry.Host);
    }

    /// <summary>
    /// Logs only the first failure of each check id, reading the sink filled by the last analysis.
    /// </summary>
    private void ReportFailures()
    {
        foreach (var failure in _sink.Failures)
        {
            // One hit per exchange and per check would be far too noisy.
            if (!_reportedFailures.Add(failure.CheckId))
                continue;

            _logger.LogError(failure.Exception, "Security check {CheckId} failed on exchange {ExchangeId}; " +
                                                "further failures of this check are not logged",
                failure.CheckId, failure.ExchangeId);
        }
    }

    // ----- Publishing -----
    private SecuritySummary GetSummary()
    {
        // The cached summary stays valid until Analyze or Reset marks it stale.
        if (!_summaryStale) return _summary;

        var summary = new SecuritySummary();

        // Counts groups, not exchanges: each host and check pair counts once, under its highest
        // severity or as muted.
        foreach (var stat in _hosts.Values)
        {
            foreach (var (key, group) in stat.Groups)
            {
                var muted = (key & 1) == 1;
                if (muted)
                {
                    summary.Muted++;
                    continue;
                }

                switch ((SecuritySeverity)group.HighestSeverity)
                {
                    case SecuritySeverity.High: summary.High++; break;
                    case SecuritySeverity.Medium: summary.Medium++; break;
                    case SecuritySeverity.Low: summary.Low++; break;
                    // Severities other than High, Medium and Low, including 0, are counted as
                    // Info.
                    default: summary.Info++; break;
                }
            }
        }

        _summary = summary;
        _summaryStale = false;
        return summary;
    }

    /// <summary>
    /// Used by the worker to decide whether it should wake up at the push interval.
    /// </summary>
    private bool HasSomethingToPush()
    {
        lock (_gate)
            return _changed || _pendingReset || IsScanning != _lastScanning;
    }

    private bool Push()
    {
        SecurityFindingDelta? delta = null;
        lock (_gate)
        {
            var scanning = IsScanning;
            // Nothing changed and the scanning state is the same: no push, and lastPush stays
            // where it was.
            if (!_changed && !_pendingReset && scanning == _lastScanning)
                return false;

            // Deltas are built while pushing, and once more after the push has stopped, so that
            // final reset reaches the display.
            if (_pushing || (_pendingReset && _wasPushing))
            {
                // Pairs of id and badge, so that n changes take 2n ints.
                var changes = new int[_pendingBadges.Count * 2];
                var position = 0;
                foreach (var (id, badge) in _pendingBadges)
                {
                    changes[position++] = id;
                    changes[position++] = badge;
                }

                delta = new SecurityFindingDelta
                {
                    Mode = _settings.Current.Mode,
                    Reset = _pendingReset,
                    Changes = changes,
                    Summary = GetSummary(),
                    Scanning = scanning
                };
            }

            // Pending changes are dropped even when nothing is sent, so a later Reset starts from
            // empty.
            var pendingCount = _pendingBadges.Count;
            _pendingBadges.Clear();
            // Trims only after a large burst, to avoid reallocating on every ordinary push.
            if (pendingCount > 1024)
                _pendingBadges.TrimExcess();

            _pendingReset = false;
            _changed = false;
            _lastScanning = scanning;
            // Remembers this push's mode, which the next Reset checks to decide whether one more
            // delta is needed.
            _wasPushing = _pushing;
        }

        // The callback runs outside _gate, so it can call GetState without deadlocking.
        if (delta is null)
            return false;

        _push(delta);
        return true;
    }

    // ----- Internal state -----

    private readonly struct Entry
    {
        /// <summary>
        /// Marks may be an array shared between entries through Share, so it must never be
        /// modified.
        /// </summary>
        public Entry(string host, FindingMark[] marks, sbyte badge)
        {
            Host = host;
            Marks = marks;
            Badge = badge;
        }

        public string Host { get; }
        public FindingMark[] Marks { get; }

        /// <summary>-1 when there is nothing to review on the exchange.</summary>
        public sbyte Badge { get; }
    }

    /// <summary>
    /// A check's finding on an exchange, as the smallest key able to regroup it: the check, its host-level context,
    /// and a single severity byte with the two flags packed on top — nothing else of an exchange's findings is
    /// ever kept.
    /// </summary>
    private readonly struct FindingMark
    {
        /// <summary>
        /// Severity takes the low two bits, so only values 0 to 3 fit, which matches the four
        /// counters of GroupStat.
        /// </summary>
        private const byte SeverityMask = 0b011;
        private const byte MutedBit = 0b100;
        private const byte ThirdPartyBit = 0b1000;
        private const byte ConnectionBit = 0b1_0000;

        private readonly byte _bits;

        public FindingMark(byte checkIndex, SecuritySeverity severity, bool muted, bool thirdParty, bool connectionScope)
        {
            CheckIndex = checkIndex;
            // For example, severity 2, muted and third-party gives 0b1110.
            _bits = (byte)((int)severity & SeverityMask |
                           (muted ? MutedBit : 0) |
                           (thirdParty ? ThirdPartyBit : 0) |
                           (connectionScope ? ConnectionBit : 0));
        }

        public byte CheckIndex { get; }

        /// <summary>The mark's bits, which together with the check identify it uniquely.</summary>
        public byte Bits => _bits;

        /// <summary>
        /// Used directly as an index into GroupStat's counters.
        /// </summary>
        public int Severity => _bits & SeverityMask;
        public bool Muted => (_bits & MutedBit) != 0;
        public bool ThirdParty => (_bits & ThirdPartyBit) != 0;
        public bool ConnectionScope => (_bits & ConnectionBit) != 0;
    }

    private sealed class HostStat
    {
        /// <summary>
        /// Keys follow the (check &lt;&lt; 1) | muted layout used by Count.
        /// </summary>
        public Dictionary<int, GroupStat> Groups { get; } = new();
        /// <summary>
        /// Set when any counted mark on the host was third-party.
        /// </summary>
        public bool ThirdParty { get; set; }
    }

    private sealed class GroupStat
    {
        // Counted per severity, so that editing a check's threshold moves the aggregates without
        // rereading a single exchange.
        private readonly int[] _bySeverity = new int[4];

        /// <summary>
        /// Sum of all severity counters; when it reaches zero, Count removes the group.
        /// </summary>
        public int Total { get; private set; }

        public int HighestSeverity
        {
            get
            {
                // Scans from the highest severity down to 1, so counters of 0 and 3 give 3.
                for (var index = _bySeverity.Length - 1; index > 0; index--)
                {
                    if (_bySeverity[index] > 0)
                        return index;
                }

                // Returned both for an empty group and when only severity 0 is present.
                return 0;
            }
        }

        public void Add(int severity, int delta)
        {
            // The severity must be between 0 and 3, which FindingMark's mask ensures.
            _bySeverity[severity] += delta;
            Total += delta;
        }
    }
}
