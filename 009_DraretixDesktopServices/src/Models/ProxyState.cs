/*
 * Describes a proxy start outcome: an error state with a message, no endpoints and no run
 * settings, or a success state that converts bound endpoints and derives SSL and capture modes
 * from DraretixSetting.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Draretix.Core;

namespace Draretix.Desktop.Services.Models;

public class ProxyState
{
    public ProxyState(string errorMessage)
    {
        OnError = true;
        BoundConnections = new List<ProxyEndPoint>();
        Message = errorMessage;

        RunSettings = null;
    }

    public ProxyState(DraretixSetting setting, IEnumerable<IPEndPoint> endPoints)
    {
        // Each IP address is stored in its string form, so IPv4 and IPv6 endpoints both become
        // text.
        BoundConnections = endPoints.Select(b => new ProxyEndPoint(b.Address.ToString(), b.Port)).ToList();

        var sslConfig = SslConfig.NoSsl;

        // Skipping decryption takes priority, so when GlobalSkipSslDecryption is set the mode
        // stays NoSsl whatever UseBouncyCastle says.
        if (!setting.GlobalSkipSslDecryption)
        {
            sslConfig = setting.UseBouncyCastle ? SslConfig.BouncyCastle : SslConfig.OsDefault;
        }

        // OutOfProcCapture counts only when CaptureRawPacket is true; for example, false with true
        // gives None.
        var rawCaptureMode = setting.CaptureRawPacket
            ? setting.OutOfProcCapture ? RawCaptureMode.OutProcess : RawCaptureMode.InProcess
            : RawCaptureMode.None;

        RunSettings = new ProxyNetworkState(sslConfig, rawCaptureMode);
    }

    public List<ProxyEndPoint> BoundConnections { get; }

    public bool OnError { get; }

    public string? Message { get; }

    public ProxyNetworkState? RunSettings { get; }
}
