/*
 * Small data holders that summarise an LLM exchange: a message role with a text preview, a
 * declared tool, a tool result keyed by its tool-use id, and a tool call with its arguments kept
 * as raw JSON. The first four are immutable once built. LlmUsage has settable nullable counts, so
 * a figure that was never filled in stays distinct from zero.
 */
namespace Draretix.Desktop.Services.Formatters.Llm;

public class LlmMessageSummary
{
    public LlmMessageSummary(string role, string textPreview)
    {
        Role = role;
        TextPreview = textPreview;
    }

    public string Role { get; }

    public string TextPreview { get; }
}

public class LlmToolDeclaration
{
    public LlmToolDeclaration(string name, string description)
    {
        Name = name;
        Description = description;
    }

    public string Name { get; }

    public string Description { get; }
}

public class LlmToolResultSummary
{
    public LlmToolResultSummary(string toolUseId, string contentPreview)
    {
        ToolUseId = toolUseId;
        ContentPreview = contentPreview;
    }

    public string ToolUseId { get; }

    public string ContentPreview { get; }
}

public class LlmToolCall
{
    public LlmToolCall(string id, string name, string argumentsJson)
    {
        Id = id;
        Name = name;
        ArgumentsJson = argumentsJson;
    }

    public string Id { get; }

    public string Name { get; }

    /// <summary>
    /// The arguments stay an unparsed JSON string, so no schema is assumed here.
    /// </summary>
    public string ArgumentsJson { get; }
}

public class LlmUsage
{
    /// <summary>
    /// Each count starts out null and is set only when a value is assigned.
    /// </summary>
    public long? InputTokens { get; set; }

    public long? OutputTokens { get; set; }

    public long? TotalTokens { get; set; }

    public long? CachedInputTokens { get; set; }

    public long? CacheCreationInputTokens { get; set; }

    public long? ReasoningTokens { get; set; }
}
