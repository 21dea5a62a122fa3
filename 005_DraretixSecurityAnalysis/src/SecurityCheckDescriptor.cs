/*
 * Immutable metadata for one check, built through the constructor for required fields and init
 * setters for the rest. NeedsBody and NeedsSession decode the Needs flags, and SecurityAnalyzer
 * uses them to place the check in a phase.
 */
namespace Draretix.SecurityAnalysis;

/// <summary>
/// Static description of a check. Reused for UI labels, SARIF rule index, documentation generation and report rendering.
/// </summary>
public sealed class SecurityCheckDescriptor
{
    public SecurityCheckDescriptor(
        string id,
        string title,
        SecurityCheckCategory category,
        SecuritySeverity defaultSeverity,
        SecurityCheckNeeds needs)
    {
        Id = id;
        Title = title;
        Category = category;
        DefaultSeverity = defaultSeverity;
        Needs = needs;
    }

    /// <summary>Stable identifier (ex: "cookies/without-http-only"). Never change it : reports and suppressions rely on it.</summary>
    public string Id { get; }

    public string Title { get; }

    public SecurityCheckCategory Category { get; }

    public SecuritySeverity DefaultSeverity { get; }

    public SecurityCheckNeeds Needs { get; }

    /// <summary>
    /// Left at the enum's default value unless a check sets it.
    /// </summary>
    public SecurityFindingScope Scope { get; init; }

    /// <summary>Full explanation : why the issue matters and how to recognize it (markdown, shown in the UI and generated docs).</summary>
    public required string Description { get; init; }

    /// <summary>Concrete fix advice, with snippets when useful (markdown).</summary>
    public required string Remediation { get; init; }

    public string? Cwe { get; init; }

    public string? DocumentationUrl { get; init; }

    /// <summary>
    /// True when any bit of AnyBody is set, so a check asking for any kind of body counts as a body
    /// check.
    /// </summary>
    public bool NeedsBody => (Needs & SecurityCheckNeeds.AnyBody) != 0;

    /// <summary>
    /// SecurityAnalyzer treats a check with both this and NeedsBody as a body check, not a session
    /// check.
    /// </summary>
    public bool NeedsSession => (Needs & SecurityCheckNeeds.Session) != 0;
}
