namespace Draretix.Formatters.Metrics;

/// <summary>
/// The phases of an exchange in milliseconds, from its metrics and its connection. A phase is null when one of its
/// ends was not recorded; the connection phases (DNS, TCP, TLS) are null on a reused connection.
/// </summary>
public class ExchangeMetricInfo
{
    public ExchangeMetricInfo(int exchangeId, ExchangeMetrics metrics, ConnectionInfo? connection)
    {
        ExchangeId = exchangeId;

        var newConnection = connection != null && !metrics.ReusingConnection;

        if (newConnection)
        {
            Dns = Diff(connection!.DnsSolveStart, connection.DnsSolveEnd);
            TcpHandShake = Diff(connection.TcpConnectionOpening, connection.TcpConnectionOpened);
            SslHandShake = Diff(connection.SslNegotiationStart, connection.SslNegotiationEnd);
        }

        // Waiting in the proxy before the connection work (a new connection) or before sending (a reused one).
        var queueEnd = newConnection
            ? First(connection!.DnsSolveStart, connection.TcpConnectionOpening, metrics.RequestHeaderSending)
            : metrics.RequestHeaderSending;

        Queued = Diff(metrics.ReceivedFromProxy, queueEnd);
        RequestHeader = Diff(metrics.RequestHeaderSending, metrics.RequestHeaderSent);
        RequestBody = Diff(metrics.RequestHeaderSent, metrics.RequestBodySent);
        Waiting = Diff(metrics.RequestBodySent, metrics.ResponseHeaderStart);
        ReceivingHeader = Diff(metrics.ResponseHeaderStart, metrics.ResponseHeaderEnd);
        ReceivingBody = Diff(metrics.ResponseHeaderEnd, metrics.ResponseBodyEnd);
        OverAllDuration = Diff(metrics.ReceivedFromProxy, metrics.ResponseBodyEnd);
    }

    public int ExchangeId { get; }

    public int? Queued { get; }

    public int? Dns { get; }

    public int? TcpHandShake { get; }

    public int? SslHandShake { get; }

    public int? RequestHeader { get; }

    public int? RequestBody { get; }

    public int? Waiting { get; }

    public int? ReceivingHeader { get; }

    public int? ReceivingBody { get; }

    public int? OverAllDuration { get; }

    private static DateTime First(params DateTime[] values)
        => values.FirstOrDefault(v => v != default);

    private static int? Diff(DateTime start, DateTime end)
        => start == default || end == default ? null : (int)(end - start).TotalMilliseconds;
}
