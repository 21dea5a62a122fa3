// Stand-in for the proxy engine (not in these files): the HTTP/1.1 side. Reads the requests of one client connection,
// applies the rules (mocked responses, request and response header actions), relays the rest upstream and records each
// exchange (request and response bodies included) through the session's DirectoryArchiveWriter.
using System.Text;
using Draretix.Clients.Mock;
using Draretix.Rules;
using Draretix.Rules.Actions;

namespace Draretix.Stubs.ProxyEngine;

internal sealed class HttpHandler
{
    private readonly Proxy _proxy;
    private readonly ClientSession _session;

    public HttpHandler(Proxy proxy, ClientSession session)
    {
        _proxy = proxy;
        _session = session;
    }

    /// <param name="tunnelDestination">
    /// Set for a SOCKS5 flow: every request goes to this destination, whatever its target.
    /// </param>
    public async Task RunAsync(Authority? tunnelDestination, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            var head = await _session.Client.ReadHeadAsync(token);

            if (head == null)
                return;

            if (!await HandleRequestAsync(head, tunnelDestination, token))
                return;
        }
    }

    /// <returns>False when the client connection must be closed.</returns>
    private async Task<bool> HandleRequestAsync(string head, Authority? tunnelDestination, CancellationToken token)
    {
        var receivedAt = DateTime.UtcNow;
        var lines = head.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        var requestLine = lines[0].Split(' ', 3);

        if (requestLine.Length < 3)
            throw new InvalidDataException("Malformed request line.");

        var (method, target, version) = (requestLine[0], requestLine[1], requestLine[2]);
        var headers = ParseHeaders(lines);

        if (tunnelDestination == null && method == "CONNECT")
        {
            await HandleConnectAsync(target, version, receivedAt, token);
            return false;
        }

        string host;
        int port;
        string path;
        var self = false;

        if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && Uri.TryCreate(target, UriKind.Absolute, out var uri))
        {
            host = uri.Host.Trim('[', ']');
            port = uri.Port;
            path = uri.PathAndQuery;
        }
        else if (tunnelDestination != null)
        {
            host = HostOf(Header(headers, "host")) ?? tunnelDestination.HostName;
            port = tunnelDestination.Port;
            path = target;
        }
        else
        {
            // Origin form: the request is aimed at the proxy itself.
            self = true;
            host = _session.LocalEndPoint.Address.ToString();
            port = _session.ListenEndPoint.Port;
            path = target;
        }

        var hostPort = host.Contains(':') ? $"[{host}]:{port}" : $"{host}:{port}";
        var exchange = new ExchangeInfo
        {
            Id = _proxy.NextExchangeId(),
            KnownAuthority = host,
            KnownPort = port,
            FullUrl = port == 80 ? $"http://{(host.Contains(':') ? $"[{host}]" : host)}{path}" : $"http://{hostPort}{path}",
            HttpVersion = version,
            Pending = true,
            RequestHeader = new RequestHeaderInfo
            {
                Method = method.AsMemory(),
                Path = path.AsMemory(),
                Authority = hostPort.AsMemory(),
                Scheme = "http".AsMemory()
            },
            ProcessInfo = await _session.GetProcessInfoAsync(token)
        };

        exchange.Metrics.ReceivedFromProxy = receivedAt;
        SetHeaders(exchange.RequestHeader.Headers, headers);

        var authority = new Authority(host, port, false);
        MockedResponse? mocked = null;

        foreach (var rule in _proxy.Rules())
        {
            if (rule.Action.ActionScope > FilterScope.RequestBodyReceivedFromClient
                || !rule.Filter.Apply(authority, exchange))
                continue;

            if (rule.Action is MockedResponseAction mockedResponseAction)
            {
                mocked = mockedResponseAction.Response;
                break;
            }

            if (rule.Action is HeaderAlterationAction headerAction)
            {
                headerAction.Apply(headers);
                SetHeaders(exchange.RequestHeader.Headers, headers);
            }
        }

        var keepAlive = version != "HTTP/1.0"
                        && !HasToken(headers, "connection", "close")
                        && !HasToken(headers, "proxy-connection", "close");

        if (HasToken(headers, "expect", "100-continue"))
        {
            headers.RemoveAll(h => h.Key.Equals("expect", StringComparison.OrdinalIgnoreCase));
            await BufferedConnection.WriteLatin1Async(_session.Stream, "HTTP/1.1 100 Continue\r\n\r\n", token);
        }

        var requestBody = await ReadRequestBodyAsync(headers, token);
        exchange.Sent = Encoding.Latin1.GetByteCount(head) + requestBody.Length;

        if (requestBody.Length > 0)
        {
            await using var bodyFile = _proxy.Writer.CreateRequestBody(exchange.Id);
            await bodyFile.WriteAsync(requestBody, token);
        }

        if (mocked != null)
        {
            var responseHeaders = new List<KeyValuePair<string, string>> { new("Content-Type", mocked.GetContentType()) };
            responseHeaders.AddRange(mocked.Headers.Select(h => new KeyValuePair<string, string>(h.Name, h.Value)));
            await AnswerAsync(exchange, mocked.StatusCode, responseHeaders, mocked.GetBodyBytes(), keepAlive, token);
            return keepAlive;
        }

        if (self)
        {
            await AnswerAsync(exchange, 400,
                new List<KeyValuePair<string, string>> { new("Content-Type", "text/plain") },
                Encoding.UTF8.GetBytes("This is a proxy: no rule answers this request. Send requests with an absolute URL.\n"),
                keepAlive, token);
            return keepAlive;
        }

        Upstream upstream;

        try
        {
            upstream = await GetUpstreamAsync(host, port, tunnelDestination, token);
        }
        catch (UpstreamException ex)
        {
            exchange.ClientErrors.Add(new ClientError(502, ex.Message, (int?)ex.SocketError));
            await AnswerAsync(exchange, 502,
                new List<KeyValuePair<string, string>> { new("Content-Type", "text/plain") },
                Encoding.UTF8.GetBytes(ex.Message + "\n"), keepAlive, token, recordResponse: false);
            return keepAlive;
        }

        exchange.ConnectionId = upstream.Info.Id;
        exchange.Metrics.ReusingConnection = upstream.Used;
        upstream.Used = true;
        _proxy.Writer.Update(exchange);

        var responseHeadSent = false;

        try
        {
            var upstreamStream = upstream.Connection.Stream;

            exchange.Metrics.RequestHeaderSending = DateTime.UtcNow;
            await BufferedConnection.WriteLatin1Async(upstreamStream, BuildRequestHead(method, path, version, headers, requestBody.Length), token);
            exchange.Metrics.RequestHeaderSent = DateTime.UtcNow;
            await upstreamStream.WriteAsync(requestBody, token);
            exchange.Metrics.RequestBodySent = DateTime.UtcNow;

            string responseHead;

            do
            {
                if (await upstream.Connection.PeekByteAsync(token) < 0)
                    throw new UpstreamException($"{hostPort} closed the connection without a response.");

                exchange.Metrics.ResponseHeaderStart = DateTime.UtcNow;
                responseHead = await upstream.Connection.ReadHeadAsync(token)
                               ?? throw new UpstreamException($"{hostPort} closed the connection without a response.");
            }
            while (StatusOf(responseHead) is >= 100 and < 200);

            exchange.Metrics.ResponseHeaderEnd = DateTime.UtcNow;

            var responseLines = responseHead.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
            var statusLine = responseLines[0];
            var responseHeaders = ParseHeaders(responseLines);
            var status = StatusOf(responseHead);

            exchange.ResponseHeader = new ResponseHeaderInfo { StatusCode = status };
            SetHeaders(exchange.ResponseHeader.Headers, responseHeaders);

            foreach (var rule in _proxy.Rules())
            {
                if (rule.Action.ActionScope != FilterScope.ResponseHeaderReceivedFromServer
                    || rule.Action is not HeaderAlterationAction headerAction
                    || !rule.Filter.Apply(authority, exchange))
                    continue;

                headerAction.Apply(responseHeaders);
                SetHeaders(exchange.ResponseHeader.Headers, responseHeaders);
            }

            var outHead = new StringBuilder(statusLine).Append("\r\n");

            foreach (var (name, value) in responseHeaders)
                outHead.Append(name).Append(": ").Append(value).Append("\r\n");

            outHead.Append("\r\n");
            await BufferedConnection.WriteLatin1Async(_session.Stream, outHead.ToString(), token);
            responseHeadSent = true;

            long bodyLength = 0;
            var bodiless = method == "HEAD" || status is 204 or 304;

            if (!bodiless)
            {
                await using var bodyFile = _proxy.Writer.CreateResponseBody(exchange.Id);

                if (HasToken(responseHeaders, "transfer-encoding", "chunked"))
                {
                    bodyLength = await upstream.Connection.CopyChunkedAsync(_session.Stream, bodyFile, token);
                }
                else if (long.TryParse(Header(responseHeaders, "content-length"), out var contentLength))
                {
                    await upstream.Connection.CopyAsync(contentLength, _session.Stream, bodyFile, token);
                    bodyLength = contentLength;
                }
                else
                {
                    // Delimited by the end of the connection.
                    bodyLength = await upstream.Connection.CopyToEndAsync(_session.Stream, bodyFile, token);
                    upstream.Closed = true;
                    keepAlive = false;
                }
            }

            exchange.Metrics.ResponseBodyEnd = DateTime.UtcNow;
            exchange.Received = Encoding.Latin1.GetByteCount(responseHead) + bodyLength;

            if (HasToken(responseHeaders, "connection", "close"))
                upstream.Closed = true;
        }
        catch (Exception ex) when (ex is IOException or UpstreamException or InvalidDataException or FormatException
                                       or System.Net.Sockets.SocketException)
        {
            exchange.ClientErrors.Add(new ClientError(502, $"Error while relaying to {hostPort}: {ex.Message}"));
            upstream.Closed = true;
            keepAlive = false;

            if (!responseHeadSent)
                await TryWriteAsync(BuildResponse(502, new() { new("Content-Type", "text/plain") },
                    Encoding.UTF8.GetBytes(ex.Message + "\n"), false));
        }

        exchange.Pending = false;
        _proxy.Writer.Update(exchange);

        return keepAlive;
    }

    private async Task HandleConnectAsync(string target, string version, DateTime receivedAt, CancellationToken token)
    {
        var separator = target.LastIndexOf(':');
        var host = separator > 0 ? target[..separator].Trim('[', ']') : target;
        var port = separator > 0 && int.TryParse(target[(separator + 1)..], out var value) ? value : 443;

        var tunnel = new TunnelRecorder(_proxy, _session, host, port, receivedAt, "https");
        tunnel.Exchange.HttpVersion = version;

        Upstream upstream;

        try
        {
            upstream = await _proxy.OpenUpstreamAsync(host, port, true, null, token);
        }
        catch (UpstreamException ex)
        {
            await tunnel.FailAsync(ex);
            await TryWriteAsync(BuildResponse(502, new() { new("Content-Type", "text/plain") },
                Encoding.UTF8.GetBytes(ex.Message + "\n"), false));
            return;
        }

        await tunnel.StartAsync(upstream, true);
        await BufferedConnection.WriteLatin1Async(_session.Stream, "HTTP/1.1 200 Connection established\r\n\r\n", token);
        await tunnel.RelayAsync(upstream, true);
    }

    private async Task<Upstream> GetUpstreamAsync(string host, int port, Authority? tunnelDestination, CancellationToken token)
    {
        var current = _session.Upstream;

        if (current != null && !current.Closed
            && (tunnelDestination != null
                || (current.Authority.HostName.Equals(host, StringComparison.OrdinalIgnoreCase) && current.Authority.Port == port)))
            return current;

        current?.Dispose();
        _session.Upstream = null;

        var upstream = tunnelDestination != null
            ? await _proxy.OpenUpstreamAsync(tunnelDestination.HostName, tunnelDestination.Port, false, null, token)
            : await _proxy.OpenUpstreamAsync(host, port, false, null, token);

        _session.Upstream = upstream;
        return upstream;
    }

    /// <summary>Answers the client from the proxy itself and records the exchange.</summary>
    private async Task AnswerAsync(ExchangeInfo exchange, int status, List<KeyValuePair<string, string>> headers,
        byte[] body, bool keepAlive, CancellationToken token, bool recordResponse = true)
    {
        var response = BuildResponse(status, headers, body, keepAlive);

        exchange.Metrics.ResponseHeaderStart = DateTime.UtcNow;
        await _session.Stream.WriteAsync(response, token);
        exchange.Metrics.ResponseHeaderEnd = exchange.Metrics.ResponseBodyEnd = DateTime.UtcNow;

        if (recordResponse)
        {
            exchange.ResponseHeader = new ResponseHeaderInfo { StatusCode = status };
            SetHeaders(exchange.ResponseHeader.Headers, headers);
            exchange.Received = response.Length;

            await using var bodyFile = _proxy.Writer.CreateResponseBody(exchange.Id);
            await bodyFile.WriteAsync(body, token);
        }

        exchange.Pending = false;
        _proxy.Writer.Update(exchange);
    }

    private async Task TryWriteAsync(byte[] data)
    {
        try
        {
            await _session.Stream.WriteAsync(data);
        }
        catch (Exception)
        {
            // The client is gone.
        }
    }

    private static byte[] BuildResponse(int status, List<KeyValuePair<string, string>> headers, byte[] body, bool keepAlive)
    {
        var head = new StringBuilder($"HTTP/1.1 {status} {ReasonPhrase(status)}\r\n");

        foreach (var (name, value) in headers)
            head.Append(name).Append(": ").Append(value).Append("\r\n");

        head.Append("Content-Length: ").Append(body.Length).Append("\r\n");

        if (!keepAlive)
            head.Append("Connection: close\r\n");

        head.Append("\r\n");

        return Encoding.Latin1.GetBytes(head.ToString()).Concat(body).ToArray();
    }

    private static string BuildRequestHead(string method, string path, string version,
        List<KeyValuePair<string, string>> headers, int bodyLength)
    {
        var head = new StringBuilder($"{method} {path} {version}\r\n");

        foreach (var (name, value) in headers)
        {
            // Hop-by-hop towards the proxy, and the framing, which is set again for the dechunked body.
            if (name.Equals("proxy-connection", StringComparison.OrdinalIgnoreCase)
                || name.Equals("proxy-authorization", StringComparison.OrdinalIgnoreCase)
                || name.Equals("transfer-encoding", StringComparison.OrdinalIgnoreCase)
                || name.Equals("content-length", StringComparison.OrdinalIgnoreCase))
                continue;

            head.Append(name).Append(": ").Append(value).Append("\r\n");
        }

        if (bodyLength > 0 || Header(headers, "content-length") != null || Header(headers, "transfer-encoding") != null)
            head.Append("Content-Length: ").Append(bodyLength).Append("\r\n");

        return head.Append("\r\n").ToString();
    }

    private async Task<byte[]> ReadRequestBodyAsync(List<KeyValuePair<string, string>> headers, CancellationToken token)
    {
        if (HasToken(headers, "transfer-encoding", "chunked"))
        {
            var body = new MemoryStream();
            await _session.Client.CopyChunkedAsync(Stream.Null, body, token);
            return body.ToArray();
        }

        if (long.TryParse(Header(headers, "content-length"), out var length) && length > 0)
            return await _session.Client.ReadExactAsync((int)length, token);

        return Array.Empty<byte>();
    }

    private static List<KeyValuePair<string, string>> ParseHeaders(List<string> lines)
    {
        var headers = new List<KeyValuePair<string, string>>();

        foreach (var line in lines.Skip(1))
        {
            if (line.Length == 0)
                break;

            var separator = line.IndexOf(':');

            if (separator > 0)
                headers.Add(new(line[..separator].Trim(), line[(separator + 1)..].Trim()));
        }

        return headers;
    }

    private static void SetHeaders(List<HeaderFieldInfo> target, List<KeyValuePair<string, string>> headers)
    {
        target.Clear();
        target.AddRange(headers.Select(h => new HeaderFieldInfo(h.Key, h.Value)));
    }

    private static string? Header(List<KeyValuePair<string, string>> headers, string name)
        => headers.FirstOrDefault(h => h.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;

    private static bool HasToken(List<KeyValuePair<string, string>> headers, string name, string token)
        => headers.Any(h => h.Key.Equals(name, StringComparison.OrdinalIgnoreCase)
                            && h.Value.Split(',').Any(v => v.Trim().Equals(token, StringComparison.OrdinalIgnoreCase)));

    private static string? HostOf(string? hostHeader)
    {
        if (string.IsNullOrEmpty(hostHeader))
            return null;

        if (hostHeader.StartsWith('['))
            return hostHeader[1..hostHeader.IndexOf(']')];

        var separator = hostHeader.LastIndexOf(':');
        return separator > 0 ? hostHeader[..separator] : hostHeader;
    }

    private static int StatusOf(string head)
    {
        var parts = head.Split(' ', 3);
        return parts.Length >= 2 && int.TryParse(parts[1], out var status)
            ? status
            : throw new InvalidDataException("Malformed status line.");
    }

    private static string ReasonPhrase(int status) => status switch
    {
        200 => "OK",
        201 => "Created",
        204 => "No Content",
        301 => "Moved Permanently",
        302 => "Found",
        304 => "Not Modified",
        400 => "Bad Request",
        401 => "Unauthorized",
        403 => "Forbidden",
        404 => "Not Found",
        500 => "Internal Server Error",
        502 => "Bad Gateway",
        503 => "Service Unavailable",
        _ => "Status"
    };
}
