namespace Draretix.Utils.Curl;

/// <summary>
/// Endpoint of a running proxy, as used by the curl export (-x host:port).
/// </summary>
public interface IRunningProxyConfiguration
{
    string Host { get; }

    int Port { get; }
}
