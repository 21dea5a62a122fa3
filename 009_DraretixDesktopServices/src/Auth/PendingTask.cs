/*
 * Bundles a key string with its string task and cancellation source; disposing releases only the
 * source.
 */
namespace Draretix.Desktop.Services.Auth;

public record PendingTask(string EphemeralKey, Task<string> Task, CancellationTokenSource Source) : IDisposable
{
    public void Dispose()
    {
        Source.Dispose();
    }
}
