namespace Draretix.Desktop.Launcher;

public abstract class HookableApplicationProvider
{
    /// <summary>
    /// Stored in each HookableApplication's ProviderId, so the application can be sent back to
    /// this provider.
    /// </summary>
    public virtual string Id => GetType().Name;

    public abstract Task<IReadOnlyCollection<HookableApplication>> ReadApplications();

    public abstract Task<HookableApplicationExecutionResult> Execute(
        HookableApplication application, HookableApplicationRunOptions options);
}
