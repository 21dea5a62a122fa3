/*
 * Turns a captured HTTP response from an LLM chat API into a structured summary of the model
 * output, stop reason, tool calls, request ids and token usage. Build parses the response body; if
 * the body is a server-sent-event transcript, it first rebuilds one complete JSON message from the
 * events. LlmDetector then decides from the URL, the request JSON and the response JSON whether
 * the exchange is OpenAI or Claude. The matching Fill method reads that provider's fields into an
 * LlmResponseResult. Both the direct path and the stream path end at the same Fill methods,
 * because the rebuilt stream JSON uses the same shape as a non-streamed reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Draretix.Formatters;

namespace Draretix.Desktop.Services.Formatters.Llm;

public class LlmResponseProducer : IExtraFormattingProducer
{
    /// <summary>
    /// Shared pretty-print settings, used to re-serialize tool-call arguments for both providers so
    /// they are shown indented.
    /// </summary>
    private static readonly JsonSerializerOptions IndentedOptions = new() { WriteIndented = true };

    public FormattingResultTarget Target => FormattingResultTarget.Response;

    public int InsertIndex => 1;

    /// <summary>
    /// Returns null, meaning no extra formatting, when the body is empty, cannot be parsed as JSON
    /// or an SSE transcript, or is not recognised as an LLM response.
    /// </summary>
    public FormattingResult? Build(ExchangeInfo exchangeInfo, ProducerContext context)
    {
        var raw = context.ResponseBodyText;

        if (string.IsNullOrEmpty(raw))
            return null;

        // The request body is parsed only as a detection hint; a missing or invalid request leaves
        // requestRoot null and detection relies on the URL and response alone.
        JsonElement? requestRoot = null;
        JsonDocument? requestDocument = null;

        if (!string.IsNullOrEmpty(context.RequestBodyText))
        {
            try
            {
                requestDocument = JsonDocument.Parse(context.RequestBodyText);
                requestRoot = requestDocument.RootElement;
            }
            catch
            {
                requestDocument = null;
            }
        }

        // The request document must stay alive until detection has read requestRoot, so it is
        // disposed in the finally block, which runs after every return below.
        try
        {
            var isStream = LooksLikeSse(raw, exchangeInfo);

            JsonDocument? outputDoc;
            var wasStreamed = false;

            if (isStream)
            {
                // A transcript that matches neither the Claude nor the OpenAI event shape yields
                // null, and so does reassembled text that fails to parse.
                var reassembled = TryReassembleStream(raw);
                if (reassembled is null) return null;

                try
                {
                    outputDoc = JsonDocument.Parse(reassembled);
                }
                catch
                {
                    return null;
                }

                wasStreamed = true;
            }
            else
            {
                try
                {
                    outputDoc = JsonDocument.Parse(raw);
                }
                catch
                {
                    return null;
                }
            }

            using (outputDoc)
            {
                var root = outputDoc.RootElement;

                // Only OpenAi is tested by name; any other provider reported by the detector is
                // labelled and filled as Claude.
                if (!LlmDetector.TryDetectFromResponse(
                        exchangeInfo.FullUrl, requestRoot, root, out var provider))
                    return null;

                var providerLabel = provider == LlmProvider.OpenAi
                    ? "OpenAI Response"
                    : "Claude Response";

                // Model and id come from the top-level response fields; the request id comes from
                // a provider-specific response header.
                var result = new LlmResponseResult(providerLabel, provider)
                {
                    WasStreamed = wasStreamed,
                    ModelServed = LlmRequestProducer.GetString(root, "model"),
                    RequestIdBody = LlmRequestProducer.GetString(root, "id"),
                    RequestIdHeader = ReadRequestIdHeader(exchangeInfo, provider),
                };

                if (provider == LlmProvider.OpenAi)
                    FillOpenAi(root, result);
                else
                    FillClaude(root, result);

                return result;
            }
        }
        finally
        {
            requestDocument?.Dispose();
        }
    }

    // ---------------------------------------------------------------------
    // OpenAI response (non-streaming, or reassembled streaming)
    // ---------------------------------------------------------------------

    private static void FillOpenAi(in JsonElement root, LlmResponseResult result)
    {
        result.SystemFingerprint = LlmRequestProducer.GetString(root, "system_fingerprint");

        if (root.TryGetProperty("choices", out var choices)
            && choices.ValueKind == JsonValueKind.Array)
        {
            var texts = new List<string>();
            var toolCalls = new List<LlmToolCall>();
            string? firstFinishReason = null;

            foreach (var choice in choices.EnumerateArray())
            {
                if (choice.ValueKind != JsonValueKind.Object)
                    continue;

                // Stays unset until a choice produces a value, so later choices cannot override an
                // earlier finish reason.
                if (firstFinishReason is null)
                    firstFinishReason = LlmRequestProducer.GetString(choice, "finish_reason");

                // A choice with no message object still counts toward the finish reason but adds
                // no text or tool calls.
                if (!choice.TryGetProperty("message", out var message)
                    || message.ValueKind != JsonValueKind.Object)
                    continue;

                if (message.TryGetProperty("content", out var content)
                    && content.ValueKind == JsonValueKind.String)
                {
                    var text = content.GetString();
                    if (!string.IsNullOrEmpty(text))
                        texts.Add(text!);
                }

                if (message.TryGetProperty("tool_calls", out var toolCallsElement)
                    && toolCallsElement.ValueKind == JsonValueKind.Array)
                {
                    foreach (var tc in toolCallsElement.EnumerateArray())
                    {
                        if (tc.ValueKind != JsonValueKind.Object)
                            continue;

                        var cid = LlmRequestProducer.GetString(tc, "id");

                        if (!tc.TryGetProperty("function", out var function)
                            || function.ValueKind != JsonValueKind.Object)
                            continue;

                        var name = LlmRequestProducer.GetString(function, "name");
                        // Tool calls without a function name are dropped; a missing id is kept as
                        // null.
                        if (string.IsNullOrEmpty(name))
                            continue;

                        var arguments = LlmRequestProducer.GetString(function, "arguments");
                        toolCalls.Add(new LlmToolCall(cid, name!, NormalizeArgumentsFromString(arguments)));
                    }
                }
            }

            if (texts.Count > 0)
                result.ResponseText = string.Join("\n", texts);

            result.StopReason = firstFinishReason;

            // HasToolCalls is true only when calls were found and the finish reason is exactly
            // "tool_calls"; calls found under another reason still fill the count and lists.
            if (toolCalls.Count > 0)
            {
                result.HasToolCalls = string.Equals(firstFinishReason, "tool_calls", StringComparison.Ordinal);
                result.ToolCallCount = toolCalls.Count;
                result.ToolCalls = toolCalls;
                result.ToolCallNames = toolCalls.Select(t => t.Name).ToList();
            }
        }

        // Usage is read even when there is no choices array.
        result.Usage = ReadOpenAiUsage(root);
    }

    private static LlmUsage? ReadOpenAiUsage(in JsonElement root)
    {
        // Returns null when usage is absent or not an object; each count stays null when its own
        // field is missing.
        if (!root.TryGetProperty("usage", out var usage) || usage.ValueKind != JsonValueKind.Object)
            return null;

        return new LlmUsage
        {
            InputTokens = LlmRequestProducer.GetLong(usage, "prompt_tokens"),
            OutputTokens = LlmRequestProducer.GetLong(usage, "completion_tokens"),
            TotalTokens = LlmRequestProducer.GetLong(usage, "total_tokens"),
            CachedInputTokens = LlmRequestProducer.GetNestedLong(usage, "prompt_tokens_details", "cached_tokens"),
            ReasoningTokens = LlmRequestProducer.GetNestedLong(usage, "completion_tokens_details", "reasoning_tokens"),
        };
    }

    // ---------------------------------------------------------------------
    // Anthropic Claude response (non-streaming, or reassembled streaming)
    // ---------------------------------------------------------------------

    private static void FillClaude(in JsonElement root, LlmResponseResult result)
    {
        // Reads a Claude message object, whose content is an array of typed blocks. Text blocks
        // are joined with newlines and thinking blocks with blank lines; tool_use blocks become
        // tool calls.
        result.StopReason = LlmRequestProducer.GetString(root, "stop_reason");

        if (root.TryGetProperty("content", out var content)
            && content.ValueKind == JsonValueKind.Array)
        {
            var texts = new List<string>();
            var thinking = new List<string>();
            var toolCalls = new List<LlmToolCall>();

            foreach (var block in content.EnumerateArray())
            {
                if (block.ValueKind != JsonValueKind.Object)
                    continue;

                var type = LlmRequestProducer.GetString(block, "type");

                switch (type)
                {
                    case "text":
                        var text = LlmRequestProducer.GetString(block, "text");
                        // In this switch, continue skips the rest of the current block, so empty
                        // text or thinking blocks add nothing.
                        if (string.IsNullOrEmpty(text))
                            continue;

                        texts.Add(text!);
                        break;

                    case "thinking":
                        var thought = LlmRequestProducer.GetString(block, "thinking");
                        if (string.IsNullOrEmpty(thought))
                            continue;

                        thinking.Add(thought!);
                        break;

                    case "tool_use":
                        var id = LlmRequestProducer.GetString(block, "id");
                        var name = LlmRequestProducer.GetString(block, "name");

                        if (string.IsNullOrEmpty(name))
                            continue;

                        string? argumentsJson = null;
                        // The input object is re-serialized indented; when there is no input
                        // property, the arguments stay null.
                        if (block.TryGetProperty("input", out var input))
                            argumentsJson = JsonSerializer.Serialize(input, IndentedOptions);

                        toolCalls.Add(new LlmToolCall(id, name!, argumentsJson));
                        break;
                }
            }

            if (texts.Count > 0)
                result.ResponseText = string.Join("\n", texts);

            if (thinking.Count > 0)
                result.ThinkingOutput = string.Join("\n\n", thinking);

            if (toolCalls.Count > 0)
            {
                // Same rule as the OpenAI path: HasToolCalls depends on stop_reason being exactly
                // "tool_use", while the count and lists are set whenever calls exist.
                result.HasToolCalls = string.Equals(result.StopReason, "tool_use", StringComparison.Ordinal);
                result.ToolCallCount = toolCalls.Count;
                result.ToolCalls = toolCalls;
                result.ToolCallNames = toolCalls.Select(t => t.Name).ToList();
            }
        }

        result.Usage = ReadClaudeUsage(root);
    }

    private static LlmUsage? ReadClaudeUsage(in JsonElement root)
    {
        if (!root.TryGetProperty("usage", out var usage) || usage.ValueKind != JsonValueKind.Object)
            return null;

        var input = LlmRequestProducer.GetLong(usage, "input_tokens");
        var output = LlmRequestProducer.GetLong(usage, "output_tokens");
        var cacheRead = LlmRequestProducer.GetLong(usage, "cache_read_input_tokens");
        var cacheWrite = LlmRequestProducer.GetLong(usage, "cache_creation_input_tokens");

        // The total stays null only when all four counts are missing. Missing counts are treated
        // as zero, so input 10, output 5 and cache read 100 with no cache write gives a total of
        // 115.
        long? total = null;
        if (input.HasValue || output.HasValue || cacheRead.HasValue || cacheWrite.HasValue)
            total = (input ?? 0) + (output ?? 0) + (cacheRead ?? 0) + (cacheWrite ?? 0);

        return new LlmUsage
        {
            InputTokens = input,
            OutputTokens = output,
            TotalTokens = total,
            CachedInputTokens = cacheRead,
            CacheCreationInputTokens = cacheWrite,
        };
    }

    // ---------------------------------------------------------------------
    // SSE stream handling
    // ---------------------------------------------------------------------

    private static bool LooksLikeSse(string text, in ExchangeInfo exchangeInfo)
    {
        var headerCheck = exchangeInfo.ResponseHeader?.Headers;

        if (headerCheck is not null)
        {
            foreach (var header in headerCheck)
            {
                if (!header.Name.Span.Equals("content-type", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (header.Value.Span.Contains("text/event-stream", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }

        var trimmed = text.AsSpan().TrimStart();
        return trimmed.StartsWith("data:", StringComparison.Ordinal)
            || trimmed.StartsWith("event:", StringComparison.Ordinal);
    }

    /// <summary>
    /// Parses a buffered SSE transcript into a synthesized JSON document. Returns
    /// <c>null</c> when the transcript is empty or matches neither protocol shape.
    /// </summary>
    private static string? TryReassembleStream(string text)
    {
        // Each entry is one SSE event: its optional event name and its data lines joined with
        // newlines.
        var events = new List<(string? Event, string Data)>();
        string? currentEvent = null;
        var currentData = new StringBuilder();

        void FlushCurrent()
        {
            // An event with no data lines is not recorded, and the pending event name is not
            // cleared, so it carries over to the next data block.
            if (currentData.Length == 0)
                return;

            events.Add((currentEvent, currentData.ToString()));
            currentEvent = null;
            currentData.Clear();
        }

        // Splitting on '\n' and then trimming '\r' accepts both LF and CRLF transcripts.
        foreach (var line in text.Split('\n'))
        {
            var trimmedLine = line.TrimEnd('\r');

            // A blank line ends the current event, following SSE framing.
            if (string.IsNullOrEmpty(trimmedLine))
            {
                FlushCurrent();
                continue;
            }

            if (trimmedLine.StartsWith("event:", StringComparison.Ordinal))
            {
                currentEvent = trimmedLine.Substring("event:".Length).Trim();
                continue;
            }

            // Multiple data lines in one event are joined with '\n'. For example, "data: a" and
            // "data: b" become "a\nb".
            if (trimmedLine.StartsWith("data:", StringComparison.Ordinal))
            {
                if (currentData.Length > 0)
                    currentData.Append('\n');

                currentData.Append(trimmedLine.Substring("data:".Length).TrimStart());
                continue;
            }
        }

        // Flushes a final event that was not followed by a blank line.
        FlushCurrent();

        if (events.Count == 0)
            return null;

        // Claude is tried first because it is recognised by event names. OpenAI streams carry no
        // such names, so they fall through to the OpenAI rebuild.
        var reassembled = TryReassembleClaude(events);
        if (reassembled is not null)
            return reassembled;

        return TryReassembleOpenAi(events);
    }

    /// <summary>
    /// Folds OpenAI chat-completion chunks into a single non-streamed response object. Content
    /// deltas are concatenated in order, and tool-call fragments are grouped by their index. The
    /// last usage object seen wins.
    /// </summary>
    private static string? TryReassembleOpenAi(List<(string? Event, string Data)> events)
    {
        string? id = null;
        string? model = null;
        string? systemFingerprint = null;
        string? finishReason = null;
        var content = new StringBuilder();
        JsonElement? lastUsageElement = null;
        var toolCallBuilders = new Dictionary<int, (string? Id, string? Name, StringBuilder Arguments)>();

        var sawAnyChunk = false;
        JsonDocument? usageOwnedDoc = null;

        foreach (var evt in events)
        {
            // The "[DONE]" sentinel and any data that is not JSON are skipped rather than ending
            // the rebuild.
            if (string.Equals(evt.Data, "[DONE]", StringComparison.Ordinal))
                continue;

            JsonDocument chunkDoc;

            try
            {
                chunkDoc = JsonDocument.Parse(evt.Data);
            }
            catch
            {
                continue;
            }

            using (chunkDoc)
            {
                var root = chunkDoc.RootElement;

                if (root.ValueKind != JsonValueKind.Object)
                    continue;

                // A chunk counts only if it has choices or usage; otherwise the result is null
                // when no chunk qualifies.
                if (!root.TryGetProperty("choices", out var choices)
                    && !root.TryGetProperty("usage", out _))
                    continue;

                sawAnyChunk = true;

                // id, model and system_fingerprint are taken from the first chunk that carries
                // each of them.
                if (id is null)
                    id = LlmRequestProducer.GetString(root, "id");

                if (model is null)
                    model = LlmRequestProducer.GetString(root, "model");

                if (systemFingerprint is null)
                    systemFingerprint = LlmRequestProducer.GetString(root, "system_fingerprint");

                if (root.TryGetProperty("usage", out var usage)
                    && usage.ValueKind == JsonValueKind.Object)
                {
                    // chunkDoc is disposed at the end of this iteration, so usage is copied into
                    // its own document to keep lastUsageElement valid until it is written. The
                    // previous copy is disposed first.
                    usageOwnedDoc?.Dispose();
                    usageOwnedDoc = JsonDocument.Parse(usage.GetRawText());
                    lastUsageElement = usageOwnedDoc.RootElement;
                }

                if (!root.TryGetProperty("choices", out var choicesElement)
                    || choicesElement.ValueKind != JsonValueKind.Array)
                    continue;

                foreach (var choice in choicesElement.EnumerateArray())
                {
                    if (choice.ValueKind != JsonValueKind.Object)
                        continue;

                    var fr = LlmRequestProducer.GetString(choice, "finish_reason");
                    // Unlike the non-streamed path, the last non-empty finish_reason wins, since
                    // it normally arrives on the final chunk.
                    if (!string.IsNullOrEmpty(fr))
                        finishReason = fr;

                    if (!choice.TryGetProperty("delta", out var delta)
                        || delta.ValueKind != JsonValueKind.Object)
                        continue;

                    if (delta.TryGetProperty("content", out var contentElement)
                        && contentElement.ValueKind == JsonValueKind.String)
                    {
                        content.Append(contentElement.GetString());
                    }

                    if (delta.TryGetProperty("tool_calls", out var toolCallDeltas)
                        && toolCallDeltas.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var tc in toolCallDeltas.EnumerateArray())
                        {
                            if (tc.ValueKind != JsonValueKind.Object)
                                continue;

                            // A missing index is treated as 0. Fragments with the same index
                            // extend the same call: arguments "{\"a\":" then "1}" build
                            // "{\"a\":1}".
                            var index = LlmRequestProducer.GetInt(tc, "index") ?? 0;

                            // A new entry starts with empty id and name, so a call whose id or
                            // name never arrives is written with empty strings.
                            if (!toolCallBuilders.TryGetValue(index, out var entry))
                                entry = (string.Empty, string.Empty, new StringBuilder());

                            var tcId = LlmRequestProducer.GetString(tc, "id");
                            if (!string.IsNullOrEmpty(tcId))
                                entry.Id = tcId;

                            if (tc.TryGetProperty("function", out var fn)
                                && fn.ValueKind == JsonValueKind.Object)
                            {
                                var fnName = LlmRequestProducer.GetString(fn, "name");
                                if (!string.IsNullOrEmpty(fnName))
                                    entry.Name = fnName;

                                var fnArgs = LlmRequestProducer.GetString(fn, "arguments");
                                if (!string.IsNullOrEmpty(fnArgs))
                                    entry.Arguments.Append(fnArgs);
                            }

                            // The tuple is a value copy, so it must be stored back for the id and
                            // name changes to persist; the StringBuilder is shared either way.
                            toolCallBuilders[index] = entry;
                        }
                    }
                }
            }
        }

        if (!sawAnyChunk)
            return null;

        using var ms = new MemoryStream();

        using (var writer = new Utf8JsonWriter(ms))
        {
            writer.WriteStartObject();

            if (id is not null)
                writer.WriteString("id", id);

            if (model is not null)
                writer.WriteString("model", model);

            if (systemFingerprint is not null)
                writer.WriteString("system_fingerprint", systemFingerprint);

            // A single choice is always written, even when no content or tool calls arrived, so
            // FillOpenAi sees the usual choices[0].message shape.
            writer.WriteStartArray("choices");
            writer.WriteStartObject();

            if (finishReason is not null)
                writer.WriteString("finish_reason", finishReason);

            writer.WriteStartObject("message");

            if (content.Length > 0)
                writer.WriteString("content", content.ToString());

            if (toolCallBuilders.Count > 0)
            {
                writer.WriteStartArray("tool_calls");

                // Sorting by index restores call order regardless of the order in which fragments
                // arrived.
                foreach (var kv in toolCallBuilders.OrderBy(k => k.Key))
                {
                    writer.WriteStartObject();
                    writer.WriteString("id", kv.Value.Id);
                    writer.WriteString("type", "function");
                    writer.WriteStartObject("function");
                    writer.WriteString("name", kv.Value.Name);
                    writer.WriteString("arguments", kv.Value.Arguments.ToString());
                    writer.WriteEndObject();
                    writer.WriteEndObject();
                }

                writer.WriteEndArray();
            }

            writer.WriteEndObject();
            writer.WriteEndObject();
            writer.WriteEndArray();

            if (lastUsageElement is { } usageElement)
            {
                writer.WritePropertyName("usage");
                usageElement.WriteTo(writer);
            }

            writer.WriteEndObject();
        }

        // Disposed only after the writer is flushed and closed, because usageElement reads from
        // this document.
        usageOwnedDoc?.Dispose();

        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// Rebuilds a Claude message from the Anthropic stream events. It returns null unless at least
    /// one message_start, content_block_delta or message_delta event is present. Blocks are keyed
    /// by their index and emitted in ascending order.
    /// </summary>
    private static string? TryReassembleClaude(List<(string? Event, string Data)> events)
    {
        var sawClaudeEvent = events.Any(e =>
            string.Equals(e.Event, "message_start", StringComparison.Ordinal)
            || string.Equals(e.Event, "content_block_delta", StringComparison.Ordinal)
            || string.Equals(e.Event, "message_delta", StringComparison.Ordinal));

        if (!sawClaudeEvent)
            return null;

        var blocks = new Dictionary<int, ClaudeBlockBuilder>();
        string? id = null;
        string? model = null;
        string? stopReason = null;
        // Counters are summed across events: input and cache counts come from message_start, and
        // output counts are added up over every message_delta usage.
        long inputTokens = 0;
        long outputTokens = 0;
        long cacheReadTokens = 0;
        long cacheWriteTokens = 0;
        var sawUsage = false;

        foreach (var evt in events)
        {
            // Unparsable event data is skipped. Events with other names, such as ping or
            // message_stop, are parsed and then ignored by the switch.
            JsonDocument doc;

            try
            {
                doc = JsonDocument.Parse(evt.Data);
            }
            catch
            {
                continue;
            }

            using (doc)
            {
                var root = doc.RootElement;
                var eventType = evt.Event;

                switch (eventType)
                {
                    case "message_start":
                    {
                        if (!root.TryGetProperty("message", out var message)
                            || message.ValueKind != JsonValueKind.Object)
                            break;

                        if (id is null)
                            id = LlmRequestProducer.GetString(message, "id");

                        if (model is null)
                            model = LlmRequestProducer.GetString(message, "model");

                        if (!message.TryGetProperty("usage", out var usage)
                            || usage.ValueKind != JsonValueKind.Object)
                            break;

                        sawUsage = true;
                        inputTokens += LlmRequestProducer.GetLong(usage, "input_tokens") ?? 0;
                        cacheReadTokens += LlmRequestProducer.GetLong(usage, "cache_read_input_tokens") ?? 0;
                        cacheWriteTokens += LlmRequestProducer.GetLong(usage, "cache_creation_input_tokens") ?? 0;
                        break;
                    }

                    case "content_block_start":
                    {
                        var index = LlmRequestProducer.GetInt(root, "index") ?? 0;

                        if (!root.TryGetProperty("content_block", out var block))
                            break;

                        // Here continue moves on to the next event; the document is still disposed
                        // when the using block is left.
                        if (block.ValueKind != JsonValueKind.Object)
                            continue;

                        // A block may already exist if a delta arrived before its start event; the
                        // start event then fills in its type and tool fields.
                        var builder = GetOrCreateBlock(blocks, index);
                        builder.Type = LlmRequestProducer.GetString(block, "type");

                        if (builder.Type == "tool_use")
                        {
                            builder.ToolUseId = LlmRequestProducer.GetString(block, "id");
                            builder.ToolUseName = LlmRequestProducer.GetString(block, "name");
                        }

                        break;
                    }

                    case "content_block_delta":
                    {
                        var index = LlmRequestProducer.GetInt(root, "index") ?? 0;

                        if (!root.TryGetProperty("delta", out var delta))
                            break;

                        if (delta.ValueKind != JsonValueKind.Object)
                            continue;

                        var builder = GetOrCreateBlock(blocks, index);
                        var deltaType = LlmRequestProducer.GetString(delta, "type");

                        switch (deltaType)
                        {
                            case "text_delta":
                                // Text, thinking and partial tool JSON are appended in arrival
                                // order to the block's own buffer.
                                builder.Text.Append(LlmRequestProducer.GetString(delta, "text"));
                                break;

                            case "thinking_delta":
                                builder.Thinking.Append(LlmRequestProducer.GetString(delta, "thinking"));
                                break;

                            case "input_json_delta":
                                builder.ToolUseJson.Append(LlmRequestProducer.GetString(delta, "partial_json"));
                                break;
                        }

                        break;
                    }

                    case "message_delta":
                    {
                        if (root.TryGetProperty("delta", out var delta)
                            && delta.ValueKind == JsonValueKind.Object
                            && stopReason is null)
                        {
                            stopReason = LlmRequestProducer.GetString(delta, "stop_reason");
                        }

                        if (root.TryGetProperty("usage", out var usage)
                            && usage.ValueKind == JsonValueKind.Object)
                        {
                            sawUsage = true;
                            outputTokens += LlmRequestProducer.GetLong(usage, "output_tokens") ?? 0;
                        }

                        break;
                    }
                }
            }
        }

        using var ms = new MemoryStream();

        using (var writer = new Utf8JsonWriter(ms))
        {
            writer.WriteStartObject();

            if (id is not null)
                writer.WriteString("id", id);

            if (model is not null)
                writer.WriteString("model", model);

            // type and role are always written so the output has the same shape as a non-streamed
            // Claude message.
            writer.WriteString("type", "message");
            writer.WriteString("role", "assistant");

            if (stopReason is not null)
                writer.WriteString("stop_reason", stopReason);

            writer.WriteStartArray("content");

            foreach (var kv in blocks.OrderBy(k => k.Key))
            {
                var builder = kv.Value;

                writer.WriteStartObject();

                // A block whose type is missing or not one of these three is written as an empty
                // object, which FillClaude then skips because it has no type.
                switch (builder.Type)
                {
                    case "text":
                        writer.WriteString("type", "text");
                        writer.WriteString("text", builder.Text.ToString());
                        break;

                    case "thinking":
                        writer.WriteString("type", "thinking");
                        writer.WriteString("thinking", builder.Thinking.ToString());
                        break;

                    case "tool_use":
                        writer.WriteString("type", "tool_use");

                        if (!string.IsNullOrEmpty(builder.ToolUseId))
                            writer.WriteString("id", builder.ToolUseId);

                        if (!string.IsNullOrEmpty(builder.ToolUseName))
                            writer.WriteString("name", builder.ToolUseName);

                        writer.WritePropertyName("input");

                        // Partial JSON fragments are only parseable once joined. If the joined
                        // text is empty or still invalid, input is written as an empty object.
                        var jsonBuffer = builder.ToolUseJson.ToString();

                        if (!string.IsNullOrEmpty(jsonBuffer))
                        {
                            try
                            {
                                using var inputDoc = JsonDocument.Parse(jsonBuffer);
                                inputDoc.RootElement.WriteTo(writer);
                            }
                            catch
                            {
                                writer.WriteStartObject();
                                writer.WriteEndObject();
                            }
                        }
                        else
                        {
                            writer.WriteStartObject();
                            writer.WriteEndObject();
                        }

                        break;
                }

                writer.WriteEndObject();
            }

            writer.WriteEndArray();

            // Usage is written only if some event carried it; cache counts appear only when
            // greater than zero.
            if (sawUsage)
            {
                writer.WriteStartObject("usage");
                writer.WriteNumber("input_tokens", inputTokens);
                writer.WriteNumber("output_tokens", outputTokens);

                if (cacheReadTokens > 0)
                    writer.WriteNumber("cache_read_input_tokens", cacheReadTokens);

                if (cacheWriteTokens > 0)
                    writer.WriteNumber("cache_creation_input_tokens", cacheWriteTokens);

                writer.WriteEndObject();
            }

            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// Returns the builder for an index, creating and storing one on first use so that all events
    /// for the same index share it.
    /// </summary>
    private static ClaudeBlockBuilder GetOrCreateBlock(Dictionary<int, ClaudeBlockBuilder> dict, int index)
    {
        if (!dict.TryGetValue(index, out var builder))
        {
            builder = new ClaudeBlockBuilder();
            dict[index] = builder;
        }

        return builder;
    }

    /// <summary>
    /// Per-index accumulator for one Claude content block while stream events are folded together.
    /// </summary>
    private sealed class ClaudeBlockBuilder
    {
        public string? Type { get; set; }
        public StringBuilder Text { get; } = new();
        public StringBuilder Thinking { get; } = new();
        public string? ToolUseId { get; set; }
        public string? ToolUseName { get; set; }
        public StringBuilder ToolUseJson { get; } = new();
    }

    /// <summary>
    /// Re-indents a JSON arguments string. For example, "{\"a\":1}" becomes a multi-line indented
    /// object. Text that is not valid JSON, and null or empty input, is returned unchanged.
    /// </summary>
    private static string? NormalizeArgumentsFromString(string? serialized)
    {
        if (string.IsNullOrEmpty(serialized))
            return serialized;

        try
        {
            using var doc = JsonDocument.Parse(serialized);
            return JsonSerializer.Serialize(doc, IndentedOptions);
        }
        catch
        {
            return serialized;
        }
    }

    /// <summary>
    /// Looks for x-request-id on OpenAI responses and request-id otherwise. Header names match
    /// case-insensitively, the first match wins, and null is returned when there are no headers or
    /// no match.
    /// </summary>
    private static string? ReadRequestIdHeader(in ExchangeInfo exchange, LlmProvider provider)
    {
        var headers = exchange.ResponseHeader?.Headers;

        if (headers is null)
            return null;

        var name = provider == LlmProvider.OpenAi ? "x-request-id" : "request-id";

        foreach (var header in headers)
        {
            if (header.Name.Span.Equals(name, StringComparison.OrdinalIgnoreCase))
                return header.Value.Span.ToString();
        }

        return null;
    }
}
