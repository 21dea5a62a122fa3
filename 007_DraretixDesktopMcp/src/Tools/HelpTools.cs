/*
 * Answers product how-to questions as a read-only MCP tool by searching the knowledge base and
 * wrapping the matches in a HelpAnswer, adding a keyword hint only when nothing matched.
 */
using System.ComponentModel;
using Draretix.Desktop.Mcp.Models;
using Draretix.Desktop.Mcp.Query;
using ModelContextProtocol.Server;

namespace Draretix.Desktop.Mcp.Tools;

/// <summary>
/// Product documentation lookup.
/// </summary>
[McpServerToolType]
public sealed class HelpTools
{
    [McpServerTool(Name = "draretix_help", Title = "Search Draretix Desktop documentation", ReadOnly = true, Idempotent = true)]
    [Description("Answers 'how do I ... in Draretix Desktop' questions from the product knowledge base and how-to guides: "
               + "capturing HTTPS, certificates, filters, rules and actions, breakpoints, replay, raw packet capture, "
               + "export formats, performance metrics, troubleshooting. Returns the most relevant Q&A entries.")]
    public static HelpAnswer Help(KnowledgeBase knowledgeBase,
        [Description("Natural language question or keywords.")] string question,
        [Description("Maximum entries to return, 1-10. Default 4.")] int limit = 4)
    {
        // The requested limit is clamped to 1-10 rather than rejected, so a limit of 0 becomes 1
        // and 25 becomes 10.
        var hits = knowledgeBase.Search(question, Math.Clamp(limit, 1, 10));

        // Hint stays null whenever at least one entry matched.
        return new HelpAnswer
        {
            Hits = hits,
            Hint = hits.Count == 0
                ? "Nothing matched. Try different keywords (feature names: filter, rule, action, breakpoint, certificate, pcap, HAR)."
                : null
        };
    }
}
