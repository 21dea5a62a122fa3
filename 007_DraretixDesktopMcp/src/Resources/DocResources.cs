using System.ComponentModel;
using System.Linq;
using Draretix.Desktop.Mcp.Query;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Draretix.Desktop.Mcp.Resources;

[McpServerResourceType]
public sealed class DocResources
{
    [McpServerResource(
        UriTemplate = "draretix://docs/{slug}",
        Name        = "draretix_doc",
        Title       = "Draretix documentation page",
        MimeType    = "text/markdown"),
     Description(
         "A full Draretix Desktop documentation page as markdown. slug is 'knowledge-base' (the product Q&A) or a " +
         "how-to slug such as 'capture-https-traffic', 'modify-traffic-with-rules', 'replay-http-requests', " +
         "'capture-raw-packets-pcap-pcapng', 'decode-jwt-tokens', 'inspect-openai-anthropic-gemini-traffic'. " +
         "Read draretix://docs/index for the list.")]
    public static string GetDocument(KnowledgeBase knowledgeBase, string slug)
    {
        // The slug 'index' is matched case-insensitively and handled before any lookup, so this
        // call never returns a stored page with that slug.
        if (string.Equals(slug, "index", System.StringComparison.OrdinalIgnoreCase))
        {
            return "# Draretix documentation\n\n" + string.Join(
                "\n",
                knowledgeBase.Documents.Select(d => $"- draretix://docs/{d.Slug} — {d.Title}"));
        }

        var document = knowledgeBase.GetDocument(slug);
        // An unknown slug raises an MCP error that points the client at the index, rather than
        // returning empty content.
        if (document is null)
            throw new McpException($"Unknown documentation page '{slug}'. Read draretix://docs/index for the available slugs.");

        return document.Value.Content;
    }
}
