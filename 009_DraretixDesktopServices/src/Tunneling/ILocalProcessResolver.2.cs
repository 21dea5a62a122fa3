using System.Net;
using Draretix.Utils.ProcessTracking;

namespace Draretix.Desktop.Services.Tunneling;

/// <summary>
/// A resolver that maps a TCP local endpoint to the process owning it.
/// </summary>
public interface ILocalProcessResolver
{
    /// <summary>
    /// Resolve the owning process for a TCP endpoint.
    /// Returns <see cref="ProcessInfo.None"/> when it cannot be determined.
    /// </summary>
    ProcessInfo Resolve(IPEndPoint endpoint);
}
