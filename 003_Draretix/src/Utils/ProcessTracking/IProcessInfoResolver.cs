using System.Net;

namespace Draretix.Utils.ProcessTracking;

/// <summary>
/// What is known of a connection when its process is looked up.
/// </summary>
public class ProcessResolutionContext
{
    public ProcessResolutionContext(IPEndPoint remoteEndPoint)
    {
        RemoteEndPoint = remoteEndPoint;
    }

    /// <summary>
    /// The client side of the connection as the proxy sees it.
    /// </summary>
    public IPEndPoint RemoteEndPoint { get; }
}

/// <summary>
/// Finds the local process that opened a connection to the proxy; null when unknown.
/// </summary>
public interface IProcessInfoResolver
{
    ValueTask<ProcessInfo?> ResolveAsync(ProcessResolutionContext context, CancellationToken token);
}
