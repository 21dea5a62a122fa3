/*
 * Loads each embedded Markdown page under the Docs resource prefix once, at construction, sorted
 * by slug, and cuts every page into its '## ' sections, the only units Search ranks. GetDocument
 * and Documents serve whole pages. Search re-tokenizes all sections on each call, weights each
 * question word by how rare it is across sections and returns the top scorers up to the limit.
 */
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

        // Sections keep page order, then heading order; text before a page's first '## ' heading
        // belongs to no section.
        _sections = _documents.SelectMany(Split).ToList();
    }

    public IReadOnlyList<Doc> Documents => _documents;

    public Doc? GetDocument(string slug)
    {
        foreach (var document in _documents)
        {
            // Slug lookup ignores case and returns the first match, or null when no page has that
            // slug.
            if (string.Equals(document.Slug, slug, StringComparison.OrdinalIgnoreCase))
                return document;
        }

        return null;
    }

    /// <summary>
    /// Sections ranked by the question words they contain, a word weighing less the more sections contain it, and
    /// twice in a section title. A word matches the words it begins ("rule" matches "rules"). Sections that contain
    /// none are left out.
    /// </summary>
    public List<HelpHit> Search(string question, int limit)
    {
        // Words of one or two characters are dropped, so a question such as "is it ok" yields no
        // hits.
        var words = Words(question).Where(w => w.Length > 2).Distinct().ToList();

        if (words.Count == 0)
            return new List<HelpHit>();

        var sections = _sections
            .Select(s => (Section: s, Title: Words(s.Title).ToList(), Content: Words(s.Content).ToList()))
            .ToList();

        var weights = words.ToDictionary(w => w, w =>
        {
            var containing = sections.Count(s => Matches(s.Title, w) || Matches(s.Content, w));
            // A word found in 2 of 9 sections weighs ln(10 / 2) ≈ 1.61, and a word found in all 9
            // weighs ln(10 / 9) ≈ 0.11. A word found in none weighs 0 instead of dividing by zero.
            return containing == 0 ? 0 : Math.Log((sections.Count + 1.0) / containing);
        });

        return sections
            .Select(s => (s.Section, Score: words.Sum(w =>
                weights[w] * ((Matches(s.Title, w) ? 2 : 0) + (Matches(s.Content, w) ? 1 : 0)))))
            .Where(s => s.Score > 0)
            .OrderByDescending(s => s.Score)
            .Take(limit)
            .Select(s => s.Section)
            .ToList();
    }

    private static bool Matches(List<string> words, string word)
        => words.Any(w => w.StartsWith(word, StringComparison.Ordinal));

    private static IEnumerable<string> Words(string text)
        => Regex.Matches(text.ToLowerInvariant(), "[a-z0-9]+").Select(m => m.Value);

    private static Doc Load(Assembly assembly, string resourceName)
    {
        using var stream = assembly.GetManifestResourceStream(resourceName)!;
        using var reader = new StreamReader(stream);
        var content = reader.ReadToEnd();

        // Strips the prefix and the .md suffix, so Draretix.Desktop.Mcp.Docs.setup.md gets the
        // slug setup.
        var slug = resourceName[ResourcePrefix.Length..^".md".Length];
        // The first '# ' line gives the title, trimmed of any trailing carriage return; a page
        // without one is titled by its slug.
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
