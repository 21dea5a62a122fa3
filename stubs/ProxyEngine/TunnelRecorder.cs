// Stand-in for the proxy engine (not in these files): relays a tunnel (CONNECT, or a SOCKS5 flow that is not plain
// HTTP) without decrypting it, and records it as one exchange on its connection.
using System.Net.Sockets;

namespace Draretix.Stubs.ProxyEngine;

internal sealed class TunnelRecorder
{
    private readonly Proxy _proxy;
    private readonly ClientSession _session;

    public TunnelRecorder(Proxy proxy, ClientSession session, string host, int port, DateTime receivedAt, string scheme)
    {
        _proxy = proxy;
        _session = session;

        var authority = host.Contains(':') ? $"[{host}]:{port}" : $"{host}:{port}";

        Exchange = new ExchangeInfo
        {
            Id = proxy.NextExchangeId(),
            KnownAuthority = host,
            KnownPort = port,
            FullUrl = authority,
            Pending = true,
            RequestHeader = new RequestHeaderInfo
            {
                Method = "CONNECT".AsMemory(),
                Path = authority.AsMemory(),
                Authority = authority.AsMemory(),
                Scheme = scheme.AsMemory()
            }
        };

        Exchange.Metrics.ReceivedFromProxy = receivedAt;
    }

    public ExchangeInfo Exchange { get; }

    public async Task FailAsync(UpstreamException ex)
    {
        Exchange.ProcessInfo = await _session.GetProcessInfoAsync(CancellationToken.None);
        Exchange.ClientErrors.Add(new ClientError(502, ex.Message, (int?)ex.SocketError));
        Exchange.Pending = false;
        _proxy.Writer.Update(Exchange);
    }

    /// <summary>Records the open tunnel (pending) before the client is told it is established.</summary>
    public async Task StartAsync(Upstream upstream, bool secure)
    {
        Exchange.ProcessInfo = await _session.GetProcessInfoAsync(CancellationToken.None);
        Exchange.ConnectionId = upstream.Info.Id;
        Exchange.Secure = secure;
        Exchange.Metrics.RequestHeaderSending = Exchange.Metrics.RequestHeaderSent = DateTime.UtcNow;
        _proxy.Writer.Update(Exchange);
    }

    /// <summary>Relays both ways until both sides finished, then records the byte counts.</summary>
    public async Task RelayAsync(Upstream upstream, bool secure)
    {
        using var _ = upstream;

        if (Exchange.ConnectionId == 0)
            await StartAsync(upstream, secure);

        Exchange.ResponseHeader = new ResponseHeaderInfo { StatusCode = 200 };
        Exchange.Metrics.ResponseHeaderStart = Exchange.Metrics.ResponseHeaderEnd = DateTime.UtcNow;

        var toServer = Pump(_session.Client, upstream.Connection.Stream, upstream.Socket);
        var toClient = Pump(upstream.Connection, _session.Stream, _session.Socket);

        try
        {
            await Task.WhenAll(toServer, toClient);
        }
        catch (Exception ex)
        {
            Exchange.ClientErrors.Add(new ClientError(502, $"Tunnel to {Exchange.FullUrl} broken: {ex.Message}"));
        }

        Exchange.Sent = toServer.IsCompletedSuccessfully ? toServer.Result : 0;
        Exchange.Received = toClient.IsCompletedSuccessfully ? toClient.Result : 0;
        Exchange.Metrics.RequestBodySent = Exchange.Metrics.ResponseBodyEnd = DateTime.UtcNow;
        Exchange.Pending = false;
        _proxy.Writer.Update(Exchange);
    }

    private static async Task<long> Pump(BufferedConnection source, Stream destination, Socket destinationSocket)
    {
        var total = await source.CopyToEndAsync(destination, null, CancellationToken.None);

        try
        {
            destinationSocket.Shutdown(SocketShutdown.Send);
        }
        catch (SocketException)
        {
        }

        return total;
    }
}
