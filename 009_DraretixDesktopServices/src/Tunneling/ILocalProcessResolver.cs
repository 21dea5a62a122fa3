/*
 * Contract for finding which local process owns a given network endpoint.
 */
using System.Net;
using Draretix.Utils.ProcessTracking;

namespace Draretix.Desktop.Services.Tunneling;

public interface ILocalProcessResolver
{
    ProcessInfo Resolve(IPEndPoint endpoint);
}
