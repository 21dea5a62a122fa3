/*
 * Works out whether an HTTP exchange targets an OpenAI-style or a Claude-style LLM API. It uses a
 * hint from the URL path and the top-level property names of the request and response JSON.
 * TryDetectFromRequest combines the path hint with request-body properties. TryDetectFromResponse
 * runs the same request checks first and looks at the response body only when they find nothing. A
 * false result still leaves provider set to OpenAi, so callers must check the return value.
 */
using System.Text.Json;

namespace Draretix.Desktop.Services.Formatters.Llm;

internal static class LlmDetector
{
    private enum PathHint
    {
        None,
        OpenAiChat,
        ClaudeMessages
    }

    public static bool TryDetectFromRequest(string fullUrl, JsonElement? requestRoot, out LlmProvider provider)
    {
        // The out parameter must be assigned on every path, so OpenAi is the value left behind
        // whenever the method returns false.
        provider = LlmProvider.OpenAi;

        var hint = GetPathHint(fullUrl);

        if (requestRoot.HasValue)
        {
            var root = requestRoot.Value;

            if (root.ValueKind == JsonValueKind.Object)
            {
                var hasSystem = root.TryGetProperty("system", out _);
                var hasMessages = root.TryGetProperty("messages", out _);

                // Having both "system" and "messages" is enough for Claude on its own, so this
                // wins even when the URL hint says OpenAiChat.
                if (hasSystem && hasMessages)
                {
                    provider = LlmProvider.Claude;
                    return true;
                }

                // "messages" alone fits either API, so the URL hint decides between them.
                if (hasMessages && hint == PathHint.OpenAiChat)
                {
                    provider = LlmProvider.OpenAi;
                    return true;
                }

                if (hasMessages && hint == PathHint.ClaudeMessages)
                {
                    provider = LlmProvider.Claude;
                    return true;
                }
            }
        }

        // Reached when there is no request body, it is not an object, or it has no "messages"; the
        // URL hint alone then decides.
        switch (hint)
        {
            case PathHint.OpenAiChat:
                provider = LlmProvider.OpenAi;
                return true;

            case PathHint.ClaudeMessages:
                provider = LlmProvider.Claude;
                return true;
        }

        return false;
    }

    public static bool TryDetectFromResponse(string fullUrl, JsonElement? requestRoot, JsonElement? responseRoot,
        out LlmProvider provider)
    {
        if (TryDetectFromRequest(fullUrl, requestRoot, out provider))
            return true;

        if (responseRoot.HasValue)
        {
            var root = responseRoot.Value;

            if (root.ValueKind == JsonValueKind.Object)
            {
                // "choices" is tested first, so a response carrying "choices", "content" and
                // "stop_reason" counts as OpenAi.
                if (root.TryGetProperty("choices", out _))
                {
                    provider = LlmProvider.OpenAi;
                    return true;
                }

                if (root.TryGetProperty("content", out _) && root.TryGetProperty("stop_reason", out _))
                {
                    provider = LlmProvider.Claude;
                    return true;
                }
            }
        }

        return false;
    }

    private static PathHint GetPathHint(string fullUrl)
    {
        if (string.IsNullOrEmpty(fullUrl))
            return PathHint.None;

        if (fullUrl.Contains("/v1/chat/completions", System.StringComparison.OrdinalIgnoreCase))
            return PathHint.OpenAiChat;

        if (fullUrl.Contains("/v1/messages", System.StringComparison.OrdinalIgnoreCase))
            return PathHint.ClaudeMessages;

        return PathHint.None;
    }
}
