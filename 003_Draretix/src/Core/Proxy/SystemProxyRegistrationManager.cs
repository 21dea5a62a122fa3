namespace Draretix.Core.Proxy;

/// <summary>
/// The system proxy as the operating system has it configured.
/// </summary>
public record SystemProxySetting(bool Enabled, string BoundHost, int ListenPort);

/// <summary>
/// Reads the system proxy registration. This build registers nothing, so the setting read is the
/// environment's: HTTPS_PROXY / HTTP_PROXY (Linux, macOS shells) when set, otherwise disabled.
/// </summary>
public class SystemProxyRegistrationManager
{
    public Task<SystemProxySetting> GetSystemProxySetting()
    {
        var value = Environment.GetEnvironmentVariable("HTTPS_PROXY")
                    ?? Environment.GetEnvironmentVariable("https_proxy")
                    ?? Environment.GetEnvironmentVariable("HTTP_PROXY")
                    ?? Environment.GetEnvironmentVariable("http_proxy");

        if (value != null && Uri.TryCreate(value.Contains("://") ? value : "http://" + value, UriKind.Absolute, out var uri))
            return Task.FromResult(new SystemProxySetting(true, uri.Host.Trim('[', ']'), uri.Port));

        return Task.FromResult(new SystemProxySetting(false, "", 0));
    }
}
