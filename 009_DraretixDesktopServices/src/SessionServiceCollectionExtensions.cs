using System.Reactive.Linq;
using Draretix.Desktop.Services.Models;
using Draretix.Desktop.Services.Pcap.Analysis;
using Draretix.Desktop.Services.Rules;
using Draretix.Readers;
using Draretix.Rules;
using Microsoft.Extensions.DependencyInjection;

namespace Draretix.Desktop.Services;

public static class SessionServiceCollectionExtensions
{
    /// <summary>
    /// Registers the settings, the open session (its working directory, index and update streams),
    /// the rules and the capture analysis as singletons, with the observables their users inject.
    /// </summary>
    public static IServiceCollection AddDraretixSession(this IServiceCollection services, string? workingDirectory = null)
    {
        services.AddSingleton<DraretixSettingManager>();
        services.AddSingleton(s => s.GetRequiredService<DraretixSettingManager>().ProvidedObservable);

        services.AddSingleton<FileContentUpdateManager>();
        services.AddSingleton(s => new FileStateManager(s.GetRequiredService<FileContentUpdateManager>(), workingDirectory));
        // Also serves IObservable<FileState?>: nullable annotations are the same runtime type.
        services.AddSingleton(s => s.GetRequiredService<FileStateManager>().ProvidedObservable);
        services.AddSingleton<IObservable<FileContentOperationManager?>>(s =>
            s.GetRequiredService<IObservable<FileState>>().Select(f => f.ContentOperation));
        services.AddSingleton<IObservable<TrunkState>>(s =>
            s.GetRequiredService<IObservable<FileState>>().Select(f => f.ContentOperation.Observable).Switch());
        // Each subscriber gets a reader on the working directory of the current state.
        services.AddSingleton<IObservable<IArchiveReader>>(s =>
            s.GetRequiredService<IObservable<FileState>>()
                .Select(f => (IArchiveReader)new DirectoryArchiveReader(f.WorkingDirectory, true)));

        services.AddSingleton<FileStatisticProvider>();
        services.AddSingleton<ForwardMessageManager>();

        services.AddSingleton<ActiveViewFilterManager>();
        services.AddSingleton(s => s.GetRequiredService<ActiveViewFilterManager>().ProvidedObservable);
        services.AddSingleton<FilteredExchangeManager>();
        services.AddSingleton(s => s.GetRequiredService<FilteredExchangeManager>().ProvidedObservable);

        services.AddSingleton<RuleConfigParser>();
        services.AddSingleton<IRuleStorage, LocalRuleStorage>();
        services.AddSingleton<ActiveRuleManager>();
        services.AddSingleton(s => s.GetRequiredService<ActiveRuleManager>().ProvidedObservable);
        services.AddSingleton<ActionTemplateManager>();

        services.AddSingleton<PcapAnalysisService>();
        services.AddSingleton<CaptureConnectionResolver>();

        return services;
    }
}
