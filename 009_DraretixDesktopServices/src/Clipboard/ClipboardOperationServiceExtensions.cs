/*
 * Registers the clipboard services. Both backends are keyed singletons, and the factory, core
 * manager, aggregator and watcher are plain singletons. Unkeyed IClipboardOperation requests
 * resolve through the factory.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Draretix.Desktop.Services.Clipboard;

public static class ClipboardOperationServiceExtensions
{
    public static IServiceCollection AddClipboardOperationService(this IServiceCollection services)
    {
        services.AddKeyedSingleton<IClipboardOperation, InFileClipboardOperation>("in-file");
        services.AddKeyedSingleton<IClipboardOperation, TextCopyClipboardOperation>("native");

        services.AddSingleton<ClipboardOperationFactory>();
        // The watcher polls through the aggregator, which copies and pastes with the core manager.
        services.AddSingleton<Draretix.Clipboard.ClipboardManager>();
        services.AddSingleton<ClipboardAggregator>();
        services.AddSingleton<ClipboardStateWatcher>();

        // Although this is registered as transient, each resolve returns the factory's cached
        // instance, so the backend chosen when the singleton factory was first built applies
        // everywhere.
        services.AddTransient<IClipboardOperation>(s => s.GetRequiredService<ClipboardOperationFactory>().Current());

        return services;
    }
}
