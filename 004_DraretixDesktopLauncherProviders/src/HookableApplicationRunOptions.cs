using System.Net;

namespace Draretix.Desktop.Launcher;

/// <summary>
/// What a started application is pointed at: the proxy address and port, and the CA certificate
/// (PEM bytes) it must trust.
/// </summary>
public class HookableApplicationRunOptions
{
    public HookableApplicationRunOptions(byte[] certificate, IPAddress address, int port)
    {
        Certificate = certificate;
        Address = address;
        Port = port;
    }

    public byte[] Certificate { get; }

    public IPAddress Address { get; }

    public int Port { get; }

    public string? StartUrl { get; init; }

    public Dictionary<string, string>? CustomEnvironmentVariables { get; init; }
}
