using System.Reflection;
using System.Text.RegularExpressions;
using Draretix.Desktop.Mcp.Models;

namespace Draretix.Desktop.Mcp.Query;

/// <summary>A documentation page shipped with the MCP assembly (Docs/*.md).</summary>
public readonly record struct Doc(string Slug, string Title, string Content);

/// <summary>
/// Loads the documentation pages embedded in this assembly and answers keyword searches over their sections.
/// </summary>
public sealed class KnowledgeBase
{
    private const string ResourcePrefix = "Draretix.Desktop.Mcp.Docs.";

    private readonly List<Doc> _documents;
    private readonly List<HelpHit> _sections;

    public KnowledgeBase()
    {
        var assembly = typeof(KnowledgeBase).Assembly;

        _documents = assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal) && n.EndsWith(".md", StringComparison.Ordinal))
            .Select(n => Load(assembly, n))
            .OrderBy(d => d.Slug, StringComparer.Ordinal)
            .ToList();

        _sections = _documents.SelectMany(Split).ToList();
    }

    public IReadOnlyList<Doc> Documents => _documents;

    public Doc? GetDocument(string slug)
    {
        foreach (var document in _documents)
        {
            if (string.Equals(document.Slug, slug, StringComparison.OrdinalIgnoreCase))
                return document;
        }

        return null;
    }

    /// <summary>
    /// Sections ranked by the number of distinct question words they contain (a word in the title counts twice).
    /// Sections that contain none are left out.
    /// </summary>
    public List<HelpHit> Search(string question, int limit)
    {
        var words = Words(question).Where(w => w.Length > 2).Distinct().ToList();

        if (words.Count == 0)
            return new List<HelpHit>();

        return _sections
            .Select(s => (Section: s, Score: Score(s, words)))
            .Where(s => s.Score > 0)
            .OrderByDescending(s => s.Score)
            .Take(limit)
            .Select(s => s.Section)
            .ToList();
    }

    private static int Score(HelpHit section, List<string> words)
    {
        var title = Words(section.Title).ToHashSet();
        var content = Words(section.Content).ToHashSet();

        return words.Sum(w => (title.Contains(w) ? 2 : 0) + (content.Contains(w) ? 1 : 0));
    }

    private static IEnumerable<string> Words(string text)
        => Regex.Matches(text.ToLowerInvariant(), "[a-z0-9_]+").Select(m => m.Value);

    private static Doc Load(Assembly assembly, string resourceName)
    {
        using var stream = assembly.GetManifestResourceStream(resourceName)!;
        using var reader = new StreamReader(stream);
        var content = reader.ReadToEnd();

        var slug = resourceName[ResourcePrefix.Length..^".md".Length];
        var title = content.Split('\n').FirstOrDefault(l => l.StartsWith("# "))?[2..].Trim() ?? slug;

        return new Doc(slug, title, content);
    }

    /// <summary>One hit per '## ' section of a page.</summary>
    private static IEnumerable<HelpHit> Split(Doc document)
    {
        string? title = null;
        var body = new List<string>();

        foreach (var line in document.Content.Split('\n'))
        {
            if (line.StartsWith("## "))
            {
                if (title != null)
                    yield return Hit(document, title, body);

                title = line[3..].Trim();
                body.Clear();
            }
            else if (title != null)
            {
                body.Add(line);
            }
        }

        if (title != null)
            yield return Hit(document, title, body);
    }

    private static HelpHit Hit(Doc document, string title, List<string> body) => new()
    {
        Source = $"draretix://docs/{document.Slug}",
        Title = title,
        Content = string.Join("\n", body).Trim()
    };
}
