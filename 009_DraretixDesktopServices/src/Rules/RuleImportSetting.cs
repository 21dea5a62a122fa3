/*
 * Says where rule YAML comes from on import and whether existing rules are removed first.
 */
using System.IO;
using System.Text.Json.Serialization;

namespace Draretix.Desktop.Services.Rules;

public class RuleImportSetting
{
    /// <summary>
    /// If true, delete all existing rules before importing new ones
    /// </summary>
    public bool DeleteExisting { get; set; } = false;

    /// <summary>
    /// The yaml content (mutually exclusive with FileName)
    /// </summary>
    public string? YamlContent { get; set; }

    /// <summary>
    /// Path to a yaml file (mutually exclusive with YamlContent)
    /// </summary>
    public string? FileName { get; set; }

    /// <summary>
    /// YamlContent wins when both are set, and whitespace-only values count as unset. With neither
    /// set this throws a DesktopException, and errors from reading the file propagate to the
    /// caller.
    /// </summary>
    public string GetContent()
    {
        if (!string.IsNullOrWhiteSpace(YamlContent))
            return YamlContent;
        if (!string.IsNullOrWhiteSpace(FileName))
            return File.ReadAllText(FileName);
        throw new DesktopException("At least one of yamlContent or fileContent must be defined");
    }
}
