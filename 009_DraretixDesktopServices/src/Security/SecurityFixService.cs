/*
 * Turns a security check's suggested fix into stored, enabled proxy rules. Propose finds the check
 * in the catalog by id, ignoring case, and asks it for a proposal only when it implements
 * IFixProposer. TryFixAsync holds a one-slot gate while it reads every stored rule, adds the
 * proposal's rules that are missing by name and turns on the ones that exist but are off. It
 * writes the list back and reselects the active rules only when something changed and the request
 * is not a preview. The result carries the proposal's summary, its rule names and whether nothing
 * needed changing.
 */
using Draretix.Desktop.Services.Rules;
using Draretix.SecurityAnalysis;

namespace Draretix.Desktop.Services.Security;

/// <summary>What to fix, and on which host.</summary>
public class SecurityFixRequest
{
    /// <summary>Id of the check whose fix is wanted.</summary>
    public string CheckId { get; set; } = string.Empty;

    /// <summary>Server the fix is for.</summary>
    public string Host { get; set; } = string.Empty;

    /// <summary>Finding key passed to the check, when it needs one.</summary>
    public string? Key { get; set; }

    /// <summary>Only say what would happen, without writing anything.</summary>
    public bool Preview { get; set; }
}

/// <summary>What a fix has done, or would do on the preview.</summary>
public class SecurityFixResult
{
    public SecurityFixResult(string summary, List<string> ruleNames, bool alreadyActive)
    {
        Summary       = summary;
        RuleNames     = ruleNames;
        AlreadyActive = alreadyActive;
    }

    public string Summary { get; }

    /// <summary>The rules involved, enabled ones included.</summary>
    public List<string> RuleNames { get; }

    /// <summary>True when the rules were already on, so nothing changed.</summary>
    public bool AlreadyActive { get; }
}

/// <summary>
/// Applies a check's suggested fix as rules: the check proposes the
/// rules, this writes them.
/// </summary>
public sealed class SecurityFixService
{
    private readonly IRuleStorage     _ruleStorage;
    private readonly ActiveRuleManager _activeRuleManager;
    /// <summary>
    /// One TryFixAsync at a time runs the read, change and write of the rule list, so two fixes
    /// cannot both start from the same list and have the second write drop the first one's rules.
    /// </summary>
    private readonly SemaphoreSlim     _gate = new(1, 1);

    public SecurityFixService(IRuleStorage ruleStorage, ActiveRuleManager activeRuleManager)
    {
        _ruleStorage       = ruleStorage;
        _activeRuleManager = activeRuleManager;
    }

    /// <summary>The fix the check offers for this host, read from it.</summary>
    public static SecurityFixProposal? Propose(string checkId, string host, string? key)
    {
        // Returns null when no check has the id or the check cannot propose a fix. The host is
        // trimmed and an empty key becomes null before the check sees them.
        var check = SecurityCheckCatalog.All.FirstOrDefault(c =>
            c.Descriptor.Id.Equals(checkId, StringComparison.OrdinalIgnoreCase));

        return (check as IFixProposer)?.ProposeFix(host.Trim(), string.IsNullOrEmpty(key) ? null : key);
    }

    /// <summary>Adds the fix's rules, turning them on when they only existed and were off.</summary>
    public async Task<SecurityFixResult> TryFixAsync(SecurityFixRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.CheckId) || string.IsNullOrWhiteSpace(request.Host))
            throw new DesktopException("Trying a fix needs a check and a host.");

        var proposal = Propose(request.CheckId, request.Host, request.Key)
                     ?? throw new DesktopException($"{request.CheckId} has no fix that a rule can apply: it has to be changed on the server.");

        await _gate.WaitAsync().ConfigureAwait(false);

        try
        {
            var containers = await _ruleStorage.ReadRules().ConfigureAwait(false);
            var changed    = false;

            foreach (var rule in proposal.Rules)
            {
                // Names are compared ordinally, so a stored rule whose name differs only in case
                // counts as missing and the proposed rule is added beside it.
                var index = containers.FindIndex(c => string.Equals(c.Rule.Name, rule.Name, StringComparison.Ordinal));

                if (index < 0)
                {
                    containers.Add(new RuleContainer(rule, true));
                    changed = true;
                }
                else if (!containers[index].Enabled)
                {
                    // Keeps the stored rule rather than the proposed one and only sets Enabled, so
                    // the stored rule's own settings are kept.
                    containers[index] = new RuleContainer(containers[index].Rule, true);
                    changed = true;
                }
            }

            // On a preview the list is changed only in memory and then dropped, so the result
            // still reports the would-be change with AlreadyActive false.
            if (changed && !request.Preview)
            {
                await _ruleStorage.Update(containers).ConfigureAwait(false);

                // The selection is rebuilt from every enabled rule, not just this fix's rules.
                _activeRuleManager.SetCurrentSelection(containers
                    .Where(c => c.Enabled)
                    .Select(c => c.Rule.Identifier), true);
            }

            // A rule without a name is listed as an empty string.
            return new SecurityFixResult(proposal.Summary, proposal.Rules.Select(r => r.Name ?? string.Empty).ToList(), !changed);
        }
        finally
        {
            _gate.Release();
        }
    }
}
