/*
 * Wraps a Filter for the toolbar, copying its ShortName and using its FriendlyName as the
 * description.
 */
using Draretix.Rules.Filters;

namespace Draretix.Desktop.Services.Models;

public class ToolBarFilter
{
    public ToolBarFilter(Filter filter)
    {
        ShortName = filter.ShortName;
        Filter = filter;
        Description = filter.FriendlyName;
    }
    public string? ShortName { get; }
    public Filter Filter { get; }
    public string? Description { get; }
};
