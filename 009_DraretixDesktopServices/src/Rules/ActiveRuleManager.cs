using System.Reactive.Subjects;
using Draretix.Rules;

namespace Draretix.Desktop.Services.Rules;

/// <summary>
/// Keeps the ids of the active rules and publishes the active rules, read from the storage, in
/// storage order. New subscribers get the current list at once.
/// </summary>
public class ActiveRuleManager : ObservableProvider<List<Rule>>
{
    private readonly IRuleStorage _ruleStorage;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private HashSet<Guid> _selection = new();

    public ActiveRuleManager(IRuleStorage ruleStorage)
    {
        _ruleStorage = ruleStorage;

        // The rules enabled in the storage are the first selection.
        var containers = ruleStorage.ReadRules().GetAwaiter().GetResult();
        _selection = containers.Where(c => c.Enabled).Select(c => c.Rule.Identifier).ToHashSet();
        Subject = new BehaviorSubject<List<Rule>>(containers.Where(c => c.Enabled).Select(c => c.Rule).ToList());
    }

    protected override BehaviorSubject<List<Rule>> Subject { get; }

    public IReadOnlyCollection<Guid> CurrentSelection => _selection;

    /// <summary>
    /// Sets the active rules and publishes them as read from the storage. noReloadRequest: the
    /// callers have written the storage themselves, so no rule-list reload is asked of the UI (this
    /// backend has no such request to send).
    /// </summary>
    public void SetCurrentSelection(IEnumerable<Guid> ruleIds, bool noReloadRequest)
    {
        var selection = ruleIds.ToHashSet();

        _gate.Wait();
        try {
            _selection = selection;

            var containers = _ruleStorage.ReadRules().GetAwaiter().GetResult();

            Subject.OnNext(containers.Where(c => selection.Contains(c.Rule.Identifier)).Select(c => c.Rule).ToList());
        }
        finally {
            _gate.Release();
        }
    }
}
