/*
 * Builds and reads the ORIGIN line. The port is written in invariant digits and the endpoint in
 * IPEndPoint's text form, so Format's output parses back through TryParse.
 */
using System.Globalization;
using System.Net;

namespace Draretix.Interop.Tun2socks.Cli;

/// <summary>
/// The control-pipe line that reports which origin endpoint a session's upstream port belongs to:
/// <c>ORIGIN &lt;upstreamPort&gt; &lt;origin endpoint&gt;</c>.
/// </summary>
public static class TunnelOriginMessage
{
    private const string Prefix = "ORIGIN ";

    public static string Format(int upstreamPort, IPEndPoint origin) =>
        Prefix + upstreamPort.ToString(CultureInfo.InvariantCulture) + " " + origin;

    public static bool TryParse(string line, out int port, out IPEndPoint? origin)
    {
        port = 0;
        origin = null;

        if (!line.StartsWith(Prefix, StringComparison.Ordinal))
            return false;

        var rest = line.AsSpan(Prefix.Length);
        var space = rest.IndexOf(' ');

        if (space <= 0
            || !int.TryParse(rest[..space], NumberStyles.None, CultureInfo.InvariantCulture, out port)
            || !IPEndPoint.TryParse(rest[(space + 1)..], out origin))
        {
            // Both outs are reset because int.TryParse may already have set port before the
            // endpoint failed.
            port = 0;
            origin = null;
            return false;
        }

        return true;
    }
}
