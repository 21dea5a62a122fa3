namespace Draretix.Utils.Curl;

public class CurlProxyConfiguration : IRunningProxyConfiguration
{
    public CurlProxyConfiguration(string host, int port)
    {
        Host = host;
        Port = port;
    }

    public string Host { get; }

    public int Port { get; }
}
