using System.Net;

namespace Draretix.Clients
{
    /// <summary>
    /// Resolves the host names of the upstream connections made by the proxy.
    /// </summary>
    public interface IDnsSolver
    {
        Task<IPAddress> SolveDns(string hostName);
    }
}
