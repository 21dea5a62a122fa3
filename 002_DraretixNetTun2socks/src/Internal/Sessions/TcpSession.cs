using System.Buffers;
using System.Net.Sockets;
using Draretix.Net.Tun2socks.Internal.Tcp;
using Microsoft.Extensions.Logging;

namespace Draretix.Net.Tun2socks.Internal.Sessions;

/// <summary>
/// Splices one netstack <see cref="TcpFlow"/> with its connected upstream socket, both ways:
/// app → upstream and upstream → app (with the flow's send back-pressure). An end of stream on
/// one side half-closes the other (FIN / <see cref="SocketShutdown.Send"/>); a failure, a reset
/// or the idle timeout aborts both (RST on the flow, abortive close upstream).
/// The session owns the upstream socket and disposes it when it ends.
/// </summary>
internal sealed class TcpSession
{
    private readonly TcpFlow _flow;
    private readonly Socket _upstream;
    private readonly TcpSessionOptions _options;
    private readonly ILogger _logger;
    private readonly string _flowKey;
    private long _lastActivityMs;
    private int _aborted;

    public TcpSession(TcpFlow flow, Socket upstream, TcpSessionOptions options, ILogger logger)
    {
        _flow = flow;
        _upstream = upstream;
        _options = options;
        _logger = logger;
        _flowKey = flow.Key.ToString();
    }

    /// <summary>
    /// Runs until both directions have ended, or until one fails, idles out or
    /// <paramref name="cancellationToken"/> fires. <paramref name="initial"/> holds app bytes
    /// already read from the flow (e.g. while sniffing); they go upstream first.
    /// </summary>
    public async Task RunAsync(ReadOnlyMemory<byte> initial, CancellationToken cancellationToken)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        Touch();
        try
        {
            var toUpstream = PumpToUpstreamAsync(initial, cts);
            var toFlow = PumpToFlowAsync(cts);
            var idle = WatchIdleAsync(cts);

            await Task.WhenAll(toUpstream, toFlow).ConfigureAwait(false);
            await cts.CancelAsync().ConfigureAwait(false);
            await idle.ConfigureAwait(false);
        }
        finally
        {
            if (cancellationToken.IsCancellationRequested)
                Abort(cts);
            _upstream.Dispose();
        }
    }

    /// <summary>App → upstream. At the app's FIN the upstream write side is shut down.</summary>
    private async Task PumpToUpstreamAsync(ReadOnlyMemory<byte> initial, CancellationTokenSource cts)
    {
        var buffer = ArrayPool<byte>.Shared.Rent(_options.BufferSize);
        try
        {
            if (!initial.IsEmpty)
                await SendAllAsync(initial, cts.Token).ConfigureAwait(false);

            while (true)
            {
                var read = await _flow.ReadAsync(buffer.AsMemory(0, _options.BufferSize), cts.Token).ConfigureAwait(false);
                if (read == 0)
                    break;

                Touch();
                await SendAllAsync(buffer.AsMemory(0, read), cts.Token).ConfigureAwait(false);
            }

            // A read of 0 is also what a reset or disposed flow returns; only a real FIN half-closes.
            if (_flow.WasReset)
            {
                Abort(cts);
                return;
            }

            _upstream.Shutdown(SocketShutdown.Send);
        }
        catch (Exception ex)
        {
            Fail(ex, cts);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>Upstream → app. At the upstream's end of stream the flow sends its FIN.</summary>
    private async Task PumpToFlowAsync(CancellationTokenSource cts)
    {
        var buffer = ArrayPool<byte>.Shared.Rent(_options.BufferSize);
        try
        {
            while (true)
            {
                var read = await _upstream.ReceiveAsync(buffer.AsMemory(0, _options.BufferSize), SocketFlags.None, cts.Token)
                    .ConfigureAwait(false);
                if (read == 0)
                    break;

                Touch();
                // Completes once the flow has taken every byte: the flow's window is the back-pressure.
                await _flow.SendAsync(buffer.AsMemory(0, read), cts.Token).ConfigureAwait(false);
            }

            _flow.Shutdown();
        }
        catch (Exception ex)
        {
            Fail(ex, cts);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>Aborts the session once neither direction has moved a byte for the idle timeout.</summary>
    private async Task WatchIdleAsync(CancellationTokenSource cts)
    {
        var timeoutMs = (long)_options.IdleTimeout.TotalMilliseconds;
        try
        {
            while (true)
            {
                var idleMs = Environment.TickCount64 - Volatile.Read(ref _lastActivityMs);
                if (idleMs >= timeoutMs)
                {
                    Abort(cts);
                    return;
                }

                await Task.Delay(TimeSpan.FromMilliseconds(timeoutMs - idleMs), cts.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Session ended.
        }
    }

    private async ValueTask SendAllAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        while (!data.IsEmpty)
        {
            var sent = await _upstream.SendAsync(data, SocketFlags.None, cancellationToken).ConfigureAwait(false);
            data = data[sent..];
        }
    }

    private void Touch() => Volatile.Write(ref _lastActivityMs, Environment.TickCount64);

    private void Fail(Exception ex, CancellationTokenSource cts)
    {
        // Cancellation, a disposed socket and a flow the app reset are the ends of an abort that
        // is already under way; anything else is a splice error.
        var expected = ex is OperationCanceledException or ObjectDisposedException
                       || cts.IsCancellationRequested
                       || Volatile.Read(ref _aborted) != 0
                       || (ex is IOException && _flow.WasReset);
        if (!expected)
            SessionLog.SpliceError(_logger, _flowKey, ex);

        Abort(cts);
    }

    /// <summary>RST to the app, abortive close upstream, and stop both pumps. Runs once.</summary>
    private void Abort(CancellationTokenSource cts)
    {
        if (Interlocked.Exchange(ref _aborted, 1) != 0)
            return;

        _flow.Abort();
        try
        {
            // Linger 0 makes the close send a RST upstream instead of a FIN.
            _upstream.LingerState = new LingerOption(true, 0);
        }
        catch
        {
            // Socket already gone.
        }

        _upstream.Dispose();
        try
        {
            cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }
}
