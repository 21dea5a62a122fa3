/*
 * Builds and runs the desktop backend host. It registers the session, security, launcher, identity
 * and MCP services, adds an MCP server whose tool calls and sessions are recorded in McpActivity,
 * puts an access and token gate in front of /mcp, then starts the proxy and publishes its state.
 * The two replay subjects are created before Build and registered as singletons, so services
 * resolved later read the state the code pushes once the proxy runs. The proxy needs resolved
 * services, so it is created after Build, and the host only starts listening at RunAsync.
 */
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Draretix.Clients;
using Draretix.Desktop.Launcher;
using Draretix.Desktop.Mcp;
using Draretix.Desktop.Mcp.Prompts;
using Draretix.Desktop.Mcp.Query;
using Draretix.Desktop.Mcp.Resources;
using Draretix.Desktop.Mcp.Tools;
using Draretix.Desktop.Services;
using Draretix.Desktop.Services.Auth;
using Draretix.Desktop.Services.Auth.Utils;
using Draretix.Desktop.Services.Clipboard;
using Draretix.Desktop.Services.Models;
using Draretix.Desktop.Services.Security;
using Draretix.Desktop.Services.Tunneling;
using Draretix.Desktop.Services.UiSettings;
using Draretix.Desktop.Ui;
using Draretix.Formatters.Metrics;
using Draretix.Rules;
using Draretix.Stubs.ProxyEngine;
using Draretix.Utils.Curl;
using Draretix.Utils.ProcessTracking;
using ModelContextProtocol;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.Protocol;

// The backend: the UI API under api/, MCP at /mcp, and the proxy (stand-in) recording into the open session.
// Started with --urls http://127.0.0.1:<port>; data root in DRARETIX_DESKTOP_DATA.
var builder = WebApplication.CreateBuilder(args);
var services = builder.Services;

// Each subject holds only the latest state and replays it to any later subscriber, so a subscriber
// that arrives after startup still sees whether the proxy is running.
var proxyStates = new ReplaySubject<ProxyState>(1);
var systemProxyStates = new ReplaySubject<SystemProxyState>(1);

// Settings, the session (a fresh working directory under the data root), rules, capture analysis.
services.AddDraretixSession();
services.AddProxylessCapture();
services.AddDraretixSecurity();
services.AddClipboardOperationService();

services.AddSingleton<IObservable<ProxyState>>(proxyStates);
services.AddSingleton<IObservable<SystemProxyState>>(systemProxyStates);
services.AddSingleton<UiSettingHolder>();
services.AddSingleton<DirectoryDeletionProvider>();

services.AddSingleton<HookableApplicationManager>();
services.AddSingleton<HookableApplicationOptionBuilder>();
services.AddSingleton<BootstrapShellScriptBuilder>();

services.AddSingleton<EKeyDicDec>();
services.AddSingleton<EphemeralKeyBuilderService>();
services.AddSingleton<AccountCertificateManager>();
services.AddSingleton<DesktopTokenStorage>();
services.AddSingleton<HttpHelper>();
services.AddSingleton<EphemeralKeyClient>();
services.AddSingleton<EphemeralKeyPoller>();
services.AddSingleton<IdentityManager>();

services.AddSingleton<McpAccess>();
services.AddSingleton<McpActivity>();
services.AddSingleton<ExchangeQuery>();
services.AddSingleton<KnowledgeBase>();
services.AddSingleton<IRunningProxyProvider, RunningProxyProvider>();
services.AddTransient<CurlRequestConverter>();
services.AddSingleton<ExchangeMetricBuilder>();

services.AddControllers(options => options.Filters.Add<DesktopExceptionFilter>());

services.AddMcpServer(options => options.ServerInfo = new Implementation
    {
        Name = "draretix",
        Version = Environment.GetEnvironmentVariable("DraretixDesktopVersion") ?? "0.0.0"
    })
    .WithHttpTransport(options =>
    {
        // Clients of the initialize handshake get a session (recorded with its lifetime), newer ones are served per
        // request (recorded by their calls).
        options.SessionMode = HttpServerSessionMode.StatefulForInitializeClients;
#pragma warning disable MCPEXP002 // RunSessionHandler is experimental
        // RunSession wraps each stateful session so McpActivity gets both a start and an end for
        // it.
        options.RunSessionHandler = RunSession;
#pragma warning restore MCPEXP002
    })
    .WithTools<ExchangeTools>()
    .WithTools<SessionTools>()
    .WithTools<PcapTools>()
    .WithTools<RuleTools>()
    .WithTools<HelpTools>()
    .WithPrompts<DraretixPrompts>()
    .WithResources<DocResources>()
    .WithRequestFilters(filters => filters.AddCallToolFilter(next => async (context, token) =>
    {
        var activity = context.Services!.GetRequiredService<McpActivity>();
        var name = context.Params!.Name;
        var deniedMessage = McpAccess.ControlDeniedMessage(name);

        try
        {
            var result = await next(context, token);
            // A denied call is one whose error result carries exactly the text McpAccess gives for
            // this tool; matching that text keeps other tool errors from being counted as denials.
            var denied = result.IsError == true
                         && result.Content.OfType<TextContentBlock>().Any(c => c.Text == deniedMessage);

            activity.RecordToolCall(context.Server.SessionId, context.Server.ClientInfo, name, denied);
            return result;
        }
        catch (McpException ex)
        {
            // The same denial test for a call that throws; rethrowing leaves the error reporting
            // to the MCP server.
            activity.RecordToolCall(context.Server.SessionId, context.Server.ClientInfo, name, ex.Message == deniedMessage);
            throw;
        }
    }));

var app = builder.Build();

app.Services.InitDraretixSecurity();

// MCP is refused unless access is on (DRARETIX_MCP=1 or the setting), and then needs the token when one is set.
app.UseWhen(context => context.Request.Path.StartsWithSegments("/mcp"), branch => branch.Use(async (context, next) =>
{
    var access = context.RequestServices.GetRequiredService<McpAccess>();

    if (!access.Enabled)
    {
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        await context.Response.WriteAsync("MCP access is off. Enable it in Settings > MCP or start with DRARETIX_MCP=1.");
        return;
    }

    if (access.Token is { } token)
    {
        // The MCP_TOKEN header wins, and the Authorization header is read only when it is absent,
        // so "Authorization: Bearer abc " gives "abc".
        string? presented = context.Request.Headers["MCP_TOKEN"].FirstOrDefault();
        var authorization = context.Request.Headers.Authorization.FirstOrDefault();

        if (presented == null && authorization?.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) == true)
            presented = authorization["Bearer ".Length..].Trim();

        // Exact, case-sensitive comparison; a missing or wrong token gets 401 and the MCP endpoint
        // is never reached.
        if (presented != token)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            await context.Response.WriteAsync("A valid MCP_TOKEN is required.");
            return;
        }
    }

    await next();
}));

app.MapControllers();
app.MapMcp("/mcp");

// The proxy (stand-in) records into the writer of the open session and applies the active rules; the proxyless
// tunnel's process resolver and DNS solver serve its connections.
var settingManager = app.Services.GetRequiredService<DraretixSettingManager>();
var fileStateManager = app.Services.GetRequiredService<FileStateManager>();
var activeRules = new List<Rule>();
// Each emission replaces the list reference; the proxy reads it through a lambda, so every read
// sees the latest rules without the proxy being rebuilt.
using var activeRulesSubscription = app.Services.GetRequiredService<IObservable<List<Rule>>>()
    .Subscribe(rules => activeRules = rules);

var setting = settingManager.Current.StartupSetting;
await app.Services.GetRequiredService<BootstrapShellScriptBuilder>().ConfigureMockingRule(setting);

// Writer and rules are passed as functions, so each use reads the session and rules current at
// that moment rather than those at startup.
await using var proxy = new Proxy(setting, () => fileStateManager.Current.ContentOperation.Writer, () => activeRules,
    app.Services.GetRequiredService<IProcessInfoResolver>(), app.Services.GetRequiredService<IDnsSolver>().SolveDns);

try
{
    var boundEndPoints = proxy.Run();
    proxyStates.OnNext(new ProxyState(setting, boundEndPoints));

    // The first bound endpoint becomes the address offered as system proxy.
    var first = boundEndPoints.First();
    systemProxyStates.OnNext(new SystemProxyState(first.Address.ToString(), first.Port, false));
}
catch (SocketException ex)
{
    // On a socket failure the error message becomes the proxy state and the system proxy state
    // gets an empty address and port 0; the host still starts.
    proxyStates.OnNext(new ProxyState(ex.Message));
    systemProxyStates.OnNext(new SystemProxyState("", 0, false));
}

// Background work: the clipboard watcher and the purge of old capture directories.
await app.Services.GetRequiredService<ClipboardStateWatcher>().Run(app.Lifetime.ApplicationStopping);
app.Services.GetRequiredService<DirectoryDeletionProvider>().RunDeletionLoop(app.Lifetime.ApplicationStopping);

// The listening URLs are known only once the host has started, so discovery is written then and
// deleted on shutdown.
app.Lifetime.ApplicationStarted.Register(() => McpDiscovery.Write(app.Urls));
app.Lifetime.ApplicationStopping.Register(McpDiscovery.Delete);

// Returns at shutdown; the using declarations then dispose the proxy and the rules subscription.
await app.RunAsync();

#pragma warning disable MCPEXP002
// The finally block reports the end of the session even when RunAsync throws or is cancelled.
static async Task RunSession(HttpContext context, ModelContextProtocol.Server.McpServer server, CancellationToken token)
{
    var activity = context.RequestServices.GetRequiredService<McpActivity>();
    activity.SessionStarted(server.SessionId);

    try
    {
        await server.RunAsync(token);
    }
    finally
    {
        activity.SessionEnded(server.SessionId);
    }
}
#pragma warning restore MCPEXP002
