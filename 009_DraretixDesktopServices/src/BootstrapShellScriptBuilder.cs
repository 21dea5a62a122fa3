/*
 * Builds shell text that points a terminal at the proxy. It produces a bash script that exports
 * proxy, certificate and custom environment variables, and a one-line command that downloads that
 * script from the proxy. It also adds a rule that serves the script at /bash-script.
 * GetShellScript and ConfigureMockingRule depend on the run options from the injected builder,
 * while GetBootstrapScript uses only the bound connections of the given proxy state.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Draretix.Desktop.Launcher.Utils;
using Draretix.Desktop.Services.Models;
using Draretix.Misc;
using Draretix.Rules.Actions.HighLevelActions;
using Draretix.Rules.Filters;
using Draretix.Rules.Filters.RequestFilters;

namespace Draretix.Desktop.Services;

public class BootstrapShellScriptBuilder
{
    private static readonly Guid BootstrapRuleId = Guid.Parse("5555F1D4-AEA9-4A2C-1111-9AD590C8DF47");
    private readonly HookableApplicationOptionBuilder _optionBuilder;

    public BootstrapShellScriptBuilder(HookableApplicationOptionBuilder optionBuilder)
    {
        _optionBuilder = optionBuilder;
    }

    /// <summary>
    /// Picks an address a terminal can reach: a non-loopback IPv4 address if bound to IPv4 any,
    /// otherwise a non-loopback IPv6 address if bound to IPv6 any, otherwise a specific bound address,
    /// otherwise loopback. Returns null only when nothing is bound.
    /// </summary>
    private static IPAddress? GetCandidateAddress(ProxyState proxyState)
    {
        // IPAddress.Parse throws if a bound address string is not a valid IP literal.
        var boundAddresses = proxyState.BoundConnections
            .Select(s => IPAddress.Parse(s.Address))
            .ToList();

        if (! boundAddresses.Any())
            return null;
        
        // A wildcard binding has no address of its own to hand out, so candidates are taken from
        // the machine's local addresses.
        var localIps = IpUtility.GetAllLocalIps().ToList();

        if (boundAddresses.Any(a => a.Equals(IPAddress.Any))) // IPV4
        {
            var ipV4Address = localIps
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork
                    && !a.Equals(IPAddress.Loopback));

            if (ipV4Address != null)
                return ipV4Address;
        }

        if (boundAddresses.Any(a => a.Equals(IPAddress.IPv6Any))) // IPV6
        {
            var ipV6Address = localIps
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetworkV6
                    && !a.Equals(IPAddress.IPv6Loopback));

            if (ipV6Address != null)
                return ipV6Address;
        }

        // Otherwise, return a specific bound address if there is one
        var specificAddress = boundAddresses
            .FirstOrDefault(a => !a.Equals(IPAddress.Any) && !a.Equals(IPAddress.IPv6Any));

        if (specificAddress != null)
            return specificAddress;

        // Worse case scenario, return loopback
        return IPAddress.Loopback;
    }

    public string GetBootstrapScript(ProxyState proxyState)
    {
        var candidateAddress = GetCandidateAddress(proxyState);

        // The port comes from the first bound connection, whichever binding supplied the address.
        // A port of 0 is treated as unbound.
        var candidatePort = proxyState.BoundConnections.FirstOrDefault()?.Port ?? 0;

        if (candidateAddress == null || candidatePort == 0)
        {
            return "# Unable to solve any endpoint, the proxy is not bound to any address.";
        }

        var isIpV6 = candidateAddress.AddressFamily == AddressFamily.InterNetworkV6;

        // IPv6 literals need brackets in a URL so the colon before the port is unambiguous, e.g.
        // fe80::1 becomes [fe80::1].
        var address = isIpV6
            ? "[" + candidateAddress + "]" 
            : candidateAddress.ToString();

        // Sourcing the script fetched by curl runs it in the current shell, so its exports persist
        // there. The path matches the one ConfigureMockingRule serves.
        var bashCmd = $"source /dev/stdin <<< \"$(curl -sL http://{address}:{candidatePort}/bash-script)\";";

        return bashCmd;
    }

    public async Task<string?> GetShellScript()
    {
        var runOptions = await _optionBuilder.GetRunOptions();

        // Null run options mean there is nothing to build, and ConfigureMockingRule then adds no
        // rule.
        if (runOptions == null)
            return null;

        var certificateDeployer = new ShellCertificateDeployer(runOptions.Certificate);

        var envVariableGenerator = new ShellEnvironmentVariableLoader(certificateDeployer);

        // Certificate variables are produced before the proxy variables but are written after them
        // in the script.
        var certStore = envVariableGenerator.AddCertificateVariables();
        var proxyStore = envVariableGenerator.AddProxyVariables(runOptions.Address.ToString(), runOptions.Port);

        var sb = new StringBuilder();

        sb.Append("#!/bin/bash\n");
        sb.Append("\n");

        sb.Append("# Run this script in an active shell to be redirected to Draretix.\n");
        sb.Append("\n");
        sb.Append("\n");

        foreach (var (name, value) in proxyStore)
        {
            sb.AppendLine($"export {name}=\"{value}\"\n");
        }

        sb.Append("\n");

        foreach (var (name, value) in certStore)
        {
            sb.Append($"export {name}=\"{value}\"\n");
        }


        // Custom variables come last, so a name repeated here overrides the earlier export when
        // the script runs.
        if (runOptions.CustomEnvironmentVariables is { Count: > 0 })
        {
            sb.Append("\n");
            sb.Append("# Custom environment variables\n");

            foreach (var (name, value) in runOptions.CustomEnvironmentVariables)
            {
                sb.Append($"export {name}=\"{value}\"\n");
            }
        }

        return sb.ToString();
    }

    public async Task ConfigureMockingRule(DraretixSetting draretixSetting)
    {
        var script = await GetShellScript();

        if (script == null) // The proxy is not active
            return;

        // Requests passing both IsSelfFilter and PathFilter("/bash-script") get a 200 text/plain
        // reply. The reply holds the script text built during this call, not one regenerated per
        // request.
        draretixSetting.ConfigureRule()
            .When(new FilterCollection(new IsSelfFilter(), new PathFilter("/bash-script")))
            .ReplyText(
                script,
                200,
                "text/plain"
            );
    }
}
