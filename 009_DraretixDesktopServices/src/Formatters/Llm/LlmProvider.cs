/*
 * LLM providers a formatter can use, written to JSON by name.
 */
using System.Text.Json.Serialization;

namespace Draretix.Desktop.Services.Formatters.Llm
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum LlmProvider
    {
        OpenAi,
        Claude
    }
}
