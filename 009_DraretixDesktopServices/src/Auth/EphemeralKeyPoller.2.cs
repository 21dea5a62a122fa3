/*
 * Runs at most one background polling task per ephemeral key and lets callers query its outcome.
 * Enqueue cancels any pending task and starts a loop that calls the service until a token arrives,
 * the total wait elapses or cancellation occurs. A received token is saved to token storage before
 * the task completes. Check reports Waiting, Success with the token, or Expired for an unknown,
 * replaced, cancelled or timed-out key. All access to the current task happens under a lock on the
 * instance.
 */
using System.Diagnostics;
using Draretix.Desktop.Services.Auth.Models;

namespace Draretix.Desktop.Services.Auth;

public class EphemeralKeyPoller
{
    private readonly EphemeralKeyClient _ephemeralKeyClient;
    private readonly DesktopTokenStorage _desktopTokenStorage;
    private PendingTask? _current;

    public EphemeralKeyPoller(EphemeralKeyClient ephemeralKeyClient, DesktopTokenStorage desktopTokenStorage)
    {
        _ephemeralKeyClient = ephemeralKeyClient;
        _desktopTokenStorage = desktopTokenStorage;
    }


    /// <summary>
    /// Returns false without restarting when the same key is already current, so repeated
    /// submissions don't reset the wait.
    /// </summary>
    public bool Enqueue(string ephemeralKey)
    {
        lock (this)
        {
            if (_current?.EphemeralKey == ephemeralKey)
                return false;

            if (_current != null)
                Cancel(ref _current);
        }

        var cancellationSource = new CancellationTokenSource();
        var cancellationToken = cancellationSource.Token;
        // The task starts outside the lock, so the network loop never begins while the lock is
        // held.
        var task = InternalExecute(ephemeralKey, _ephemeralKeyClient, _desktopTokenStorage, cancellationToken);

        lock (this)
        {
            // Another Enqueue may have stored its task since the first lock; it is cancelled too.
            if (_current != null)
                Cancel(ref _current);

            _current = new PendingTask(ephemeralKey, task, cancellationSource);
        }

        return true;
    }

    public void Stop()
    {
        lock (this)
        {
            if (_current != null) {
                Cancel(ref _current);
            }
        }
    }

    /// <summary>
    /// Reads Result only after IsCompleted is true, so the call doesn't block.
    /// </summary>
    public EphemeralKeyValidationResult Check(string ephemeralKey)
    {
        lock (this)
        {
            if (_current == null)
                return new EphemeralKeyValidationResult(EphemeralKeyValidationState.Expired, null);

            if (_current.EphemeralKey != ephemeralKey)
                return new EphemeralKeyValidationResult(EphemeralKeyValidationState.Expired, null);

            if (_current.Task.IsCompleted)
            {
                var value = _current.Task.Result;

                if (value == null)
                    return new EphemeralKeyValidationResult(EphemeralKeyValidationState.Expired, null);

                return new EphemeralKeyValidationResult(EphemeralKeyValidationState.Success, value);
            }

            return new EphemeralKeyValidationResult(EphemeralKeyValidationState.Waiting, null);
        }
    }

    private static async Task<string?> InternalExecute(
        string ephemeralKey, 
        EphemeralKeyClient ephemeralKeyClient,
        DesktopTokenStorage desktopTokenStorage,
        CancellationToken cancellationToken)
    {
        var watch = new Stopwatch();
        var expiresAt = DesktopConstants.EphemeralKeyTotalWaitMillis;

        watch.Start();

        try
        {
            // Elapsed time is checked only before each request, so the task can run past the limit
            // by up to one request and one delay.
            while (watch.ElapsedMilliseconds < expiresAt)
            {
                var tokenValue = await ephemeralKeyClient.CheckToken(ephemeralKey, cancellationToken);

                if (tokenValue != null)
                {
                    desktopTokenStorage.Update(new DesktopToken(tokenValue));

                    return tokenValue;
                }

                await Task.Delay(DesktopConstants.EphemeralKeyPoolingInterval, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            return null;
        }

       return null;
    }

    /// <summary>
    /// Clears the caller's field before cancelling and disposing, so the stored reference never
    /// points at a disposed entry.
    /// </summary>
    private static void Cancel(ref PendingTask pendingTask)
    {
        var cancellationSource = pendingTask;
        pendingTask = null!;

        if (!cancellationSource.Source.IsCancellationRequested)
            cancellationSource.Source.Cancel();

        cancellationSource.Dispose();
    }
}
