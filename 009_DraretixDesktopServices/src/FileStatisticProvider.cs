/*
 * Turns each trunk state into a summary of its exchanges and connections and republishes it
 * through a behavior subject, so new subscribers and Current always see the latest summary.
 * FileStatistic holds the exchange and connection counts, the combined sent and received size, the
 * distinct tags and the first receive instant. Its equality compares only the three numbers, and
 * that equality decides which summaries DistinctUntilChanged lets through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Draretix.Desktop.Services.Models;
using Draretix.Readers;

namespace Draretix.Desktop.Services
{
    public class FileStatisticProvider : ObservableProvider<FileStatistic>
    {
        /// <summary>
        /// Starts with an all-zero summary with no tags and a null first instant, so Current has a
        /// value before any trunk state arrives.
        /// </summary>
        protected override BehaviorSubject<FileStatistic> Subject { get; } =
            new(new FileStatistic(0, 0, 0, new List<Tag>(), null));

        public FileStatisticProvider(
            IObservable<TrunkState> trunkStateObservable)
        {
            // The returned subscription is discarded, so the pipeline keeps feeding Subject for as
            // long as the trunk observable emits.
            _ = trunkStateObservable.Select(
                t =>
                {
                    var exchangeCount = t.Exchanges.Count;
                    var connectionCount = t.Connections.Count;

                    // Tags from every exchange are merged, deduplicated and sorted by Value, so
                    // the list order does not depend on exchange order.
                    var tags = t.Exchanges.Select(s => s.ExchangeInfo.Original)
                                .SelectMany(s => s.Tags)
                                .Distinct()
                                .OrderBy(s => s.Value)
                                .ToList();

                    // Takes ReceivedFromProxy of the first exchange in enumeration order; the
                    // nullable cast makes FirstOrDefault yield null rather than DateTime.MinValue
                    // when there are no exchanges.
                    var firstInstant = t.Exchanges.Select(s => s.ExchangeInfo.Original)
                        .Select(s => (DateTime?) s.Metrics.ReceivedFromProxy)
                        .FirstOrDefault();

                    // For example, exchanges with 100 sent and 400 received, and 50 sent and 0
                    // received, give a total of 550.
                    var totalSize = t.Exchanges.Sum(e => e.ExchangeInfo.Sent + e.ExchangeInfo.Received);

                    
                    return new FileStatistic(exchangeCount, connectionCount, totalSize, tags, firstInstant);
                }
            ).DistinctUntilChanged().Do(stat => Subject.OnNext(stat)).Subscribe();
        }

        public FileStatistic Current => Subject.Value;
    }

    public class FileStatistic
    {
        public FileStatistic(
            int exchangeCount,
            int connectionCount,
            long totalSize,
            List<Tag> tags, 
            DateTime? firstInstant)
        {
            ExchangeCount = exchangeCount;
            ConnectionCount = connectionCount;
            TotalSize = totalSize;
            Tags = tags;
            FirstInstant = firstInstant;
        }

        public int ExchangeCount { get; }

        public int ConnectionCount { get; }

        public long TotalSize { get; }

        public List<Tag> Tags { get; }

        public DateTime? FirstInstant { get; }

        /// <summary>
        /// Tags and FirstInstant are ignored, so a new summary that differs only in those is
        /// dropped by DistinctUntilChanged and never reaches Subject.
        /// </summary>
        protected bool Equals(FileStatistic other)
        {
            return ExchangeCount == other.ExchangeCount && ConnectionCount == other.ConnectionCount && TotalSize == other.TotalSize;
        }

        public override bool Equals(object? obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((FileStatistic) obj);
        }

        /// <summary>
        /// Combines the same three fields that Equals compares, keeping hashing consistent with
        /// equality.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(ExchangeCount, ConnectionCount, TotalSize);
        }
    }
}
