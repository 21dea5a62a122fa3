/*
 * Gathers the installed applications from a fixed set of providers and maps a provider id back to
 * its provider, so a chosen application can be started by the provider that found it.
 */
using Draretix.Desktop.Launcher.Providers;
using Draretix.Desktop.Launcher.Providers.Implementation;

namespace Draretix.Desktop.Launcher;

public class HookableApplicationManager
{
    /// <summary>
    /// The order here is the order ReadApplications returns applications in, and GetProvider
    /// returns the first provider whose Id matches.
    /// </summary>
    private readonly IReadOnlyList<HookableApplicationProvider> _providers = new HookableApplicationProvider[] {
        new BraveApplicationProvider(),
        new GoogleChromeApplicationProvider(),
        new MsEdgeApplicationProvider(),
        new OperaApplicationProvider(),
        new FirefoxApplicationProvider(),
        new GnomeTerminalApplicationProvider(),
        new KonsoleTerminalApplicationProvider(),
        new PtyxisTerminalApplicationProvider(),
        new TerminatorTerminalApplicationProvider(),
        new WindowsBashApplicationProvider(),
        new WindowsCmdApplicationProvider(),
    };

    /// <summary>
    /// The applications every provider finds on this machine, in provider order.
    /// </summary>
    public async Task<IEnumerable<HookableApplication>> ReadApplications()
    {
        // All providers are read concurrently; WhenAll keeps the results in provider order, and a
        // provider that throws makes the whole call throw.
        var applications = await Task.WhenAll(_providers.Select(p => p.ReadApplications()));

        return applications.SelectMany(a => a).ToList();
    }

    /// <summary>
    /// Throws InvalidOperationException when no provider has this id.
    /// </summary>
    public HookableApplicationProvider GetProvider(string providerId)
    {
        return _providers.First(p => p.Id == providerId);
    }
}
