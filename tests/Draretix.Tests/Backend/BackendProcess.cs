using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Xunit;
using static Draretix.Tests.Common.Namespaces;

namespace Draretix.Tests.Backend;

/// <summary>
/// The built backend (Draretix.Desktop.Ui) run as a child process with its own data root, a free API port and a free
/// proxy port (written in its settings file).
/// </summary>
public sealed class BackendProcess : IAsyncDisposable
{
    private readonly Process _process;

    private BackendProcess(Process process, string dataRoot, int apiPort, int proxyPort)
    {
        _process = process;
        DataRoot = dataRoot;
        BaseUrl = $"http://127.0.0.1:{apiPort}";
        ProxyPort = proxyPort;
        Http = new HttpClient(new HttpClientHandler { UseProxy = false }) { BaseAddress = new Uri(BaseUrl), Timeout = TimeSpan.FromSeconds(30) };
    }

    public string DataRoot { get; }

    public string BaseUrl { get; }

    public int ProxyPort { get; }

    public HttpClient Http { get; }

    public bool Exited => _process.HasExited;

    /// <summary>The session's working directory (the only one under the data root).</summary>
    public string WorkingDirectory => Directory.GetDirectories(Path.Combine(DataRoot, "temp", "expand"), "capture-*").Single();

    /// <param name="mcpEnvironment">Starts with DRARETIX_MCP=1.</param>
    /// <param name="proxyPort">The proxy port to configure; a free one when null.</param>
    /// <param name="environment">More environment variables for the backend.</param>
    public static async Task<BackendProcess> StartAsync(bool mcpEnvironment, int? proxyPort = null,
        IDictionary<string, string>? environment = null)
    {
        var dataRoot = Path.Combine(Path.GetTempPath(), "draretix-backend-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dataRoot);

        var apiPort = FreePort();
        var port = proxyPort ?? FreePort();

        File.WriteAllText(Path.Combine(dataRoot, "settings-draretix.json"),
            $$$"""{"StartupSetting":{"BoundPoints":[{"EndPoint":"127.0.0.1:{{{port}}}","Default":true}]}}""");

        var startInfo = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { FindBackend(), "--urls", $"http://127.0.0.1:{apiPort}" },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = dataRoot
        };

        startInfo.Environment["DRARETIX_DESKTOP_DATA"] = dataRoot;
        startInfo.Environment.Remove("DRARETIX_MCP_CONTROL");

        if (mcpEnvironment)
            startInfo.Environment["DRARETIX_MCP"] = "1";
        else
            startInfo.Environment.Remove("DRARETIX_MCP");

        foreach (var (name, value) in environment ?? new Dictionary<string, string>())
            startInfo.Environment[name] = value;

        var process = Process.Start(startInfo)!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        var backend = new BackendProcess(process, dataRoot, apiPort, port);
        var deadline = DateTime.UtcNow.AddSeconds(60);

        while (true)
        {
            try
            {
                if ((await backend.Http.GetAsync("api/mcp/status")).IsSuccessStatusCode)
                    return backend;
            }
            catch (HttpRequestException) when (DateTime.UtcNow < deadline && !process.HasExited)
            {
            }

            if (DateTime.UtcNow >= deadline || process.HasExited)
            {
                await backend.DisposeAsync();
                throw new InvalidOperationException("The backend did not start.");
            }

            await Task.Delay(200);
        }
    }

    /// <summary>The backend in its own output folder in the repository, where users start it.</summary>
    internal static string FindBackend()
    {
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;

        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory != null; directory = directory.Parent)
        {
            var candidate = Path.Combine(directory.FullName, "006_DraretixDesktopUiControllers", "bin", configuration,
                "net10.0", "Draretix.Desktop.Ui.dll");

            if (File.Exists(candidate))
                return candidate;
        }

        throw new FileNotFoundException("Draretix.Desktop.Ui.dll not found; build the solution first.");
    }

    public async Task<JsonNode> GetJson(string path) => JsonNode.Parse(await Http.GetStringAsync(path))!;

    public async Task<JsonNode> PostJson(string path, object body)
    {
        var response = await Http.PostAsJsonAsync(path, body);
        response.EnsureSuccessStatusCode();
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
    }

    public Task<McpClient> ConnectMcp(string? token = null)
    {
        var options = new HttpClientTransportOptions
        {
            Endpoint = new Uri(BaseUrl + "/mcp"),
            TransportMode = HttpTransportMode.StreamableHttp
        };

        if (token != null)
            options.AdditionalHeaders = new Dictionary<string, string> { ["MCP_TOKEN"] = token };

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        return McpClient.CreateAsync(new HttpClientTransport(options), cancellationToken: timeout.Token);
    }

    /// <summary>Calls a tool; returns its JSON answer, or its error text as a JSON string when it failed.</summary>
    public static async Task<(bool IsError, JsonNode? Json)> Call(McpClient client, string tool, Dictionary<string, object?>? arguments = null)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var result = await client.CallToolAsync(tool, arguments ?? new(), cancellationToken: timeout.Token);
        var text = result.Content.OfType<TextContentBlock>().FirstOrDefault()?.Text;

        if (result.IsError == true)
            return (true, JsonValue.Create(text));

        return (false, text == null ? null : JsonNode.Parse(text));
    }

    public static async Task<JsonNode> CallOk(McpClient client, string tool, Dictionary<string, object?>? arguments = null)
    {
        var (isError, json) = await Call(client, tool, arguments);
        Assert.False(isError, $"{tool} failed: {json}");
        return json!;
    }

    /// <summary>Runs a command line in bash without the caller's proxy variables; returns its standard output.</summary>
    public static async Task<string> Bash(string command)
    {
        var startInfo = new ProcessStartInfo("bash") { ArgumentList = { "-c", command }, RedirectStandardOutput = true };

        foreach (var name in new[] { "http_proxy", "https_proxy", "HTTP_PROXY", "HTTPS_PROXY", "all_proxy", "ALL_PROXY" })
            startInfo.Environment.Remove(name);

        using var process = Process.Start(startInfo)!;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var output = await process.StandardOutput.ReadToEndAsync(timeout.Token);
        await process.WaitForExitAsync(timeout.Token);
        return output;
    }

    /// <summary>Asks the backend to stop (SIGTERM) and waits for it to exit.</summary>
    public async Task StopAsync()
    {
        if (_process.HasExited)
            return;

        using (var kill = Process.Start("kill", new[] { "-TERM", _process.Id.ToString() }))
            await kill.WaitForExitAsync();

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await _process.WaitForExitAsync(timeout.Token);
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            await StopAsync();
        }
        catch (OperationCanceledException)
        {
        }

        if (!_process.HasExited)
            _process.Kill(true);

        _process.Dispose();
        Http.Dispose();

        try
        {
            Directory.Delete(DataRoot, true);
        }
        catch (IOException)
        {
        }
    }
}
