using System.Text.Json.Serialization;

namespace Draretix.Desktop.Services.Pcap.Analysis;

/// <summary>
/// Direction of an event or stream relative to a known client.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum FlowDirection
{
    /// <summary>
    /// Serialized by name, so member names form part of the stored format.
    /// </summary>
    Outbound,
    Inbound,
}
