namespace Draretix.Core.Breakpoints;

/// <summary>
/// The exchanges currently held by a breakpoint, by id.
/// </summary>
public class BreakPointState
{
    public BreakPointState(IReadOnlyCollection<int> pendingExchangeIds)
    {
        PendingExchangeIds = pendingExchangeIds;
    }

    public static BreakPointState Empty { get; } = new(Array.Empty<int>());

    public IReadOnlyCollection<int> PendingExchangeIds { get; }
}
