/*
 * Buffers outgoing messages in an unbounded channel and hands them out in batches to a polling
 * reader. The constructor forwards every file statistic the provider emits, and other services
 * call Send directly. ReadAll waits until at least one message is available, then returns
 * everything buffered. A new ReadAll call cancels any call still waiting.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Draretix.Desktop.Services.Models;
using Draretix.Misc;

namespace Draretix.Desktop.Services
{
    public class ForwardMessageManager
    {
        /// <summary>
        /// Belongs to the ReadAll call currently waiting; it is replaced under the lock on each
        /// call.
        /// </summary>
        private CancellationTokenSource? _cts;
        
        /// <summary>
        /// Unbounded, so a write is never refused for lack of space and messages accumulate until
        /// ReadAll drains them.
        /// </summary>
        private readonly Channel<ForwardMessage>
            _bufferedChannel = Channel.CreateUnbounded<ForwardMessage>();

        public ForwardMessageManager(FileStatisticProvider fileStatisticProvider)
        {
            
            _ = fileStatisticProvider
                .ProvidedObservable
                .Do(Send)
                .Subscribe();
        }

        /// <summary>
        /// The message type is the runtime type name of the payload, for example "FileStatistic"
        /// for a statistic.
        /// </summary>
        public void Send<T>(T payload)
        {
            // An ExchangeInfo is wrapped in an ExchangeEntry before queuing, while every other
            // payload is queued as is.
            if (payload is ExchangeInfo exchange)
            {
                _bufferedChannel.Writer.TryWrite(
                    new ForwardMessage(payload.GetType().Name, new ExchangeEntry(exchange))
                );
                return;
            }
            
            _bufferedChannel.Writer.TryWrite(
                new ForwardMessage(payload.GetType().Name, payload!)
            );
        }

        public async Task<List<ForwardMessage>> ReadAll()
        {
            var result = new List<ForwardMessage>();

            CancellationToken token;

            // Cancelling the previous token makes an earlier waiting call end through the catch
            // below and return whatever it has collected, usually an empty list.
            lock (this)
            {
                if (_cts != null)
                {
                    _cts.Cancel();
                    _cts.Dispose();
                    _cts = null;
                }

                _cts = new CancellationTokenSource();
                token = _cts.Token;
            }

            try
            {
                do
                {
                    // Returns false once the channel is completed, ending the loop with whatever
                    // was collected.
                    if (!await _bufferedChannel.Reader.WaitToReadAsync(token))
                        break;

                    // The short pause lets messages written in quick succession be returned
                    // together in one batch.
                    await Task.Delay(10, token);

                    _bufferedChannel.Reader.TryReadAll(result);
                } while (result.Count <= 0);

            }
            catch (OperationCanceledException)
            {
            }

            // The list is empty if the call was cancelled before anything was read.
            return result;
        }
    }

    public class ForwardMessage
    {
        public ForwardMessage(string type, object payload)
        {
            Type = type;
            Payload = payload;
        }

        public string  Type { get; }

        public object Payload { get;  }
    }
}
