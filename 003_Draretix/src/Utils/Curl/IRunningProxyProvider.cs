namespace Draretix.Utils.Curl;

/// <summary>
/// Gives the endpoint of the proxy that is currently listening, so that exported curl commands can route through it.
/// </summary>
public interface IRunningProxyProvider
{
    Task<IRunningProxyConfiguration> GetConfiguration();
}
