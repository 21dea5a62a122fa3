/*
 * Publishes the set of exchange ids currently shown. It uses the filtered ids when a filter is
 * active and every id in the trunk otherwise. InViewExchange compares as a set, so a recomputation
 * with the same ids in another order is not republished.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using Draretix.Desktop.Services.Models;
using System.Reactive.Linq;
using System.Reactive.Subjects;   

namespace Draretix.Desktop.Services
{
    public class InViewExchangeManager : ObservableProvider<InViewExchange>
    {
        /// <summary>
        /// Starts with an empty set so subscribers have a value before both sources have emitted.
        /// </summary>
        protected override BehaviorSubject<InViewExchange> Subject { get; } = new(new InViewExchange(Array.Empty<int>()));
        

        public InViewExchangeManager(
            IObservable<FilteredExchangeState> filteredExchangeState,
            IObservable<TrunkState> trunkState)
        {
            // Emits only after both the filtered state and the trunk state have produced at least
            // one value, then recomputes on every change of either.
            _ = filteredExchangeState.CombineLatest(trunkState, (filtered, trunk) =>
                {
                    
                    // A null filtered state means no filter is active, so every exchange in the
                    // trunk is in view.
                    if (filtered == null)
                        return new InViewExchange(trunk.Exchanges.Select(e => e.Id));
                    
                    
                    return new InViewExchange(filtered.Exchanges);
                }
            ).DistinctUntilChanged().Do(v => Subject.OnNext(v)).Subscribe();
        }
    }

    public class InViewExchange
    {
        /// <summary>
        /// Compares membership only: {1,2} equals {2,1}.
        /// </summary>
        protected bool Equals(InViewExchange other)
        {
            return Exchanges.SetEquals(other.Exchanges);
        }

        public override bool Equals(object? obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((InViewExchange) obj);
        }

        public override int GetHashCode()
        {
            // XOR is order-independent, matching set equality: {1,2} and {2,1} both hash to 1 ^ 2
            // = 3, since an int hashes to its own value.
            return Exchanges.Aggregate(0, (hash, id) => hash ^ id.GetHashCode());
        }

        public InViewExchange(IEnumerable<int> exchanges)
        {
            // Copies the ids into a new set, so duplicates collapse and later changes to the
            // source sequence are not reflected.
            Exchanges = new HashSet<int>(exchanges);
        }

        public HashSet<int> Exchanges { get; }
    }
}
