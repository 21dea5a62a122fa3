/*
 * Polls whether the clipboard holds a pasteable payload and publishes each answer as an
 * observable. Run starts a background loop that asks the aggregator, pushes the result and waits
 * the interval. The loop stops when either the halt token or Dispose cancels. Subscribers see true
 * until the first poll and receive only changes after that.
 */
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Draretix.Desktop.Services.Clipboard;

public class ClipboardStateWatcher : IDisposable
{
    private readonly ClipboardAggregator _aggregator;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// This starts as true, so the pasteable state is reported before any poll has run.
    /// </summary>
    private readonly BehaviorSubject<bool> _canPasteState = new(true);
    private readonly int _intervalCheckMillis;

    public ClipboardStateWatcher(ClipboardAggregator aggregator)
    {
        _aggregator = aggregator;
        // A missing or non-integer environment value gives the 1500 ms default.
        if (!int.TryParse(Environment.GetEnvironmentVariable("DRARETIX_DESKTOP_WATCHER_INTERVAL"),
                out _intervalCheckMillis)) {
            _intervalCheckMillis = 1500;
        }

        CanPasteState = _canPasteState.AsObservable()
            .DistinctUntilChanged();
    }

    public IObservable<bool> CanPasteState { get; }

    /// <summary>
    /// Forces the state to true. If the next poll still finds no payload, it pushes false again.
    /// </summary>
    public void MakeSureCanPaste()
    {
        _canPasteState.OnNext(true);
    }

    public Task Run(CancellationToken haltToken)
    {
        var linked = CancellationTokenSource.CreateLinkedTokenSource(haltToken, _cts.Token);
        // The loop runs in the background, and the returned task completes at once without waiting
        // for it. The linked token source is disposed when the loop ends.
        _ = Task.Run(() => InternalRun(linked.Token), linked.Token)
            .ContinueWith(_ => linked.Dispose(), TaskScheduler.Default);

        return Task.CompletedTask;
    }

    public async Task InternalRun(CancellationToken haltToken)
    {
        try {
            while (!haltToken.IsCancellationRequested) {
                var canPaste = await _aggregator.CanPaste();

                _canPasteState.OnNext(canPaste);

                // Cancellation during this delay throws OperationCanceledException, which the
                // empty catch turns into a quiet exit.
                await Task.Delay(_intervalCheckMillis, haltToken);
            }
        } catch (OperationCanceledException) {
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
    }
}
