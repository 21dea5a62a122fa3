/*
 * An address and port pair, with the address kept as text; the constructor overwrites the property
 * initializers.
 */
namespace Draretix.Desktop.Services.Models;

public class ProxyEndPoint
{
    public ProxyEndPoint(string address, int port)
    {
        Address = address;
        Port = port;
    }
    public string Address { get; set; } = null!;
    public int Port { get; set; } = 0;
}
