/*
 * Registers the security services as singletons in the dependency-injection container and wires
 * them to the capture streams. The report builder and the deep scanner each get a factory that
 * opens the archive of the current file state on demand. InitDraretixSecurity resolves the
 * services that must be running from startup.
 */
using System.Reactive.Linq;
using Draretix.Desktop.Services.Models;
using Draretix.Readers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Draretix.Desktop.Services.Security;

public static class SecurityServiceCollectionExtensions
{
    public static IServiceCollection AddDraretixSecurity(this IServiceCollection collection)
    {
        // One settings manager is shared by every security service registered here.
        collection.AddSingleton(_ => new SecuritySettingManager());
        collection.AddSingleton<SecurityInsightsService>();
        collection.AddSingleton(services => new SecurityArchiveMutes(
            services.GetRequiredService<SecuritySettingManager>(),
            new ArchiveSecurityProperties(services.GetRequiredService<IObservable<FileState?>>()),
            services.GetRequiredService<ILogger<SecurityArchiveMutes>>()));
        collection.AddSingleton<SecurityFixService>();
        // The finding index listens to exchange and connection updates and sends its messages
        // through the forward message manager.
        collection.AddSingleton(services =>
        {
            var contentUpdateManager = services.GetRequiredService<FileContentUpdateManager>();
            var messageManager = services.GetRequiredService<ForwardMessageManager>();

            return new SecurityFindingIndex(
                services.GetRequiredService<SecuritySettingManager>(),
                contentUpdateManager.ExchangeUpdates,
                contentUpdateManager.ConnectionUpdates,
                services.GetRequiredService<IObservable<FileContentOperationManager?>>(),
                messageManager.Send,
                services.GetRequiredService<ILogger<SecurityFindingIndex>>());
        });
        // The stream of FileContentOperationManager values is accepted as a stream of snapshot
        // sources through observable covariance.
        collection.AddSingleton(services => new SecurityReportBuilder(
            services.GetRequiredService<SecuritySettingManager>(),
            services.GetRequiredService<IObservable<FileContentOperationManager?>>(),
            services.GetRequiredService<ILogger<SecurityReportBuilder>>(),
            services.GetRequiredService<SecurityFindingIndex>(),
            ArchiveReaderFactory(services)));
        collection.AddSingleton(services =>
        {
            var messageManager = services.GetRequiredService<ForwardMessageManager>();

            return new SecurityDeepScanner(
                services.GetRequiredService<SecuritySettingManager>(),
                services.GetRequiredService<SecurityFindingIndex>(),
                services.GetRequiredService<IObservable<FileContentOperationManager?>>(),
                ArchiveReaderFactory(services),
                messageManager.Send,
                services.GetRequiredService<ILogger<SecurityDeepScanner>>());
        });
        return collection;
    }

    /// <summary>
    /// Resolves the file-state stream once. The returned delegate then subscribes anew on every
    /// call, so each build or scan opens a fresh reader for the state current at that moment.
    /// </summary>
    private static Func<Task<IArchiveReader?>> ArchiveReaderFactory(IServiceProvider services)
    {
        var fileStates = services.GetRequiredService<IObservable<FileState?>>();
        return async () =>
        {
            // Awaits the first value delivered to a new subscription, or null if the stream
            // completes without one.
            var fileState = await fileStates.FirstOrDefaultAsync();
            return fileState == null
                ? null
                : new DirectoryArchiveReader(fileState.WorkingDirectory, leaveOpen: true);
        };
    }

    /// <summary>
    /// Singletons are created on first resolution. Resolving these two forces them to be built, and
    /// so to subscribe to their streams, at startup instead of on first use.
    /// </summary>
    public static void InitDraretixSecurity(this IServiceProvider provider)
    {
        provider.GetRequiredService<SecurityFindingIndex>();
        provider.GetRequiredService<SecurityArchiveMutes>();
    }
}
