using System.Collections.Generic;
using System.Linq;

namespace Draretix.Desktop.Services.Models
{
    /// <summary>
    /// The ids of the exchanges that pass the view filter. Two states are equal when they hold the
    /// same ids.
    /// </summary>
    public class FilteredExchangeState : IEquatable<FilteredExchangeState>
    {
        public FilteredExchangeState(IEnumerable<int> exchanges)
        {
            Exchanges = new HashSet<int>(exchanges);
        }

        public HashSet<int> Exchanges { get; }

        public bool Equals(FilteredExchangeState? other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;

            return Exchanges.SetEquals(other.Exchanges);
        }

        public override bool Equals(object? obj) => Equals(obj as FilteredExchangeState);

        public override int GetHashCode() => Exchanges.Count;
    }
}
