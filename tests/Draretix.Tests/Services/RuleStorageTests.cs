/*
 * Saves one enabled and one disabled rule through the storage registered in the container, then
 * reads the same file back with a fresh LocalRuleStorage to check that identifiers and enabled
 * flags survive in order. It then hands the enabled identifiers to ActiveRuleManager and checks
 * that the active-rule observable yields only the kept rule.
 */
using System.Reactive.Linq;
using Draretix.Desktop.Services;
using Draretix.Desktop.Services.Rules;
using Draretix.Rules;
using Draretix.Rules.Actions;
using Draretix.Rules.Filters;
using Draretix.Rules.Filters.RequestFilters;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Draretix.Tests.Services;

public class RuleStorageTests
{
    [Fact]
    public async Task Stored_rules_keep_their_ids_and_only_selected_ones_are_active()
    {
        var storagePath = Path.Combine(Path.GetTempPath(), "draretix-rules-" + Guid.NewGuid().ToString("N") + ".json");
        // Each run gets its own Guid-named session folder, as it also gets its own rules file.
        var services = new ServiceCollection().AddDraretixSession(Path.Combine(Path.GetTempPath(), "draretix-session-" + Guid.NewGuid().ToString("N")));
        // The storage under test, on its own file instead of the data root's.
        services.AddSingleton<IRuleStorage>(s => new LocalRuleStorage(s.GetRequiredService<RuleConfigParser>(), storagePath));
        using var provider = services.BuildServiceProvider();

        var kept = new Rule(new AddResponseHeaderAction("x-test", "1"), new HostFilter("example.test", StringSelectorOperation.Exact));
        var disabled = new Rule(new AddResponseHeaderAction("x-other", "2"), AnyFilter.Default);
        var storage = provider.GetRequiredService<IRuleStorage>();

        await storage.Update(new List<RuleContainer> { new(kept, true), new(disabled, false) });

        // This instance comes from outside the provider and shares only the path, so what it
        // returns must have come from the file.
        var reloaded = await new LocalRuleStorage(new RuleConfigParser(), storagePath).ReadRules();
        Assert.Equal(new[] { kept.Identifier, disabled.Identifier }, reloaded.Select(c => c.Rule.Identifier));
        Assert.Equal(new[] { true, false }, reloaded.Select(c => c.Enabled));

        var activeRules = provider.GetRequiredService<ActiveRuleManager>();
        activeRules.SetCurrentSelection(reloaded.Where(c => c.Enabled).Select(c => c.Rule.Identifier), noReloadRequest: true);

        // FirstAsync takes the first list the observable yields, which must already reflect the
        // selection made just above.
        var active = await provider.GetRequiredService<IObservable<List<Rule>>>().FirstAsync();
        Assert.Equal(kept.Identifier, Assert.Single(active).Identifier);
        Assert.IsType<AddResponseHeaderAction>(active[0].Action);
    }
}
