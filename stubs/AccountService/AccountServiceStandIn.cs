// Stand-in for the account and licence service that HttpHelper (009 Services.Auth) calls, which cannot be had
// (PLAN.md, "Stand-ins"). A plain HTTP/1.1 server on loopback that refuses every sign-in and licence request, in
// the shapes the callers read:
//   GET  desktop-sub/info       -> 401, null                                         (IdentityManager: no user info)
//   GET  desktop-sub/check      -> 403, {"base64Certificate":null}                    (RequestValidLicense: false)
//   POST desktop-sub/auth/?ek=… -> 401, {"success":false,"desktopTokenValue":null}   (EphemeralKeyClient: no token)
// anything else -> 404. It issues no token and no certificate. Point HttpHelper at it with DRARETIX_ACCOUNT_URL=BaseUrl.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Draretix.Stubs.AccountService;

/// <summary>
/// A request as received: method, target (path and query, as sent) and the DRARETIX-DESKTOP-AUTH-KEY header.
/// </summary>
public record AccountServiceRequest(string Method, string Target, string? AuthKey);

public sealed class AccountServiceStandIn : IDisposable
{
    private const int MaxHeaderBytes = 64 * 1024;

    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly ConcurrentQueue<AccountServiceRequest> _requests = new();

    private AccountServiceStandIn(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint) _listener.LocalEndpoint).Port}/";
        _ = AcceptLoop();
    }

    /// <summary>
    /// Listens on 127.0.0.1 at the given port (0: any free port).
    /// </summary>
    public static AccountServiceStandIn Start(int port = 0) => new(port);

    /// <summary>
    /// Ends with '/', as HttpHelper appends paths to it.
    /// </summary>
    public string BaseUrl { get; }

    public IReadOnlyCollection<AccountServiceRequest> Requests => _requests;

    private async Task AcceptLoop()
    {
        while (!_stop.IsCancellationRequested) {
            TcpClient client;

            try {
                client = await _listener.AcceptTcpClientAsync(_stop.Token);
            }
            catch (Exception) {
                return;
            }

            _ = Serve(client);
        }
    }

    private async Task Serve(TcpClient client)
    {
        using (client) {
            try {
                var stream = client.GetStream();
                var head = await ReadHead(stream);

                if (head == null)
                    return;

                var lines = head.Split("\r\n");
                var requestLine = lines[0].Split(' ');

                if (requestLine.Length < 3)
                    return;

                var headers = lines.Skip(1)
                                   .Select(l => l.Split(':', 2))
                                   .Where(p => p.Length == 2)
                                   .GroupBy(p => p[0].Trim(), StringComparer.OrdinalIgnoreCase)
                                   .ToDictionary(g => g.Key, g => g.First()[1].Trim(), StringComparer.OrdinalIgnoreCase);

                // The body (if any) is read and ignored: no request carries anything that could change the answer.
                if (headers.TryGetValue("Content-Length", out var lengthText) && int.TryParse(lengthText, out var length))
                    await stream.ReadExactlyAsync(new byte[Math.Min(length, MaxHeaderBytes)], _stop.Token);

                var method = requestLine[0];
                var target = requestLine[1];
                headers.TryGetValue("DRARETIX-DESKTOP-AUTH-KEY", out var authKey);

                _requests.Enqueue(new AccountServiceRequest(method, target, authKey));

                var (status, body) = Answer(method, target.Split('?')[0]);
                var bodyBytes = Encoding.UTF8.GetBytes(body);
                var response = $"HTTP/1.1 {(int) status} {status}\r\nContent-Type: application/json\r\n" +
                               $"Content-Length: {bodyBytes.Length}\r\nConnection: close\r\n\r\n";

                await stream.WriteAsync(Encoding.ASCII.GetBytes(response), _stop.Token);
                await stream.WriteAsync(bodyBytes, _stop.Token);
            }
            catch (Exception) {
                // A broken or cancelled connection is dropped.
            }
        }
    }

    private static (HttpStatusCode, string) Answer(string method, string path)
    {
        return (method, path.TrimStart('/').TrimEnd('/')) switch {
            ("GET", "desktop-sub/info") => (HttpStatusCode.Unauthorized, "null"),
            ("GET", "desktop-sub/check") => (HttpStatusCode.Forbidden, "{\"base64Certificate\":null}"),
            ("POST", "desktop-sub/auth") => (HttpStatusCode.Unauthorized, "{\"success\":false,\"desktopTokenValue\":null}"),
            _ => (HttpStatusCode.NotFound, "")
        };
    }

    /// <summary>
    /// The request line and headers up to the blank line, or null when the connection ends first.
    /// </summary>
    private async Task<string?> ReadHead(NetworkStream stream)
    {
        var buffer = new List<byte>();
        var one = new byte[1];

        while (buffer.Count < MaxHeaderBytes) {
            if (await stream.ReadAsync(one, _stop.Token) == 0)
                return null;

            buffer.Add(one[0]);

            if (buffer.Count >= 4 && buffer[^4] == '\r' && buffer[^3] == '\n' && buffer[^2] == '\r' && buffer[^1] == '\n')
                return Encoding.ASCII.GetString(buffer.ToArray(), 0, buffer.Count - 4);
        }

        return null;
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
        _stop.Dispose();
    }
}
