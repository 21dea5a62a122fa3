/*
 * Builds a status snapshot of the desktop session for MCP clients. It combines the exchange
 * query's trunk state with one value from each injected state stream. GetStatus awaits each source
 * in turn and derives a hint for the two blocked situations. It then maps everything into a
 * SessionStatus and turns the TLS mode enum into readable text.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Draretix.Desktop.Mcp.Models;
using Draretix.Desktop.Mcp.Query;
using Draretix.Desktop.Services;
using Draretix.Desktop.Services.Models;
using ModelContextProtocol.Server;

namespace Draretix.Desktop.Mcp.Tools;

[McpServerToolType]
public sealed class SessionTools
{
    [McpServerTool(
        Name = "draretix_get_status",
        Title = "Get Draretix session status",
        ReadOnly = true,
        Idempotent = true),
     Description(
         "Current state of Draretix Desktop: whether the proxy is bound and set as system proxy (capture on), " +
         "TLS decryption and raw packet capture modes, the open capture file, exchange/connection/error counts, " +
         "whether the human has a view filter active in the UI, the highest exchange id (after_id for " +
         "draretix_wait_for_exchanges), and which MCP tool tiers are unlocked. Call this first.")]
    public static async Task<SessionStatus> GetStatus(
        ExchangeQuery query,
        McpAccess access,
        IObservable<ProxyState> proxyStateObservable,
        IObservable<SystemProxyState> systemProxyStateObservable,
        IObservable<FileState> fileStateObservable,
        IObservable<FilteredExchangeState> filteredExchangeStateObservable,
        IObservable<System.Collections.Generic.List<Draretix.Rules.Rule>> activeRulesObservable)
    {
        // Counts come from the query trunk. Each FirstAsync waits for the first value its stream
        // delivers to this subscription. The sources are read one after another, not as a single
        // atomic snapshot.
        var trunk = await query.GetTrunkState();
        var proxyState = await proxyStateObservable.FirstAsync();
        var systemProxyState = await systemProxyStateObservable.FirstAsync();
        var fileState = await fileStateObservable.FirstAsync();
        var filteredExchangeState = await filteredExchangeStateObservable.FirstAsync();
        var activeRules = await activeRulesObservable.FirstAsync();

        // A bind failure takes precedence, so the empty-session hint is only considered when
        // OnError is false. That hint needs the system proxy off and zero exchanges. Every other
        // case leaves Hint null.
        var hint = proxyState.OnError
            ? "The proxy failed to bind. Ask the user to check the port in Settings or click Reload in the app."
            : !systemProxyState.On && trunk.Exchanges.Count == 0
                ? "Capture is off and the session is empty. Use draretix_capture_start (control tier) or ask the user to press Capture."
                : null;

        // ProxyRunning needs no error and at least one bound endpoint. A null RunSettings leaves
        // SslDecryption and RawPacketCapture null, and an unlisted SslConfig also gives a null
        // SslDecryption. A null filtered state means no UI filter is active, which makes
        // UiVisibleExchangeCount null. A missing version variable yields an empty string.
        return new SessionStatus
        {
            DraretixVersion      = Environment.GetEnvironmentVariable("DraretixDesktopVersion") ?? "",
            ProxyRunning       = !proxyState.OnError && proxyState.BoundConnections.Count > 0,
            ProxyError         = proxyState.OnError ? proxyState.Message : null,
            ProxyEndpoints     = proxyState.BoundConnections.Select(b => $"{b.Address}:{b.Port}").ToList(),
            CaptureOn          = systemProxyState.On,
            SslDecryption      = proxyState.RunSettings?.SslConfig switch
            {
                SslConfig.NoSsl   => "off",
                SslConfig.OsDefault => "on (OS TLS stack)",
                SslConfig.BouncyCastle => "on (BouncyCastle, key logging capable)",
                _ => null
            },
            RawPacketCapture   = proxyState.RunSettings?.FriendlyRawCaptureMode,
            OpenFile           = fileState.MappedFileFullPath,
            Unsaved            = fileState.Unsaved,
            ExchangeCount      = trunk.Exchanges.Count,
            MaxExchangeId      = trunk.MaxExchangeId,
            ConnectionCount    = trunk.Connections.Count,
            ErrorCount         = trunk.ErrorCount,
            UiFilterActive     = filteredExchangeState is not null,
            UiVisibleExchangeCount = filteredExchangeState?.Exchanges.Count,
            ActiveRuleCount    = activeRules.Count,
            ControlToolsEnabled = access.ControlAllowed,
            Hint               = hint
        };
    }
}
