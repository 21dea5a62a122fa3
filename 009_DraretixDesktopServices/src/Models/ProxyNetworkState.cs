/*
 * Records how the proxy runs, namely its SSL mode and raw packet capture mode, plus a readable
 * label for the capture mode that is fixed at construction.
 */
using System;
using Draretix.Core;

namespace Draretix.Desktop.Services.Models;

public enum RawCaptureMode
{
    None = 0,
    InProcess = 2,
    OutProcess = 3
}

public class ProxyNetworkState
{
    public ProxyNetworkState(SslConfig sslConfig, RawCaptureMode rawCaptureMode)
    {
        SslConfig = sslConfig;
        RawCaptureMode = rawCaptureMode;

        // Any value outside the three named members, such as an integer 1 cast to the enum, throws
        // ArgumentOutOfRangeException, so an unknown mode cannot be stored.
        var rawCaptureModeInfo = rawCaptureMode switch
        {
            RawCaptureMode.None => "packet capture off",
            RawCaptureMode.InProcess => "packet capture on",
            RawCaptureMode.OutProcess => "packet capture on (out of process)",
            _ => throw new ArgumentOutOfRangeException()
        };

        FriendlyRawCaptureMode = rawCaptureModeInfo;
    }

    public SslConfig SslConfig { get; }

    public RawCaptureMode RawCaptureMode { get; }

    public string FriendlyRawCaptureMode { get; }
}
