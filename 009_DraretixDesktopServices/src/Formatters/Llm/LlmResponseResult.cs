using System.Collections.Generic;
using Draretix.Formatters;
using Draretix.Formatters.Producers.Responses;
using Draretix.Utils;

namespace Draretix.Desktop.Services.Formatters.Llm;

/// <summary>
///     Provider-neutral result for an LLM response body, carrying the text a provider produced. Extends the base
///     <see cref="FormattingResult" />.
/// </summary>
public class LlmResponseResult : FormattingResult
{
    /// <summary>
    /// Provider is fixed here and has no setter. Every other property is set afterwards and is not
    /// kept in step by this class: HasToolCalls, ToolCallCount, ToolCalls and ToolCallNames are
    /// assigned independently.
    /// </summary>
    public LlmResponseResult(string title, LlmProvider provider)
        : base(title)
    {
        Provider = provider;
    }

    /// <summary>
    /// ProviderName is this value's ToString() form, so it cannot drift from it.
    /// </summary>
    public LlmProvider Provider { get; }

    /// <summary>Provider identifier.</summary>
    public string ProviderName => Provider.ToString();

    /// <summary>True when the response came back as a Server-Sent Events stream.</summary>
    public bool WasStreamed { get; set; }

    /// <summary>The assistant's text output.</summary>
    public string ResponseText { get; set; }

    /// <summary>Model that actually served the request, as reported by the provider response body.</summary>
    public string ModelServed { get; set; }

    /// <summary>Stop / finish reason the provider gave, as it appears in the response body.</summary>
    public string StopReason { get; set; }

    /// <summary>Per-request id the provider reports inside the response body.</summary>
    public string RequestIdBody { get; set; }

    /// <summary>Per-request id the provider reports in an HTTP response header.</summary>
    public string RequestIdHeader { get; set; }

    /// <summary>Backend configuration fingerprint, where the provider exposes one.</summary>
    public string SystemFingerprint { get; set; }

    /// <summary>Reasoning / thinking output, where the provider exposes it as distinct from ResponseText.</summary>
    public string ThinkingOutput { get; set; }

    /// <summary>True when the response asks for one or more tool calls.</summary>
    public bool HasToolCalls { get; set; }

    /// <summary>How many tool calls the response made.</summary>
    public int ToolCallCount { get; set; }

    /// <summary>The tool calls the response made.</summary>
    public List<LlmToolCall> ToolCalls { get; set; }

    /// <summary>
    ///     Names of the tools the response called.
    /// </summary>
    public List<string> ToolCallNames { get; set; }

    /// <summary>Token accounting for the request, where available.</summary>
    public LlmUsage Usage { get; set; }
}
