using System.Text.Json.Serialization;

namespace Draretix.Clients.Mock
{
    /// <summary>
    /// The kind of a mocked body; it gives the default content type.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<BodyType>))]
    public enum BodyType
    {
        Text = 0,
        Json,
        Xml,
        Html,
        Binary,
    }

    /// <summary>
    /// How <see cref="MockedResponse.Content"/> is read.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<BodyContentLoadingType>))]
    public enum BodyContentLoadingType
    {
        Unknown = 0,

        /// <summary>The content is the body text (UTF-8).</summary>
        FromString,

        /// <summary>The content is the body in base64.</summary>
        FromBase64,

        /// <summary>The content is the path of a file holding the body.</summary>
        FromFile,
    }
}
