/*
 * Checks whether the operating system's proxy setting points at a given listening end point. A
 * wildcard bind address is first mapped to its loopback equivalent. The setting must then be
 * enabled, use the same port and name the same host. The host is compared as an address when it
 * parses, and otherwise as case-insensitive text.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Draretix.Core;
using Draretix.Core.Proxy;

namespace Draretix.Desktop.Services
{
    internal static class SystemProxyRegistrationManagerExtensions
    {
        public static async Task<bool> IsRegisteredOn(this SystemProxyRegistrationManager manager, IPEndPoint endPoint)
        {
            var setting = await manager.GetSystemProxySetting().ConfigureAwait(false);

            var connectableAddress = GetConnectableIpAddr(endPoint.Address);

            return MatchesEndPoint(setting, new IPEndPoint(connectableAddress, endPoint.Port));
        }

        /// <summary>
        /// A descending sort on the loopback test puts the true entries first. First throws on an
        /// empty sequence.
        /// </summary>
        public static Task<bool> IsRegisteredOn(this SystemProxyRegistrationManager manager,
            System.Collections.Generic.IEnumerable<IPEndPoint> endPoints)
        {
            // prefer a loopback end point, otherwise take the first one
            return manager.IsRegisteredOn(endPoints
                .OrderByDescending(t => Equals(t.Address, IPAddress.Loopback) || t.Address.Equals(IPAddress.IPv6Loopback))
                .First());
        }

        private static IPAddress GetConnectableIpAddr(IPAddress? address)
        {
            if (address!.Equals(IPAddress.Any))
                return IPAddress.Loopback;

            if (address.Equals(IPAddress.IPv6Any))
                return IPAddress.IPv6Loopback;

            return address;
        }

        private static bool MatchesEndPoint(SystemProxySetting setting, IPEndPoint endPoint)
        {
            if (!setting.Enabled)
                return false;

            if (setting.ListenPort != endPoint.Port)
                return false;

            if (IPAddress.TryParse(setting.BoundHost, out var settingAddress))
                return settingAddress.Equals(endPoint.Address);

            return string.Equals(setting.BoundHost, endPoint.Address.ToString(),
                StringComparison.OrdinalIgnoreCase);
        }
    }
}
