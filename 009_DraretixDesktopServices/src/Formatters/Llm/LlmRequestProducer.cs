/*
 * Turns a captured request body into a structured summary of an OpenAI or Anthropic LLM API call.
 * Build parses the body as JSON and asks LlmDetector for the provider. It then fills an
 * LlmRequestResult with sampling fields read through small typed getters, plus system prompt,
 * message, tool, tool-choice and tool-result sections from the Extract methods. Each Extract
 * method reads the same root on its own and writes only its own properties. Build returns null
 * when the body is empty, is not JSON, or is not detected as an LLM request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Draretix.Formatters;

namespace Draretix.Desktop.Services.Formatters.Llm;

/// <summary>
/// extraFormatting producer for LLM API requests (OpenAI chat completions / Anthropic messages).
/// Parses the request body JSON and extracts sampling parameters, prompt,
/// conversation summary, and tool definitions.
/// </summary>
public class LlmRequestProducer : IExtraFormattingProducer
{
    public FormattingResultTarget Target => FormattingResultTarget.Request;

    public int InsertIndex => 1;

    /// <summary>
    /// Upper bound (in characters) for a textual preview.
    /// Above this, the preview is truncated with an ellipsis.
    /// </summary>
    private const int TextPreviewMaxLength = 128 * 1024;

    /// <summary>
    /// The result title depends on the provider: only OpenAi is labelled "OpenAI Request", and
    /// every other detected provider is labelled "Claude Request".
    /// </summary>
    public FormattingResult? Build(ExchangeInfo exchangeInfo, ProducerContext context)
    {
        if (string.IsNullOrEmpty(context.RequestBodyText))
            return null;

        JsonDocument doc;
        try
        {
            // Any parse exception is swallowed and yields null, since a body that is not JSON
            // cannot be an LLM request.
            doc = JsonDocument.Parse(context.RequestBodyText);
        }
        catch
        {
            return null;
        }

        // JsonElement values are valid only while the document is alive. Every value stored on the
        // result is therefore read out as a string, number or bool before the document is disposed
        // here.
        using (doc)
        {
            var root = doc.RootElement;

            // Detection uses both the URL and the parsed root, and the provider it reports picks
            // every later vendor-specific branch.
            if (!LlmDetector.TryDetectFromRequest(exchangeInfo.FullUrl, root, out var provider))
                return null;

            var result = new LlmRequestResult(
                provider == LlmProvider.OpenAi ? "OpenAI Request" : "Claude Request", provider);

            // These fields are read for both providers. A missing property or one of the wrong
            // JSON kind leaves the field null rather than failing.
            result.Model               = GetString(root, "model");
            result.Temperature         = GetDouble(root, "temperature");
            result.TopP                = GetDouble(root, "top_p");
            result.Stream              = GetBool(root, "stream");

            if (provider == LlmProvider.OpenAi)
            {
                result.Seed            = GetLong(root, "seed");
                // max_completion_tokens wins when both are present. For example,
                // {"max_tokens":512} alone gives 512, while adding "max_completion_tokens":1024
                // gives 1024.
                result.MaxOutputTokens = GetLong(root, "max_completion_tokens") ?? GetLong(root, "max_tokens");
                result.StopSequences   = GetStringArrayOrSingle(root, "stop");
                // Only an object-shaped response_format yields a value, taken from its "type"
                // member. A plain string response_format gives null.
                result.ResponseFormat  = GetNestedString(root, "response_format", "type");
                result.ReasoningMode   = GetString(root, "reasoning_effort");
                result.ServiceTier     = GetString(root, "service_tier");
            }
            else
            {
                // top_k is read as Int32, so a fractional value or one outside Int32 range gives
                // null.
                result.TopK            = GetInt(root, "top_k");
                result.MaxOutputTokens = GetLong(root, "max_tokens");
                result.StopSequences   = GetStringArrayOrSingle(root, "stop_sequences");
                // ReasoningMode holds thinking.type for Anthropic and reasoning_effort for OpenAI,
                // so its meaning depends on Provider.
                result.ReasoningMode   = GetNestedString(root, "thinking", "type");
                result.ThinkingBudgetTokens = GetNestedLong(root, "thinking", "budget_tokens");
            }

            ExtractSystemPrompt(root, provider, result);
            ExtractMessages(root, provider, result);
            ExtractTools(root, provider, result);
            ExtractToolChoice(root, provider, result);
            ExtractToolResults(root, provider, result);

            return result;
        }
    }

    private static void ExtractSystemPrompt(
        JsonElement root, LlmProvider provider, LlmRequestResult result)
    {
        // OpenAI carries system prompts as messages with role "system". Every such message is
        // collected in order and joined with a blank line, so system messages "A" and "B" give
        // "A\n\nB". The role match is ordinal, so "System" is not matched.
        if (provider == LlmProvider.OpenAi)
        {
            if (!root.TryGetProperty("messages", out var messages) ||
                messages.ValueKind != JsonValueKind.Array)
                return;

            var parts = new List<string>();
            foreach (var msg in messages.EnumerateArray())
            {
                if (msg.ValueKind != JsonValueKind.Object) continue;
                if (!string.Equals(GetString(msg, "role"), "system", StringComparison.Ordinal))
                    continue;

                var text = ReadMessageContentText(msg);
                if (!string.IsNullOrEmpty(text))
                    parts.Add(text!);
            }

            if (parts.Count > 0)
                result.SystemPrompt = string.Join("\n\n", parts);
        }
        else
        {
            // Anthropic carries the system prompt in a top-level "system" property, either as a
            // string or as an array of text blocks.
            if (!root.TryGetProperty("system", out var sys))
                return;

            switch (sys.ValueKind)
            {
                case JsonValueKind.String:
                    // A string is taken as is, even when empty. Other kinds, such as null or an
                    // object, fall through and leave SystemPrompt unset.
                    result.SystemPrompt = sys.GetString();
                    break;

                case JsonValueKind.Array:
                    // Non-object blocks and blocks with no non-empty "text" are skipped before the
                    // remaining texts are joined.
                    var parts = sys.EnumerateArray()
                        .Where(b => b.ValueKind == JsonValueKind.Object)
                        .Select(b => GetString(b, "text"))
                        .Where(t => !string.IsNullOrEmpty(t))
                        .ToList();
                    if (parts.Count > 0)
                        result.SystemPrompt = string.Join("\n\n", parts!);
                    break;
            }
        }
    }

    private static void ExtractMessages(
        JsonElement root, LlmProvider provider, LlmRequestResult result)
    {
        // Without a messages array, MessageCount stays 0 and Messages and MessageRoles stay null.
        if (!root.TryGetProperty("messages", out var messages) ||
            messages.ValueKind != JsonValueKind.Array)
            return;

        var summaries = new List<LlmMessageSummary>();
        var roles     = new List<string>();

        foreach (var msg in messages.EnumerateArray())
        {
            if (msg.ValueKind != JsonValueKind.Object) continue;

            // A message without a string role still gets the "(unknown)" placeholder. This keeps
            // roles and summaries the same length, so index i in each describes the same message.
            var role = GetString(msg, "role") ?? "(unknown)";

            // OpenAI appends the system prompt into the same array; already extracted separately.
            if (provider == LlmProvider.OpenAi &&
                string.Equals(role, "system", StringComparison.Ordinal))
                continue;

            roles.Add(role);

            // The preview is null when content is missing or is neither a string nor an array.
            var preview = Truncate(ReadMessageContentText(msg));
            summaries.Add(new LlmMessageSummary(role, preview));
        }

        // The count covers only object entries that were kept, so it excludes non-object items
        // and, for OpenAI, system messages.
        result.MessageCount = summaries.Count;
        result.Messages     = summaries;
        result.MessageRoles = roles;
    }

    private static void ExtractTools(
        JsonElement root, LlmProvider provider, LlmRequestResult result)
    {
        if (!root.TryGetProperty("tools", out var tools) ||
            tools.ValueKind != JsonValueKind.Array)
            return;

        var declarations = new List<LlmToolDeclaration>();

        foreach (var tool in tools.EnumerateArray())
        {
            if (tool.ValueKind != JsonValueKind.Object) continue;

            string? name, description;

            // OpenAI nests name and description under a "function" object. A tool without that
            // object is skipped, while Anthropic keeps them on the tool itself.
            if (provider == LlmProvider.OpenAi)
            {
                if (!tool.TryGetProperty("function", out var fn) ||
                    fn.ValueKind != JsonValueKind.Object)
                    continue;

                name        = GetString(fn, "name");
                description = GetString(fn, "description");
            }
            else
            {
                name        = GetString(tool, "name");
                description = GetString(tool, "description");
            }

            // Tools without a non-empty name are dropped, so ToolCount counts only named
            // declarations.
            if (!string.IsNullOrEmpty(name))
                declarations.Add(new LlmToolDeclaration(name, description));
        }

        result.ToolCount = declarations.Count;
        result.Tools     = declarations;
    }

    private static void ExtractToolChoice(
        JsonElement root, LlmProvider provider, LlmRequestResult result)
    {
        // When tool_choice is absent, every tool-choice field is left untouched. This includes
        // ParallelToolsAllowed, whose OpenAI source is read only inside this method.
        if (!root.TryGetProperty("tool_choice", out var toolChoice))
            return;

        if (provider == LlmProvider.OpenAi)
        {
            switch (toolChoice.ValueKind)
            {
                case JsonValueKind.String:
                    // "auto" / "required" / "none"
                    result.ToolChoiceMode = toolChoice.GetString();
                    break;

                case JsonValueKind.Object:
                    // An object-form OpenAI tool_choice without a string "type" is recorded as
                    // "tool", and the forced tool name comes from function.name.
                    result.ToolChoiceMode = GetString(toolChoice, "type") ?? "tool";
                    result.ForcedToolName = GetNestedString(toolChoice, "function", "name");
                    break;
            }

            result.ParallelToolsAllowed = GetBool(root, "parallel_tool_calls");
        }
        else
        {
            // Only the object form is read for Anthropic, so a string tool_choice leaves all
            // fields unset.
            if (toolChoice.ValueKind != JsonValueKind.Object)
                return;

            result.ToolChoiceMode = GetString(toolChoice, "type");

            // A forced tool name is read only when the mode is exactly "tool".
            if (string.Equals(result.ToolChoiceMode, "tool", StringComparison.Ordinal))
                result.ForcedToolName = GetString(toolChoice, "name");

            // The flag is inverted: disable_parallel_tool_use true gives ParallelToolsAllowed
            // false, and when it is absent the field stays null.
            var disableParallel = GetBool(toolChoice, "disable_parallel_tool_use");
            if (disableParallel.HasValue)
                result.ParallelToolsAllowed = !disableParallel.Value;
        }
    }

    private static void ExtractToolResults(
        JsonElement root, LlmProvider provider, LlmRequestResult result)
    {
        if (!root.TryGetProperty("messages", out var messages) ||
            messages.ValueKind != JsonValueKind.Array)
            return;

        var results  = new List<LlmToolResultSummary>();

        foreach (var msg in messages.EnumerateArray())
        {
            if (msg.ValueKind != JsonValueKind.Object) continue;

            if (provider == LlmProvider.OpenAi)
            {
                // OpenAI tool results are whole messages with role "tool", so each one yields
                // exactly one summary keyed by tool_call_id.
                if (!string.Equals(GetString(msg, "role"), "tool", StringComparison.Ordinal))
                    continue;

                var callId  = GetString(msg, "tool_call_id");
                var preview = Truncate(ReadMessageContentText(msg));
                results.Add(new LlmToolResultSummary(callId, preview));
            }
            else
            {
                // Anthropic tool results are "tool_result" blocks inside a message's content
                // array, whatever the role. One message can therefore yield several summaries.
                if (!msg.TryGetProperty("content", out var content) ||
                    content.ValueKind != JsonValueKind.Array)
                    continue;

                foreach (var block in content.EnumerateArray())
                {
                    if (block.ValueKind != JsonValueKind.Object) continue;
                    if (!string.Equals(GetString(block, "type"), "tool_result", StringComparison.Ordinal))
                        continue;

                    var toolUseId = GetString(block, "tool_use_id");
                    var preview   = Truncate(ReadToolResultContent(block));
                    results.Add(new LlmToolResultSummary(toolUseId, preview));
                }
            }
        }

        // The count is set even when zero, but ToolResults stays null when nothing was found,
        // unlike Messages, which becomes an empty list.
        result.ToolResultMessageCount = results.Count;

        if (results.Count > 0)
            result.ToolResults = results;
    }

    /// <summary>
    /// String content is returned unchanged. Array content joins the non-empty "text" of its object
    /// blocks with single spaces, so [{"text":"Hi"},{"type":"image_url"},{"text":"there"}] gives
    /// "Hi there". An array with no text gives an empty string, not null.
    /// </summary>
    private static string? ReadMessageContentText(JsonElement msg)
    {
        if (!msg.TryGetProperty("content", out var content))
            return null;

        switch (content.ValueKind)
        {
            case JsonValueKind.String:
                return content.GetString();

            case JsonValueKind.Array:
                var parts = content.EnumerateArray()
                    .Where(b => b.ValueKind == JsonValueKind.Object)
                    .Select(b => GetString(b, "text"))
                    .Where(t => !string.IsNullOrEmpty(t))
                    .Select(t => t!)
                    .ToList();
                return string.Join(" ", parts);

            default:
                return null;
        }
    }

    /// <summary>
    /// Anthropic tool_result blocks carry their payload either as a plain string
    /// or as an array of content blocks.
    /// </summary>
    private static string? ReadToolResultContent(JsonElement block)
    {
        // Same reduction as ReadMessageContentText, applied to the "content" of a tool_result
        // block: a string is returned as is and an array joins its block texts with spaces.
        if (!block.TryGetProperty("content", out var content))
            return null;

        switch (content.ValueKind)
        {
            case JsonValueKind.String:
                return content.GetString();

            case JsonValueKind.Array:
                var parts = content.EnumerateArray()
                    .Where(b => b.ValueKind == JsonValueKind.Object)
                    .Select(b => GetString(b, "text"))
                    .Where(t => !string.IsNullOrEmpty(t))
                    .Select(t => t!)
                    .ToList();
                return string.Join(" ", parts);

            default:
                return null;
        }
    }

    internal static string? GetString(JsonElement parent, string name)
    {
        // Returns null for a missing property, a JSON null, or any non-string kind; numbers are
        // not converted to text.
        return parent.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString()
            : null;
    }

    internal static bool? GetBool(JsonElement parent, string name)
    {
        // Only the JSON literals true and false count, so the string "true" or the number 1 gives
        // null.
        if (!parent.TryGetProperty(name, out var el)) return null;

        return el.ValueKind switch
        {
            JsonValueKind.True  => true,
            JsonValueKind.False => false,
            _                   => null,
        };
    }

    internal static double? GetDouble(JsonElement parent, string name)
    {
        // Any JSON number is accepted here, integer or fractional.
        return parent.TryGetProperty(name, out var el)
            && el.ValueKind == JsonValueKind.Number
            && el.TryGetDouble(out var d)
            ? d
            : (double?)null;
    }

    internal static int? GetInt(JsonElement parent, string name)
    {
        // Returns null for a missing property, a non-number, or a number that TryGetInt32 rejects,
        // such as 2.5 or one beyond Int32 range.
        return parent.TryGetProperty(name, out var el)
            && el.ValueKind == JsonValueKind.Number
            && el.TryGetInt32(out var i)
            ? i
            : (int?)null;
    }

    internal static long? GetLong(JsonElement parent, string name)
    {
        // Same rules as GetInt but with an Int64 range, used for token counts and seed.
        return parent.TryGetProperty(name, out var el)
            && el.ValueKind == JsonValueKind.Number
            && el.TryGetInt64(out var l)
            ? l
            : (long?)null;
    }

    internal static string? GetNestedString(JsonElement parent, string name, string child)
    {
        // The outer property must be an object, otherwise null is returned without looking for the
        // child.
        return parent.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Object
            ? GetString(el, child)
            : null;
    }

    internal static long? GetNestedLong(JsonElement parent, string name, string child)
    {
        // Same object check as GetNestedString before reading the child as Int64.
        return parent.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Object
            ? GetLong(el, child)
            : null;
    }

    /// <summary>
    /// OpenAI <c>stop</c> and Anthropic <c>stop_sequences</c> accept either a single
    /// string or an array of strings. Normalises both shapes to a <c>List&lt;string&gt;</c>.
    /// Returns null if the property is absent or holds no non-empty string.
    /// </summary>
    internal static List<string>? GetStringArrayOrSingle(JsonElement parent, string name)
    {
        if (!parent.TryGetProperty(name, out var el))
            return null;

        switch (el.ValueKind)
        {
            case JsonValueKind.String:
                var single = el.GetString();
                return string.IsNullOrEmpty(single) ? null : new List<string> { single! };

            case JsonValueKind.Array:
                // Non-string items and empty strings are dropped, so ["END", 5, "", "STOP"] gives
                // ["END","STOP"]. An array left empty gives null, like an absent property.
                var list = el.EnumerateArray()
                    .Where(v => v.ValueKind == JsonValueKind.String)
                    .Select(v => v.GetString())
                    .Where(s => !string.IsNullOrEmpty(s))
                    .Select(s => s!)
                    .ToList();
                return list.Count > 0 ? list : null;

            default:
                return null;
        }
    }

    private static string? Truncate(string? value)
    {
        // Null and empty input are returned unchanged, so a missing preview stays null.
        if (string.IsNullOrEmpty(value)) return value;
        // The limit is 128 * 1024 = 131072 characters. A longer text keeps its first 131072
        // characters plus the ellipsis, so the result is 131073 characters long.
        return value!.Length > TextPreviewMaxLength
            ? value.Substring(0, TextPreviewMaxLength) + "…"
            : value;
    }
}

/// <summary>
/// An LLM request result — vendor-agnostic with a <see cref="Provider"/> native
/// tag. Anthropic-only (top_k, thinking_budget_tokens) and OpenAI-only (seed,
/// reasoning_mode = reasoning_effort, response_format, service_tier) fields stay
/// null for the non-native provider.
/// </summary>
public class LlmRequestResult : FormattingResult
{
    /// <summary>
    /// The provider is fixed at construction and the title is passed to the base FormattingResult.
    /// </summary>
    public LlmRequestResult(string title, LlmProvider provider) : base(title)
    {
        Provider = provider;
    }

    public LlmProvider Provider { get; }

    /// <summary>
    /// The enum member name as text, such as "OpenAi".
    /// </summary>
    public string ProviderName => Provider.ToString();

    public string? Model { get; set; }

    public double?      Temperature        { get; set; }
    public double?      TopP               { get; set; }
    public int?         TopK               { get; set; }
    public bool?        Stream             { get; set; }
    public long?        Seed               { get; set; }
    public long?        MaxOutputTokens    { get; set; }
    /// <summary>
    /// Null when absent; otherwise it holds at least one non-empty sequence, as
    /// GetStringArrayOrSingle ensures.
    /// </summary>
    public List<string>? StopSequences     { get; set; }

    public string?              SystemPrompt  { get; set; }
    /// <summary>
    /// Set by ExtractMessages, left at 0 when there is no messages array, so zero does not tell an
    /// absent array from an empty one.
    /// </summary>
    public int                  MessageCount  { get; set; }
    public List<LlmMessageSummary>? Messages  { get; set; }
    public List<string>?        MessageRoles  { get; set; }

    public string? ResponseFormat       { get; set; }
    public string? ReasoningMode        { get; set; }
    public long?   ThinkingBudgetTokens { get; set; }
    public string? ServiceTier          { get; set; }

    /// <summary>
    /// Set by ExtractTools and counts only tools with a non-empty name.
    /// </summary>
    public int                       ToolCount          { get; set; }
    public List<LlmToolDeclaration>? Tools              { get; set; }
    public string?                   ToolChoiceMode     { get; set; }
    public string?                   ForcedToolName     { get; set; }
    public bool?                     ParallelToolsAllowed { get; set; }
    /// <summary>
    /// Counts individual tool results, which for Anthropic can exceed the number of messages
    /// containing them.
    /// </summary>
    public int                       ToolResultMessageCount { get; set; }
    public List<LlmToolResultSummary>? ToolResults      { get; set; }
}
