using System.Text.Json.Serialization;

namespace Draretix.Desktop.Services
{
    /// <summary>
    /// Controls what an action-driven PCAP export captures.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum PcapExportPolicy
    {
        /// <summary>
        /// Every exchange retained in the loaded archive (the current in-memory window).
        /// </summary>
        All,

        /// <summary>
        /// Only the exchanges currently displayed by the explorer filters.
        /// </summary>
        Visible
    }
}
