using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Draretix.Desktop.Services.Models;
using Draretix.Misc;

namespace Draretix.Desktop.Services
{
    /// <summary>
    /// Queues commands for the webview to run and hands their results back to the caller.
    /// </summary>
    public class AutomationBridge
    {
        /// <summary>
        /// Unbounded, so TryWrite in Dispatch always accepts and never waits for the webview to
        /// pull.
        /// </summary>
        private readonly Channel<AutomationCommand> _commandChannel =
            Channel.CreateUnbounded<AutomationCommand>();

        /// <summary>
        /// Results waiting for a Complete call, keyed by command id.
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource<AutomationResult>> _pending =
            new();

        public AutomationBridge()
        {
            Enabled = Environment.GetEnvironmentVariable("DRARETIX_AUTOMATION") == "1";
        }

        public bool Enabled { get; }

        /// <summary>
        /// Queues a command for the webview and waits for its result. On timeout a failed result
        /// is returned so a caller always gets a definite answer instead of hanging.
        /// </summary>
        public async Task<AutomationResult> Dispatch(string kind, AutomationRequest request)
        {
            var id = Guid.NewGuid().ToString("N");
            var command = new AutomationCommand(id, kind, request);
            // Continuations run asynchronously, so Complete does not run the waiting caller's code
            // on its own thread.
            var tcs = new TaskCompletionSource<AutomationResult>(TaskCreationOptions.RunContinuationsAsynchronously);

            // Registered before the command is queued, so a result that arrives at once still
            // finds its entry.
            _pending[id] = tcs;

            // Allows at least one second plus a ten-second margin: TimeoutMs 500 gives 11000 ms
            // and 5000 gives 15000 ms.
            var dispatchTimeout = Math.Max(request.TimeoutMs, 1000) + 10000;

            _commandChannel.Writer.TryWrite(command);

            using var cts = new CancellationTokenSource(dispatchTimeout);

            await using var registration = cts.Token.Register(() =>
                tcs.TrySetResult(new AutomationResult
                {
                    Id = id,
                    Success = false,
                    Error = $"Timed out after {dispatchTimeout} ms waiting for the webview to run '{kind}'. " +
                            "Is the app open with DRARETIX_AUTOMATION=1?",
                }));

            try
            {
                return await tcs.Task;
            }
            finally
            {
                // Always removed, so a late or repeated Complete for this id is ignored.
                _pending.TryRemove(id, out _);
            }
        }

        /// <summary>
        /// Long-poll role: the webview asks for the next command. Returns after a command is
        /// available or after the poll window elapses.
        /// </summary>
        public async Task<List<AutomationCommand>> Pull(CancellationToken clientToken)
        {
            var result = new List<AutomationCommand>();

            // The poll returns after at most 20 seconds, or sooner if the client cancels.
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(clientToken, timeoutCts.Token);

            try
            {
                if (await _commandChannel.Reader.WaitToReadAsync(linked.Token))
                {
                    // A single wakeup drains everything queued.
                    ChannelThreadingExtensions.TryReadAll(_commandChannel.Reader, result);
                }
            }
            catch (OperationCanceledException)
            {
                // Poll window elapsed with nothing to do: an empty list is a normal answer.
            }

            return result;
        }

        /// <summary>
        /// Results for unknown or already-finished ids are dropped; TrySetResult keeps the first
        /// result, such as a timeout.
        /// </summary>
        public void Complete(AutomationResult result)
        {
            if (_pending.TryGetValue(result.Id, out var tcs))
            {
                tcs.TrySetResult(result);
            }
        }
    }
}
