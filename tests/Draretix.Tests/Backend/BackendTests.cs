/*
 * Starts the backend as a separate process through BackendProcess and checks it over HTTP and MCP.
 * The tests cover the action description and property endpoints, hook listing and a failing
 * launch, the bootstrap one-liner run in bash, the MCP enable setting with its token and activity
 * counters, and the discovery file written while the backend listens. Each test owns its backend
 * through await using, so the process is disposed when the test ends.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using Xunit;

namespace Draretix.Tests.Backend;

public class BackendTests
{
    [Fact]
    public async Task Ui_api_answers_and_the_bootstrap_one_liner_exports_the_proxy()
    {
        await using var backend = await BackendProcess.StartAsync(mcpEnvironment: false);

        // Each kind name must come back as the typeKind inside description.action. An unknown kind
        // gets 404 rather than an empty description.
        foreach (var kind in new[] { "MockedResponseAction", "AddRequestHeaderAction", "DelayAction" })
            Assert.Equal(kind, (await backend.GetJson($"api/action/description/{kind}"))["description"]!["action"]!["typeKind"]!.GetValue<string>());
        Assert.Equal(HttpStatusCode.NotFound, (await backend.Http.GetAsync("api/action/description/NoSuchAction")).StatusCode);

        var mocked = await backend.GetJson("api/action/properties/mocked-response");
        // The body types offered for a mocked response must not include the Unknown value.
        Assert.DoesNotContain("Unknown", mocked["loadingBodyTypes"]!.AsArray().Select(t => t!.GetValue<string>()));
        // The scopes offered for set-variable are read as strings so that two internal values can
        // be checked as absent.
        var scopes = (await backend.GetJson("api/action/properties/set-variable"))["scopes"]!.AsArray().Select(s => s!.GetValue<string>()).ToList();
        Assert.DoesNotContain("CopySibling", scopes);
        Assert.DoesNotContain("OutOfScope", scopes);
        Assert.NotEmpty((await backend.GetJson("api/action/properties/user-agent")).AsArray());
        Assert.NotEmpty((await backend.GetJson("api/action/properties/impersonate-profiles")).AsArray());
        // The DNS-over-HTTPS configuration list must hold exactly two entries.
        Assert.Equal(2, (await backend.GetJson("api/action/properties/dns-over-https-config")).AsArray().Count);

        // AsArray throws when the node is not a JSON array, so this checks the shape of the hook
        // list, not just that it answered.
        Assert.NotNull((await backend.GetJson("api/hook")).AsArray());

        // A failing launch comes back as a DesktopException answer carrying its message.
        var launch = await backend.Http.PostAsJsonAsync("api/hook", new
        {
            name = "Terminal", path = "/nonexistent/terminal", version = "1", channel = "stable",
            providerId = "GnomeTerminalApplicationProvider"
        });
        // A launch whose path does not exist must answer 400, with a non-empty message in the JSON
        // body.
        Assert.Equal(HttpStatusCode.BadRequest, launch.StatusCode);
        Assert.False(string.IsNullOrEmpty((await launch.Content.ReadFromJsonAsync<System.Text.Json.Nodes.JsonNode>())!["message"]!.GetValue<string>()));

        // The one-liner loads /bash-script from the proxy, answered by the rule the start configured.
        var script = (await backend.GetJson("api/hook/bootstrap-script"))["script"]!.GetValue<string>();
        // The echo is appended to the same command line, so it runs in the shell the script
        // configured and sees what the script exported.
        var exported = await BackendProcess.Bash(script + " echo \"$HTTP_PROXY|$https_proxy\"");
        Assert.Equal($"http://127.0.0.1:{backend.ProxyPort}|http://127.0.0.1:{backend.ProxyPort}", exported.Trim());
    }

    [Fact]
    public async Task Mcp_gate_follows_the_setting_and_its_token()
    {
        await using var backend = await BackendProcess.StartAsync(mcpEnvironment: false);

        // MCP starts disabled, and while it is disabled a connection attempt fails.
        Assert.False((await backend.GetJson("api/mcp/status"))["enabled"]!.GetValue<bool>());
        await Assert.ThrowsAnyAsync<Exception>(() => backend.ConnectMcp());

        // The token is sent with surrounding spaces. The status read below shows it stored
        // trimmed.
        var status = await backend.PostJson("api/mcp/setting", new { enabled = true, allowControl = false, token = "  s3cret " });
        Assert.True(status["tokenSet"]!.GetValue<bool>());

        status = await backend.GetJson("api/mcp/status");
        Assert.True(status["enabled"]!.GetValue<bool>());
        Assert.Equal("s3cret", status["setting"]!["token"]!.GetValue<string>());

        // Once a token is set, a connection with any other token is refused.
        await Assert.ThrowsAnyAsync<Exception>(() => backend.ConnectMcp("wrong"));

        await using var client = await backend.ConnectMcp("s3cret");
        var tools = await client.ListToolsAsync();
        Assert.Contains(tools, t => t.Name == "draretix_list_exchanges");

        // Services come from DI: no tool asks the client for one.
        var serviceArguments = new[] { "query", "access", "pcap", "resolver", "parser", "ruleStorage", "activeRuleManager",
            "settingManager", "knowledgeBase", "services", "proxyStateObservable", "fileStateObservable" };
        // No tool's input schema may have a property whose name is in the service list above.
        Assert.All(tools, t => Assert.DoesNotContain(
            t.JsonSchema.GetProperty("properties").EnumerateObject().Select(p => p.Name), serviceArguments.Contains));

        await BackendProcess.CallOk(client, "draretix_get_status");
        var activity = (await backend.GetJson("api/mcp/status"))["activity"]!;
        // The single get_status call above must be counted once, by one connected client, and must
        // appear as that client's last tool name.
        Assert.Equal(1, activity["toolCalls"]!.GetValue<long>());
        Assert.Equal(1, activity["connectedClients"]!.GetValue<int>());
        Assert.Equal("draretix_get_status", activity["clients"]![0]!["lastToolName"]!.GetValue<string>());
    }

    [Fact]
    public async Task Discovery_file_lives_while_listening_and_a_taken_proxy_port_is_reported()
    {
        // The proxy port is taken: the backend still starts and publishes the error state.
        using var taken = new TcpListener(IPAddress.Loopback, 0);
        taken.Start();

        // The port held open by taken is passed as the proxy port, so the proxy cannot bind it.
        // The listener stays open until the test ends.
        await using var backend = await BackendProcess.StartAsync(mcpEnvironment: true, ((IPEndPoint)taken.LocalEndpoint).Port);
        var discovery = Path.Combine(backend.DataRoot, "mcp.json");

        // The file is polled up to 50 times at 100 ms, about 5 seconds, because it appears only
        // after the backend starts listening.
        for (var i = 0; i < 50 && !File.Exists(discovery); i++)
            await Task.Delay(100);

        Assert.True(File.Exists(discovery));
        Assert.Equal(backend.BaseUrl + "/mcp", System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(discovery))!["url"]!.GetValue<string>());

        // With no proxy running, the bootstrap script is a comment line starting "# Unable"
        // instead of a runnable command.
        Assert.StartsWith("# Unable", (await backend.GetJson("api/hook/bootstrap-script"))["script"]!.GetValue<string>());

        await using (var client = await backend.ConnectMcp())
        {
            var status = await BackendProcess.CallOk(client, "draretix_get_status");
            Assert.False(status["proxyRunning"]!.GetValue<bool>());
            Assert.False(string.IsNullOrEmpty(status["proxyError"]!.GetValue<string>()));
        }

        await backend.StopAsync();
        // Stopping the backend must remove the discovery file.
        Assert.False(File.Exists(discovery));
    }
}
