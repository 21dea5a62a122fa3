/*
 * Gives curl a proxy configuration aimed at the IPv4 loopback address. The port comes from the
 * first bound connection in the first proxy state the observable emits.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Draretix.Desktop.Services.Models;
using Draretix.Utils;
using Draretix.Utils.Curl;

namespace Draretix.Desktop.Services
{
    public class RunningProxyProvider : IRunningProxyProvider
    {
        private readonly IObservable<ProxyState> _proxyStateProvider;

        public RunningProxyProvider(IObservable<ProxyState> proxyStateProvider)
        {
            _proxyStateProvider = proxyStateProvider;
        }

        public async Task<IRunningProxyConfiguration> GetConfiguration()
        {
            var proxyState = await _proxyStateProvider.FirstAsync();

            // First throws if that state has no bound connections.
            return new CurlProxyConfiguration("127.0.0.1",
                proxyState.BoundConnections.First().Port);
        }
    }
}
