/*
 * Runs the backend's MCP tools against real traffic. A fixture starts a local HttpListener
 * upstream and one backend process, then connects an MCP client. The tests send curl requests
 * through the backend's proxy to that upstream and ask the tools what was recorded. The upstream's
 * fixed answers (404 for paths ending in /missing, 201 for POST, 200 otherwise) give the tests
 * known statuses to check. All tests share one backend, so the traffic tests use their own URL
 * prefixes (/traffic/, /rules/, /pcap/) to keep their counts apart. The rule test turns the
 * control tier off again before it ends.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Draretix.Tests.Backend;
using Draretix.Tests.Common;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Xunit;

namespace Draretix.Tests.Mcp;

/// <summary>
/// One backend (DRARETIX_MCP=1, control off) and a local upstream server; traffic goes through the proxy with curl.
/// </summary>
public sealed class McpBackendFixture : IAsyncLifetime
{
    private readonly HttpListener _upstream = new();

    public BackendProcess Backend { get; private set; } = null!;

    /// <summary>
    /// Connected only after Backend has started, and disposed before the backend in DisposeAsync.
    /// </summary>
    public McpClient Client { get; private set; } = null!;

    /// <summary>
    /// Picked once when the fixture is built, so the listener prefix, Url and the tests' authority
    /// and tcpdump port checks all use the same port.
    /// </summary>
    public int UpstreamPort { get; } = Namespaces.FreePort();

    /// <summary>curl through the proxy; returns the status code (000 when curl itself failed).</summary>
    public async Task<string> Curl(string arguments)
        => (await BackendProcess.Bash($"curl -s -m 20 -o /dev/null -w '%{{http_code}}' -x http://127.0.0.1:{Backend.ProxyPort} {arguments}")).Trim();

    /// <summary>
    /// Absolute URL on the upstream. The curl helpers pass it as the target while -x sends it
    /// through the proxy.
    /// </summary>
    public string Url(string path) => $"http://127.0.0.1:{UpstreamPort}{path}";

    public async Task InitializeAsync()
    {
        // The upstream is listening before the backend starts, so it is ready by the time any test
        // sends traffic.
        _upstream.Prefixes.Add($"http://127.0.0.1:{UpstreamPort}/");
        _upstream.Start();
        // Serve runs in the background for the fixture's lifetime, and its task is not awaited.
        _ = Task.Run(Serve);

        // The traffic test's controlToolsEnabled check and the rule test's denied call both rely
        // on this backend starting without the control tier.
        Backend = await BackendProcess.StartAsync(mcpEnvironment: true);
        Client = await Backend.ConnectMcp();
    }

    private async Task Serve()
    {
        // IsListening turns false after Stop. A pending GetContextAsync then throws, and the catch
        // below returns, ending the loop.
        while (_upstream.IsListening)
        {
            HttpListenerContext context;

            try
            {
                context = await _upstream.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }

            // The body is read to the end so its length can be echoed in the answer. For a GET it
            // is empty, giving received 0.
            using var reader = new StreamReader(context.Request.InputStream);
            var body = await reader.ReadToEndAsync();
            var path = context.Request.Url!.AbsolutePath;

            // Example: GET /traffic/missing gets 404, POST /traffic/items gets 201 and GET
            // /traffic/users gets 200. The /missing check comes first, so a POST to a /missing
            // path still gets 404.
            context.Response.StatusCode = path.EndsWith("/missing") ? 404 : context.Request.HttpMethod == "POST" ? 201 : 200;
            context.Response.ContentType = "application/json";
            // Echoes the path and body length, e.g. {"path":"/traffic/items","received":11} for
            // the 11-character body name=widget.
            var answer = Encoding.UTF8.GetBytes($$"""{"path":"{{path}}","received":{{body.Length}}}""");
            await context.Response.OutputStream.WriteAsync(answer);
            // Close sends the response before the loop waits for the next request.
            context.Response.Close();
        }
    }

    public async Task DisposeAsync()
    {
        // Teardown runs in reverse of setup: client, then backend, then the listener, whose Stop
        // also ends Serve.
        await Client.DisposeAsync();
        await Backend.DisposeAsync();
        _upstream.Stop();
    }
}

/// <summary>
/// All tests of this class share one McpBackendFixture through IClassFixture, so exchanges recorded
/// and rules changed by one test are visible to the others.
/// </summary>
public class McpToolsTests : IClassFixture<McpBackendFixture>
{
    private readonly McpBackendFixture _fixture;

    public McpToolsTests(McpBackendFixture fixture)
    {
        _fixture = fixture;
    }

    private McpClient Client => _fixture.Client;

    /// <summary>
    /// Builds a tool call's argument dictionary from name/value pairs. A repeated name makes
    /// ToDictionary throw.
    /// </summary>
    private static Dictionary<string, object?> Args(params (string Name, object? Value)[] arguments)
        => arguments.ToDictionary(a => a.Name, a => a.Value);

    /// <summary>
    /// Reads the numeric exchange id from an exchange object as returned by the list, get or wait
    /// tools.
    /// </summary>
    private static int Id(JsonNode node) => node["id"]!.GetValue<int>();

    [Fact]
    public async Task Traffic_tools_answer_from_what_the_proxy_recorded()
    {
        // The highest exchange id before this test's traffic. Later it shows that at least four
        // new exchanges were recorded.
        var before = (await BackendProcess.CallOk(Client, "draretix_get_status"))["maxExchangeId"]!.GetValue<int>();

        Assert.Equal("200", await _fixture.Curl(_fixture.Url("/traffic/users")));
        Assert.Equal("201", await _fixture.Curl($"-d 'name=widget' {_fixture.Url("/traffic/items")}"));
        Assert.Equal("404", await _fixture.Curl(_fixture.Url("/traffic/missing")));
        // The target is a fresh free port where nothing listens, so the proxy cannot connect and
        // answers 502. The exchange is recorded without a status.
        Assert.Equal("502", await _fixture.Curl($"http://127.0.0.1:{Namespaces.FreePort()}/traffic/down"));

        // With limit 3 the four /traffic/ exchanges span two pages. totalMatched counts all of
        // them, hasMore is set, and nextAfterId is the cursor the next call passes as after_id.
        var page = await BackendProcess.CallOk(Client, "draretix_list_exchanges", Args(("url_contains", "/traffic/"), ("limit", 3)));
        Assert.Equal(4, page["totalMatched"]!.GetValue<int>());
        Assert.True(page["hasMore"]!.GetValue<bool>());
        var rest = await BackendProcess.CallOk(Client, "draretix_list_exchanges",
            Args(("url_contains", "/traffic/"), ("after_id", page["nextAfterId"]!.GetValue<int>())));
        // The second page starts after the third exchange, so its first entry is the fourth
        // request, the failed /down one.
        Assert.EndsWith("/traffic/down", rest["exchanges"]![0]!["url"]!.GetValue<string>());

        // The 404 and the failed connection count as errors, while the 200 and 201 do not, giving
        // 2.
        var errors = await BackendProcess.CallOk(Client, "draretix_list_exchanges", Args(("url_contains", "/traffic/"), ("only_errors", true)));
        Assert.Equal(2, errors["totalMatched"]!.GetValue<int>());
        // Single picks the one error without a status, the failed connection, whose error text
        // names the cause.
        var failed = errors["exchanges"]!.AsArray().Single(e => e!["status"] == null)!;
        Assert.Contains("Could not connect", failed["error"]!.GetValue<string>());

        // A filter given as JSON (a MethodFilter for POST) narrows the match to exactly one
        // exchange, which Single enforces.
        var byFilter = await BackendProcess.CallOk(Client, "draretix_list_exchanges",
            Args(("filter_json", JsonNode.Parse("""{"typeKind":"MethodFilter","pattern":"POST"}""")), ("url_contains", "/traffic/")));
        var post = byFilter["exchanges"]!.AsArray().Single()!;

        // The summary counts the same four exchanges. The failed one is counted under the status
        // key none.
        var summary = await BackendProcess.CallOk(Client, "draretix_summarize_exchanges", Args(("url_contains", "/traffic/")));
        Assert.Equal(4, summary["totalMatched"]!.GetValue<int>());
        Assert.Equal(2, summary["errors"]!.GetValue<int>());
        Assert.Equal(1, summary["byMethod"]!["POST"]!.GetValue<int>());
        Assert.Equal(1, summary["byStatus"]!["none"]!.GetValue<int>());

        // Details of the POST: requestBody length is the 11 bytes of name=widget, and no raw
        // capture file exists for its connection.
        var detail = await BackendProcess.CallOk(Client, "draretix_get_exchange", Args(("exchange_id", Id(post))));
        Assert.Equal(201, detail["status"]!.GetValue<int>());
        Assert.Equal("name=widget".Length, detail["requestBody"]!["length"]!.GetValue<long>());
        Assert.NotNull(detail["timings"]!["waitingMs"]);
        Assert.False(detail["rawPacketCaptureAvailable"]!.GetValue<bool>());

        // The POST's connection goes to the upstream's authority. requestCount is checked as at
        // least 1 rather than as an exact number.
        var connection = await BackendProcess.CallOk(Client, "draretix_get_connection", Args(("connection_id", detail["connectionId"]!.GetValue<int>())));
        Assert.Equal($"127.0.0.1:{_fixture.UpstreamPort}", connection["authority"]!.GetValue<string>());
        Assert.True(connection["requestCount"]!.GetValue<int>() >= 1);

        // An unknown exchange id is reported as an error result.
        Assert.True((await BackendProcess.Call(Client, "draretix_get_exchange", Args(("exchange_id", 99999)))).IsError);

        // The curl export, replayed through the proxy, is recorded again; the wait tool sees it.
        var curl = await BackendProcess.CallOk(Client, "draretix_to_curl", Args(("exchange_id", Id(post))));
        // Taken before the replay, so waiting for ids after last catches the replay whether it is
        // recorded before or after the wait call reaches the backend.
        var last = (await BackendProcess.CallOk(Client, "draretix_get_status"))["maxExchangeId"]!.GetValue<int>();
        Assert.True(last >= before + 4);
        // The wait call is started without awaiting, so it is already pending while the exported
        // command runs.
        var waiting = BackendProcess.CallOk(Client, "draretix_wait_for_exchanges", Args(("after_id", last), ("timeout_ms", 20000)));
        await BackendProcess.Bash(curl["bashThroughProxy"]!.GetValue<string>() + " -s -o /dev/null");
        var arrived = await waiting;
        Assert.False(arrived["timedOut"]!.GetValue<bool>());
        var replay = arrived["exchanges"]![0]!;
        Assert.Equal("POST", replay["method"]!.GetValue<string>());
        Assert.Equal(201, replay["status"]!.GetValue<int>());

        // Nothing follows the replay, so a 300 ms wait after its id ends with timedOut true.
        var timedOut = await BackendProcess.CallOk(Client, "draretix_wait_for_exchanges",
            Args(("after_id", Id(replay)), ("timeout_ms", 300)));
        Assert.True(timedOut["timedOut"]!.GetValue<bool>());

        var status = await BackendProcess.CallOk(Client, "draretix_get_status");
        Assert.True(status["proxyRunning"]!.GetValue<bool>());
        // The first proxy endpoint is the backend's proxy port on loopback, the one every curl
        // here uses.
        Assert.Equal($"127.0.0.1:{_fixture.Backend.ProxyPort}", status["proxyEndpoints"]![0]!.GetValue<string>());
        // The count includes at least the two errors recorded above, and other tests may add more.
        Assert.True(status["errorCount"]!.GetValue<int>() >= 1);
        Assert.False(status["controlToolsEnabled"]!.GetValue<bool>());
    }

    [Fact]
    public async Task Rule_tools_validate_and_change_rules_only_in_the_control_tier()
    {
        // A rule that adds a response header for paths starting with /rules/. The interpolated raw
        // string has no holes, so the YAML is used as written.
        var yaml = $"""
            filter:
              typeKind: PathFilter
              pattern: /rules/
              operation: StartsWith
            action:
              typeKind: AddResponseHeaderAction
              headerName: x-draretix-rule
              headerValue: applied
            """;

        // Validation works without the control tier, and the normalized YAML it returns keeps the
        // header name.
        var valid = await BackendProcess.CallOk(Client, "draretix_validate_rules", Args(("yaml", yaml)));
        Assert.True(valid["valid"]!.GetValue<bool>());
        Assert.Contains("x-draretix-rule", valid["normalizedYaml"]!.GetValue<string>());

        // An unknown filter typeKind makes the YAML invalid and yields at least one error.
        var invalid = await BackendProcess.CallOk(Client, "draretix_validate_rules",
            Args(("yaml", "filter:\n  typeKind: NoSuchFilter\naction:\n  typeKind: AddResponseHeaderAction\n")));
        Assert.False(invalid["valid"]!.GetValue<bool>());
        Assert.NotEmpty(invalid["errors"]!.AsArray());

        // Adding rules needs the control tier, which the fixture's backend starts without. The
        // call is therefore denied and counted in the MCP status' deniedCalls.
        var denied = await BackendProcess.Call(Client, "draretix_add_rules", Args(("yaml", yaml)));
        Assert.True(denied.IsError);
        Assert.Contains("control tier", denied.Json!.GetValue<string>());
        Assert.True((await _fixture.Backend.GetJson("api/mcp/status"))["activity"]!["deniedCalls"]!.GetValue<long>() >= 1);

        // Turns the control tier on through the backend's HTTP API. The same call with
        // allowControl false at the end restores the state the traffic test asserts.
        await _fixture.Backend.PostJson("api/mcp/setting", new { enabled = false, allowControl = true, token = (string?)null });

        var added = await BackendProcess.CallOk(Client, "draretix_add_rules", Args(("yaml", yaml)));
        var ruleId = added["added"]![0]!["id"]!.GetValue<Guid>();

        // The enabled rule applies to new traffic at once.
        var headers = await BackendProcess.Bash(
            $"curl -s -m 20 -D - -o /dev/null -x http://127.0.0.1:{_fixture.Backend.ProxyPort} {_fixture.Url("/rules/x")}");
        // curl -D - writes the response headers to standard output, so the rule's header can be
        // matched as text.
        Assert.Contains("x-draretix-rule: applied", headers);

        var listed = await BackendProcess.CallOk(Client, "draretix_list_rules");
        // The new rule, found by the id add_rules returned, is listed as enabled.
        Assert.True(listed.AsArray().Single(r => r!["id"]!.GetValue<Guid>() == ruleId)!["enabled"]!.GetValue<bool>());

        // Disabling the only given id leaves zero of them enabled, so the next /rules/ request
        // comes back without the header.
        var disabled = await BackendProcess.CallOk(Client, "draretix_set_rule_enabled", Args(("enabled", false), ("rule_ids", new[] { ruleId })));
        Assert.Equal(0, disabled["enabledCount"]!.GetValue<int>());
        headers = await BackendProcess.Bash(
            $"curl -s -m 20 -D - -o /dev/null -x http://127.0.0.1:{_fixture.Backend.ProxyPort} {_fixture.Url("/rules/y")}");
        Assert.DoesNotContain("x-draretix-rule", headers);

        // Deleting by id reports exactly one removed rule.
        var deleted = await BackendProcess.CallOk(Client, "draretix_delete_rules", Args(("rule_ids", new[] { ruleId })));
        Assert.Equal(1, deleted["deletedCount"]!.GetValue<int>());

        await _fixture.Backend.PostJson("api/mcp/setting", new { enabled = false, allowControl = false, token = (string?)null });
    }

    [Fact]
    public async Task Catalogs_help_docs_and_prompts_answer()
    {
        // contains narrows a catalog. A search for host must include HostFilter, and one for
        // header must include AddRequestHeaderAction.
        var filters = await BackendProcess.CallOk(Client, "draretix_describe_filters", Args(("contains", "host")));
        Assert.Contains(filters.AsArray(), f => f!["typeKind"]!.GetValue<string>() == "HostFilter");

        var actions = await BackendProcess.CallOk(Client, "draretix_describe_actions", Args(("contains", "header")));
        Assert.Contains(actions.AsArray(), a => a!["typeKind"]!.GetValue<string>() == "AddRequestHeaderAction");

        // A question about YAML rules must hit the rules doc page. A question that matches nothing
        // returns a hint field instead.
        var help = await BackendProcess.CallOk(Client, "draretix_help", Args(("question", "how do I add a rule with YAML")));
        Assert.Contains(help["hits"]!.AsArray(), h => h!["source"]!.GetValue<string>() == "draretix://docs/modify-traffic-with-rules");
        Assert.NotNull((await BackendProcess.CallOk(Client, "draretix_help", Args(("question", "zzzz qqqq"))))["hint"]);

        var index = await Client.ReadResourceAsync("draretix://docs/index");
        var slugs = new[] { "knowledge-base", "capture-https-traffic", "modify-traffic-with-rules", "replay-http-requests",
            "capture-raw-packets-pcap-pcapng", "decode-jwt-tokens", "inspect-openai-anthropic-gemini-traffic" };
        // Single requires the resource to come back as exactly one text content.
        var indexText = index.Contents.OfType<TextResourceContents>().Single().Text;
        Assert.All(slugs, s => Assert.Contains($"draretix://docs/{s}", indexText));

        var page = await Client.ReadResourceAsync("draretix://docs/replay-http-requests");
        Assert.Contains("draretix_to_curl", page.Contents.OfType<TextResourceContents>().Single().Text);

        var prompts = await Client.ListPromptsAsync();
        // Exactly four prompts are registered, and each is fetched below with its arguments.
        Assert.Equal(4, prompts.Count);

        foreach (var (name, arguments) in new (string, Dictionary<string, object?>)[]
                 {
                     ("draretix_debug_slow_request", new() { ["exchange_id"] = 7 }),
                     ("draretix_explain_failure", new() { ["exchange_id"] = 7 }),
                     ("draretix_write_rule", new() { ["intent"] = "mock /api/users with a 500" }),
                     ("draretix_session_overview", new())
                 })
        {
            var prompt = await Client.GetPromptAsync(name, arguments);
            var text = prompt.Messages.Select(m => m.Content).OfType<TextContentBlock>().Single().Text;
            // Each prompt's single text block must carry its input: the intent for write_rule, the
            // status tool name for the session overview, and "exchange 7" for the two exchange
            // prompts.
            Assert.Contains(name == "draretix_write_rule" ? "mock /api/users with a 500" : name == "draretix_session_overview" ? "draretix_get_status" : "exchange 7", text);
        }
    }

    [Fact]
    public async Task Pcap_tools_read_a_capture_of_a_recorded_connection()
    {
        // A unique temp file per run, removed once it has been converted.
        var capturePath = Path.Combine(Path.GetTempPath(), $"draretix-mcp-{Guid.NewGuid():N}.pcap");
        // tcpdump on loopback, filtered to the upstream port, captures only the proxy's connection
        // to the upstream. -U and --immediate-mode write each packet out as it arrives.
        var tcpdump = Process.Start(new ProcessStartInfo("tcpdump")
        {
            ArgumentList = { "-i", "lo", "-U", "--immediate-mode", "-n", "-w", capturePath, "tcp", "port", _fixture.UpstreamPort.ToString() },
            RedirectStandardError = true
        })!;

        // If the 20 s token fires before the ready line, ReadLineAsync is canceled and the test
        // fails. The finally block still kills tcpdump.
        try
        {
            // tcpdump says "listening on lo" once it captures.
            using (var ready = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                while (!(await tcpdump.StandardError.ReadLineAsync(ready.Token))!.Contains("listening"))
                {
                }

            Assert.Equal("200", await _fixture.Curl(_fixture.Url("/pcap/one")));
            // The pause leaves tcpdump time to write the connection's remaining packets before it
            // is killed.
            await Task.Delay(500);
        }
        finally
        {
            // The finally block ends tcpdump even when the wait or curl fails. WaitForExitAsync
            // ensures the process has exited before its file is read.
            tcpdump.Kill();
            await tcpdump.WaitForExitAsync();
        }

        // The captured request's exchange gives the connection id that the capture file must be
        // named after.
        var exchange = (await BackendProcess.CallOk(Client, "draretix_list_exchanges", Args(("url_contains", "/pcap/one"))))["exchanges"]![0]!;
        var connectionId = exchange["connectionId"]!.GetValue<int>();
        var captures = Path.Combine(_fixture.Backend.WorkingDirectory, "captures");
        Directory.CreateDirectory(captures);
        // The pcap tools read a pcapng named by connection id in the captures directory under the
        // backend's working directory, so the capture is converted and placed there.
        File.WriteAllBytes(Path.Combine(captures, $"{connectionId}.pcapng"), PcapToPcapng(File.ReadAllBytes(capturePath)));
        File.Delete(capturePath);

        var summary = await BackendProcess.CallOk(Client, "draretix_pcap_connection_summary", Args(("connection_id", connectionId)));
        // The capture started before the request, so the TCP handshake must be in it. Plain HTTP
        // shows no TLS.
        Assert.True(summary["tcp"]!["handshakeCaptured"]!.GetValue<bool>(), summary.ToJsonString());
        Assert.False(summary["tls"]!["detected"]!.GetValue<bool>());

        var health = await BackendProcess.CallOk(Client, "draretix_pcap_tcp_health", Args(("connection_id", connectionId)));
        // Payload bytes must have been seen in the outbound direction.
        Assert.True(health["outbound"]!["payloadBytes"]!.GetValue<long>() > 0);

        // The TLS timeline must answer without error even though this connection carries no TLS.
        await BackendProcess.CallOk(Client, "draretix_pcap_tls_timeline", Args(("connection_id", connectionId)));

        // The syn filter term must select at least one packet, while an unknown term like
        // bogus:term is an error.
        var packets = await BackendProcess.CallOk(Client, "draretix_pcap_packets", Args(("connection_id", connectionId), ("filter", "syn")));
        Assert.NotEmpty(packets["packets"]!.AsArray());
        Assert.True((await BackendProcess.Call(Client, "draretix_pcap_packets", Args(("connection_id", connectionId), ("filter", "bogus:term")))).IsError);

        // Looking up by exchange must find the same connection and report it as not inferred.
        var found = await BackendProcess.CallOk(Client, "draretix_pcap_find_connection", Args(("exchange_id", Id(exchange))));
        Assert.Equal(connectionId, found["connectionId"]!.GetValue<int>());
        Assert.False(found["inferred"]!.GetValue<bool>());

        var correlation = await BackendProcess.CallOk(Client, "draretix_pcap_correlate_exchange", Args(("exchange_id", Id(exchange))));
        Assert.True(correlation["correlated"]!.GetValue<bool>());
        Assert.False(string.IsNullOrEmpty(correlation["verdict"]!.GetValue<string>()));

        // The session report must count at least this connection among those with a capture.
        var report = await BackendProcess.CallOk(Client, "draretix_pcap_session_report");
        Assert.True(report["connectionsWithCapture"]!.GetValue<int>() >= 1);

        // A recorded connection without a capture.
        Assert.Equal("200", await _fixture.Curl(_fixture.Url("/pcap/two")));
        // The second request's connection has no file in captures, so the summary tool returns an
        // error naming the absent capture.
        var other = (await BackendProcess.CallOk(Client, "draretix_list_exchanges", Args(("url_contains", "/pcap/two"))))["exchanges"]![0]!;
        var none = await BackendProcess.Call(Client, "draretix_pcap_connection_summary", Args(("connection_id", other["connectionId"]!.GetValue<int>())));
        Assert.True(none.IsError);
        Assert.Contains("has no raw packet capture", none.Json!.GetValue<string>());
    }

    /// <summary>A classic pcap file (as tcpdump writes it) as pcapng: one section, one interface, one block per packet.</summary>
    private static byte[] PcapToPcapng(byte[] pcap)
    {
        // Every header field is read little-endian. The magic tells whether record fractions are
        // nanoseconds; otherwise they are microseconds.
        var nanoseconds = BinaryPrimitives.ReadUInt32LittleEndian(pcap) == 0xA1B23C4D;
        // The link type is the 32-bit field at offset 20 of the 24-byte pcap global header. pcapng
        // stores it in 16 bits.
        var linkType = (ushort)BinaryPrimitives.ReadUInt32LittleEndian(pcap.AsSpan(20));
        var output = new MemoryStream();

        // Writes one pcapng block: type, total length, body zero-padded to a multiple of 4, then
        // the total length again. Example: a 13-byte body pads to 16, so the length is 12 + 16 =
        // 28.
        void Block(uint type, byte[] body)
        {
            var padded = (body.Length + 3) & ~3;
            var length = (uint)(12 + padded);
            var block = new byte[length];
            BinaryPrimitives.WriteUInt32LittleEndian(block, type);
            BinaryPrimitives.WriteUInt32LittleEndian(block.AsSpan(4), length);
            body.CopyTo(block, 8);
            BinaryPrimitives.WriteUInt32LittleEndian(block.AsSpan((int)length - 4), length);
            output.Write(block);
        }

        // Section header body: byte-order magic, major version 1 with minor 0, and section length
        // -1, meaning not given.
        var section = new byte[16];
        BinaryPrimitives.WriteUInt32LittleEndian(section, 0x1A2B3C4D);
        BinaryPrimitives.WriteUInt16LittleEndian(section.AsSpan(4), 1);
        BinaryPrimitives.WriteInt64LittleEndian(section.AsSpan(8), -1);
        Block(0x0A0D0D0A, section);

        // Interface description body: link type, two reserved zero bytes, and the snapshot length
        // 262144.
        var iface = new byte[8];
        BinaryPrimitives.WriteUInt16LittleEndian(iface, linkType);
        BinaryPrimitives.WriteUInt32LittleEndian(iface.AsSpan(4), 262144);
        Block(1, iface);

        // Each pcap record is a 16-byte header (seconds, fraction, captured length, original
        // length) followed by the captured bytes. The loop stops when no full header remains.
        for (var offset = 24; offset + 16 <= pcap.Length;)
        {
            var seconds = BinaryPrimitives.ReadUInt32LittleEndian(pcap.AsSpan(offset));
            var fraction = BinaryPrimitives.ReadUInt32LittleEndian(pcap.AsSpan(offset + 4));
            var captured = (int)BinaryPrimitives.ReadUInt32LittleEndian(pcap.AsSpan(offset + 8));
            var original = BinaryPrimitives.ReadUInt32LittleEndian(pcap.AsSpan(offset + 12));
            // pcapng's default timestamp unit is the microsecond, so nanosecond fractions are
            // divided by 1000. Example: 5 s and 2,500,000 ns give 5,002,500 µs.
            var microseconds = seconds * 1_000_000UL + (nanoseconds ? fraction / 1000 : fraction);

            // Enhanced packet body: interface id 0 (left zero), the timestamp's high and low
            // 32-bit halves, the captured and original lengths, then the packet bytes.
            var packet = new byte[20 + captured];
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(4), (uint)(microseconds >> 32));
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(8), (uint)microseconds);
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(12), (uint)captured);
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(16), original);
            pcap.AsSpan(offset + 16, captured).CopyTo(packet.AsSpan(20));
            Block(6, packet);

            offset += 16 + captured;
        }

        return output.ToArray();
    }
}
