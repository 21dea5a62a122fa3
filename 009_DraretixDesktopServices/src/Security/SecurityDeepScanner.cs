/*
 * Scans the text response bodies of the current capture on a background task, reads each body from
 * the archive and stores the findings of each exchange in the index. A lock guards the content,
 * the cancellation source, the task chain and the state. The cancellation source of the latest
 * pass also acts as its identity, so updates from a superseded pass are dropped. Each new pass
 * waits for the previous task to end. Progress goes out through a callback, throttled while
 * scanning and always sent at the start and end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Draretix.Readers;
using Draretix.SecurityAnalysis;
using Draretix.SecurityAnalysis.Parsing;
using Microsoft.Extensions.Logging;

namespace Draretix.Desktop.Services.Security;

/// <summary>
/// The progress of one pass; callers only ever receive copies, so the scanner's own instance
/// changes only under its lock.
/// </summary>
public class SecurityDeepScanState
{
    public SecurityDeepScanStatus Status { get; set; }

    public int Scanned { get; set; }

    public int Total { get; set; }

    public int WithFindings { get; set; }
}

/// <summary>
/// Runs the body checks over a capture: every text response, read from the archive rather than from memory. Runs stop between two
/// exchanges, never while one is being checked.
/// </summary>
public sealed class SecurityDeepScanner : IDisposable
{
    /// <summary>
    /// The progress is pushed no more often than this.
    /// </summary>
    private static readonly TimeSpan PushInterval = TimeSpan.FromMilliseconds(250);

    private readonly SecuritySettingManager _settings;
    private readonly SecurityFindingIndex _index;
    private readonly Func<Task<IArchiveReader>> _readerFactory;
    private readonly Action<SecurityDeepScanState> _push;
    private readonly ILogger<SecurityDeepScanner> _logger;
    private readonly IDisposable _subscription;
    /// <summary>
    /// Guards _content, _cancellation, _task and _state; pushes are made after leaving it.
    /// </summary>
    private readonly object _gate = new();

    private IExchangeSnapshotSource? _content;
    /// <summary>
    /// Identifies the current pass: Report compares it by reference, so replacing or clearing it
    /// silences the old pass.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Chain of passes: each new one awaits this before it starts scanning.
    /// </summary>
    private Task _task = Task.CompletedTask;
    private SecurityDeepScanState _state = new();

    public SecurityDeepScanner(SecuritySettingManager settings, SecurityFindingIndex index,
        IObservable<IExchangeSnapshotSource> contentObservable, Func<Task<IArchiveReader>> readerFactory,
        Action<SecurityDeepScanState> push, ILogger<SecurityDeepScanner> logger)
    {
        _settings = settings;
        _index = index;
        _readerFactory = readerFactory;
        _push = push;
        _logger = logger;

        // Repeats of the same source are ignored, so only a new source resets the state.
        _subscription = contentObservable.DistinctUntilChanged().Subscribe(OnContentChanged);
    }

    public SecurityDeepScanState State
    {
        get { lock (_gate) return Copy(_state); }
    }

    /// <summary>
    /// The running pass, if any.
    /// </summary>
    public Task Completion
    {
        get { lock (_gate) return _task; }
    }

    /// <summary>
    /// Starts over from scratch: a pass which is already running is cancelled and every exchange is analyzed again.
    /// </summary>
    public SecurityDeepScanState Start()
    {
        if (_settings.Current.Mode == SecurityAnalysisMode.Off)
            throw new DesktopException("Security insights are switched off. Turn them on in Settings > Security insights.");

        CancellationTokenSource cancellation;
        IExchangeSnapshotSource? content;
        SecurityAnalyzer analyzer;
        Task previous;
        SecurityDeepScanState stateCopy;

        lock (_gate)
        {
            _cancellation?.Cancel();
            cancellation = new CancellationTokenSource();
            // Content and analyzer are captured under the lock, so the pass runs against the
            // capture and checks current at its start.
            content = _content;
            analyzer = _settings.Analyzer;
            previous = _task;

            _cancellation = cancellation;
            _state = new SecurityDeepScanState { Status = SecurityDeepScanStatus.Running };
            stateCopy = Copy(_state);

            // The new pass waits for the previous one to end.
            _task = Task.Run(async () =>
            {
                // Awaiting the previous task keeps two passes from writing into the index at once.
                // The old pass's reports are already dropped because _cancellation was replaced.
                await previous.ConfigureAwait(false);
                await RunAsync(content, analyzer, cancellation).ConfigureAwait(false);
            });
        }

        // Pushed outside the lock, so the callback never runs while the lock is held.
        _push(stateCopy);

        return stateCopy;
    }

    /// <summary>
    /// Stops the running pass: the findings gathered so far are kept.
    /// </summary>
    public SecurityDeepScanState Cancel()
    {
        lock (_gate)
        {
            // The returned copy still says Running; the Cancelled status comes with the pass's
            // final push once it reaches the next exchange.
            _cancellation?.Cancel();

            return Copy(_state);
        }
    }

    /// <summary>
    /// Detaches from the content observable and stops the running pass.
    /// </summary>
    public void Dispose()
    {
        _subscription.Dispose();

        lock (_gate)
        {
            // The pass is signalled but not awaited; Completion can be awaited for that.
            _cancellation?.Cancel();
        }
    }

    private void OnContentChanged(IExchangeSnapshotSource content)
    {
        SecurityDeepScanState? resetState;

        lock (_gate)
        {
            var first = _content == null;
            _content = content;

            // The first content has nothing gathered to throw away yet, and a running pass keeps going.
            if (first)
                return;

            // Clearing _cancellation as well as cancelling makes every later report of the running
            // pass fail the identity check, so the pushed reset state stays until the next Start.
            _cancellation?.Cancel();
            _cancellation = null;
            _state = new SecurityDeepScanState();

            resetState = Copy(_state);
        }

        _push(resetState);
    }

    private async Task RunAsync(IExchangeSnapshotSource? content, SecurityAnalyzer analyzer, CancellationTokenSource cancellation)
    {
        var token = cancellation.Token;
        // Stays Completed unless an exception or a cancellation changes it; a capture with no
        // candidates completes without opening a reader.
        var status = SecurityDeepScanStatus.Completed;

        try
        {
            // The snapshot is read once.
            var exchanges = content?.Snapshot().Exchanges ?? Array.Empty<ExchangeInfo>();
            var candidates = exchanges.Where(HasTextResponse).ToList();

            // Total is pushed before any body is read.
            Report(cancellation, state => state.Total = candidates.Count, push: true);

            using var reader = candidates.Count == 0
                ? null
                : await _readerFactory().ConfigureAwait(false);

            if (reader != null)
                Scan(candidates, reader, analyzer, cancellation);
        }
        catch (OperationCanceledException)
        {
            status = SecurityDeepScanStatus.Cancelled;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "The scan of the response bodies stopped");
            status = SecurityDeepScanStatus.Failed;
        }

        // A cancellation that lands after the last exchange, or surfaces as another exception,
        // still reports Cancelled rather than Completed or Failed.
        if (token.IsCancellationRequested)
            status = SecurityDeepScanStatus.Cancelled;

        Report(cancellation, state => state.Status = status, push: true);
    }

    private void Scan(List<ExchangeInfo> candidates, IArchiveReader reader, SecurityAnalyzer analyzer,
        CancellationTokenSource cancellation)
    {
        // One sink is reused and cleared per exchange; its findings reach the index before the
        // next Clear.
        var sink = new FindingSink();
        // Check ids already logged in this pass, so a check failing on 500 bodies is logged once.
        var failedCheckIds = new HashSet<string>();
        var lastPush = System.Diagnostics.Stopwatch.GetTimestamp();
        var scanned = 0;
        var withFindings = 0;

        try
        {
            foreach (var exchange in candidates)
            {
                // Checked between two exchanges, never in the middle of one.
                cancellation.Token.ThrowIfCancellationRequested();

                sink.Clear();

                analyzer.AnalyzeBodies(exchange, null, sink,
                    ExchangeBodies.FromArchive(reader, exchange.Id));

                foreach (var failure in sink.Failures)
                {
                    // One log entry per failing check.
                    if (failedCheckIds.Add(failure.CheckId))
                        _logger.LogError(failure.Exception, "Security check {CheckId} failed on the body of exchange {ExchangeId}", failure.CheckId, failure.ExchangeId);
                }

                // Called for every scanned exchange, also when it has no findings.
                _index.SetBodyFindings(exchange, sink.Findings);

                var currentScanned = ++scanned;

                if (sink.Findings.Count > 0)
                    withFindings++;

                // A push happens only when 250 ms have passed since the last one. A pass through
                // 2,000 exchanges in one second pushes about four times, the first after 250 ms.
                if (System.Diagnostics.Stopwatch.GetElapsedTime(lastPush) < PushInterval)
                    continue;

                lastPush = System.Diagnostics.Stopwatch.GetTimestamp();

                var currentWithFindings = withFindings;

                Report(cancellation, state =>
                {
                    state.Scanned = currentScanned;
                    state.WithFindings = currentWithFindings;
                }, push: true);
            }
        }
        finally
        {
            // The final counters are delivered with the completion push.
            Report(cancellation, state =>
            {
                state.Scanned = scanned;
                state.WithFindings = withFindings;
            }, push: false);
        }
    }

    /// <summary>
    /// Applies an update only while the pass is the one which started it: a pass which was cancelled, or a mutation after the
    /// start, must not overwrite the state of the pass which replaced it.
    /// </summary>
    private void Report(CancellationTokenSource cancellation, Action<SecurityDeepScanState> update, bool push)
    {
        SecurityDeepScanState stateCopy;

        lock (_gate)
        {
            // A pass replaced by Start or reset by a content change leaves the state untouched.
            if (!ReferenceEquals(_cancellation, cancellation))
                return;

            update(_state);
            stateCopy = Copy(_state);
        }

        if (push)
            _push(stateCopy);
    }

    /// <summary>
    /// Only completed responses with a text content type are read back.
    /// </summary>
    private static bool HasTextResponse(ExchangeInfo exchange)
    {
        if (exchange.Pending || exchange.ResponseHeader == null)
            return false;

        // The first content-type header decides, with parameters stripped, so "text/html;
        // charset=utf-8" is judged as "text/html".
        foreach (var header in exchange.ResponseHeader.Headers)
        {
            if (!ExchangeView.IsNamed(header, "content-type"))
                continue;

            return MediaTypes.IsText(MediaTypes.WithoutParameters(header.Value.Span));
        }

        // A response without a content type is skipped.
        return false;
    }

    private static SecurityDeepScanState Copy(SecurityDeepScanState state) => new()
    {
        Status = state.Status,
        Scanned = state.Scanned,
        Total = state.Total,
        WithFindings = state.WithFindings
    };
}
