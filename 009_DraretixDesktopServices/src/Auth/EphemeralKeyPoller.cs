/*
 * Runs at most one background polling task, tied to one ephemeral key, and stores the token once
 * the service returns one. Enqueue cancels any previous task and starts a new one. InternalExecute
 * calls CheckToken at a fixed interval until a token arrives, the total wait runs out or the task
 * is cancelled. Check reports on the current task without waiting for it. _current is read and
 * replaced only under a lock on this instance.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Draretix.Desktop.Services.Auth.Models;

namespace Draretix.Desktop.Services.Auth;

public class EphemeralKeyPoller
{
    private readonly EphemeralKeyClient _ephemeralKeyClient;
    private readonly DesktopTokenStorage _desktopTokenStorage;
    /// <summary>
    /// The key and task being polled; null when nothing is pending and after Stop.
    /// </summary>
    private          PendingTask?       _current;


    /// <summary>
    /// Poll the server in a background Task to an acknowledged state 
    /// </summary>
    /// <param name="ephemeralKeyClient"></param>
    public EphemeralKeyPoller(EphemeralKeyClient ephemeralKeyClient, DesktopTokenStorage desktopTokenStorage)
    {
        _ephemeralKeyClient = ephemeralKeyClient;
        _desktopTokenStorage = desktopTokenStorage;
    }

    /// <summary>
    /// Returns false without restarting when the same key is already pending. A different key
    /// cancels and replaces the old task, which is started between the two locked sections.
    /// </summary>
    public bool Enqueue(string ephemeralKey)
    {
        lock (this) {
            if (_current?.EphemeralKey == ephemeralKey) {
                return false;
            }

            if (_current != null) {
                Cancel(ref _current);
            }
        }

        var tokenSource = new CancellationTokenSource();
        var cancellationToken = tokenSource.Token;

        var task = InternalExecute(ephemeralKey, _ephemeralKeyClient, _desktopTokenStorage, cancellationToken);
        lock (this) {
            if (_current != null) {
                Cancel(ref _current);
            }

            _current = new PendingTask(ephemeralKey, task, tokenSource);
        }

        return true;
    }

    public void Stop()
    {
        lock (this) {
            if (_current is not null) {
                Cancel(ref _current);
            }
        }
    }

    private static async Task<string?> InternalExecute(string ephemeralKey, EphemeralKeyClient ephemeralKeyClient, DesktopTokenStorage desktopTokenStorage,
        CancellationToken cancellationToken)
    {
        // Elapsed time is checked only before each request, so the last request can start just
        // before the limit and finish after it.
        var watch = new Stopwatch();

        var expiresAt = DesktopConstants.EphemeralKeyTotalWaitMillis;
        watch.Start();

        try {
            while (watch.ElapsedMilliseconds < expiresAt) {
                var token = await ephemeralKeyClient.CheckToken(ephemeralKey, cancellationToken);

                // Storing the token emits it to storage subscribers, such as the identity
                // pipeline.
                if (token is not null) {
                    desktopTokenStorage.Update(new DesktopToken(token));
                    return token;
                }

                await Task.Delay(DesktopConstants.EphemeralKeyPoolingInterval, cancellationToken);
            }
        }
        catch (OperationCanceledException) {
            return null;
        }

        return null;
    }

    /// <summary>
    /// Synchronous Check if an ephemeral key has been processed
    /// </summary>
    /// <param name="ephemeralKey"></param>
    /// <returns></returns>
    public EphemeralKeyValidationResult Check(string ephemeralKey)
    {
        // Result is read only after IsCompleted, so this call never blocks. A replaced or
        // finished-without-token key reports Expired.
        lock (this) {
            if (_current is null)
                return new EphemeralKeyValidationResult(EphemeralKeyValidationState.Expired);

            if (_current.EphemeralKey != ephemeralKey)
                return new EphemeralKeyValidationResult(EphemeralKeyValidationState.Expired);

            if (_current.Task.IsCompleted) {
                var result = _current.Task.Result;

                if (result is null)
                    return new EphemeralKeyValidationResult(EphemeralKeyValidationState.Expired);

                return new EphemeralKeyValidationResult(EphemeralKeyValidationState.Success, result);
            }

            return new EphemeralKeyValidationResult(EphemeralKeyValidationState.Waiting);
        }
    }

    /// <summary>
    /// Clears the caller's field before cancelling and disposing, so the field never refers to a
    /// disposed task.
    /// </summary>
    private static void Cancel(ref PendingTask pendingTask)
    {
        var current = pendingTask;
        pendingTask = null;
        if (!current.Source.IsCancellationRequested)
            current.Source.Cancel();
        current.Dispose();
    }
}
