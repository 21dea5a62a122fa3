using Draretix.Readers;
using Draretix.Rules.Filters;

namespace Draretix.Desktop.Services;

/// <summary>
/// The filter of the exchange list. It is empty when it lets everything through.
/// </summary>
public class ViewFilter
{
    public ViewFilter(Filter filter)
    {
        Filter = filter;
    }

    public Filter Filter { get; }

    public bool Empty => Filter is AnyFilter;

    public bool Apply(Authority authority, ExchangeInfo exchange, IArchiveReader archiveReader)
    {
        return Empty || Filter.Apply(authority, exchange, archiveReader);
    }
}
