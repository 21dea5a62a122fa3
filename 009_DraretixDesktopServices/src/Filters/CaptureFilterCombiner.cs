using System.Linq;
using Draretix.Rules;
using Draretix.Rules.Actions.FilterActions;
using Draretix.Rules.Filters;
using Draretix.Rules.Filters.ResponseFilters;

namespace Draretix.Desktop.Services.Filters;

/// <summary>
/// Capture-filter composition.
/// </summary>
public static class CaptureFilterCombiner
{
    /// <summary>
    /// Appends <paramref name="condition"/> to a capture filter, ANDed. A filter that matches all exchanges (null,
    /// or an <see cref="AnyFilter"/>) is replaced by the condition alone rather than wrapped in an AND.
    /// </summary>
    public static Filter AppendAnd(Filter current, Filter condition)
    {
        // A match-all filter adds nothing to an AND, so the condition stands alone. For example,
        // null plus X gives X.
        if (current == null || current is AnyFilter)
            return condition;

        if (current is FilterCollection collection && collection.Operation == SelectorCollectionOperation.And)
        {
            // Duplicates are matched by Identifier among direct children only. A repeat returns
            // the existing filter unchanged.
            if (collection.Children.Any(c => c.Identifier == condition.Identifier))
                return current;

            // A new collection is built with the same header fields. Copying Inverted keeps a
            // negated AND negated.
            var appended = new FilterCollection(collection.Children.Append(condition).ToArray())
            {
                Operation = SelectorCollectionOperation.And,
                Description = collection.Description,
                ExplicitShortName = collection.ExplicitShortName,
                Inverted = collection.Inverted,
                Locked = collection.Locked,
            };

            return appended;
        }

        if (current.Identifier == condition.Identifier)
            return current;

        // Any other filter, including an OR collection, becomes the left child of a new two-item
        // AND.
        return new FilterCollection(current, condition)
        {
            Operation = SelectorCollectionOperation.And
        };
    }
}
