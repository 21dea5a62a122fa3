/*
 * Holds one piece of evidence behind a report finding: where it was seen, what was seen, and an
 * optional excerpt and note.
 */
namespace Draretix.SecurityAnalysis.Reporting;

public class SecurityReportEvidence
{
    /// <summary>
    /// Leaves Location and Name null until they are assigned.
    /// </summary>
    public SecurityReportEvidence()
    {
    }

    public SecurityReportEvidence(string location, string name, string? excerpt, string? note)
    {
        Location = location;
        Name = name;
        Excerpt = excerpt;
        Note = note;
    }

    public string Location { get; set; }
    public string Name { get; set; }
    public string? Excerpt { get; set; }
    public string? Note { get; set; }
}
