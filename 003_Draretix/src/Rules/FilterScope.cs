using System.Text.Json.Serialization;

namespace Draretix.Rules
{
    /// <summary>
    /// The stage of the proxy pipeline at which a filter can be evaluated or an action runs, in
    /// pipeline order: a lower value is known earlier.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<FilterScope>))]
    public enum FilterScope
    {
        OnAuthorityReceived = 0,
        RequestHeaderReceivedFromClient = 1,
        RequestBodyReceivedFromClient = 2,
        ResponseHeaderReceivedFromServer = 3,
        ResponseBodyReceivedFromServer = 4,

        /// <summary>
        /// Only known once the exchange is complete (view filters); never evaluated by the proxy.
        /// </summary>
        OutOfScope = 5,

        /// <summary>
        /// Takes the scope of its siblings.
        /// </summary>
        CopySibling = 6,
    }
}
