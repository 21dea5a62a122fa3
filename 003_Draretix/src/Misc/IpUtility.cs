/*
 * Lists the machine's own IP addresses, and falls back to the loopback pair when the network
 * interfaces cannot be enumerated.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace Draretix.Misc
{
    public static class IpUtility
    {
        /// <summary>
        /// The unicast addresses of the network interfaces that are up, loopback included.
        /// </summary>
        public static IEnumerable<IPAddress> GetAllLocalIps()
        {
            NetworkInterface[] interfaces;

            try {
                interfaces = NetworkInterface.GetAllNetworkInterfaces();
            }
            catch (NetworkInformationException) {
                // When enumeration throws, callers still get IPv4 and IPv6 loopback instead of an
                // empty list.
                return new[] { IPAddress.Loopback, IPAddress.IPv6Loopback };
            }

            // A loopback interface is kept even when it is not reported Up. Distinct drops an
            // address listed by several interfaces.
            return interfaces
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                            || n.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .Distinct()
                .ToList();
        }
    }
}
