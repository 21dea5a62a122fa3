/*
 * Sorts ExchangeContainer items by ascending Id through the shared IdSorter instance, and puts
 * null before any non-null item.
 */
using System.Collections.Generic;

namespace Draretix.Desktop.Services.Models
{
    public class ExchangeContainerSorter : IComparer<ExchangeContainer>
    {
        public static ExchangeContainerSorter IdSorter { get; } = new();

        public int Compare(ExchangeContainer? x, ExchangeContainer? y)
        {
            // The same reference, including two nulls, compares as equal.
            if (ReferenceEquals(x, y)) return 0;

            if (ReferenceEquals(null, y)) return 1;

            if (ReferenceEquals(null, x)) return -1;

            return x.Id.CompareTo(y.Id);
        }
    }
}
