using System.Text.Json;
using System.Text.Json.Serialization;

namespace Draretix
{
    /// <summary>
    /// Serializer settings shared by the archive and the configuration files.
    /// </summary>
    public static class GlobalArchiveOption
    {
        /// <summary>JSON shape of configuration objects (rules, filters, actions).</summary>
        public static JsonSerializerOptions ConfigSerializerOptions { get; } = new(JsonSerializerDefaults.Web)
        {
            Converters = { new JsonStringEnumConverter() },
            AllowOutOfOrderMetadataProperties = true,
        };
    }
}
