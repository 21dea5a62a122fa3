using System.IO;

namespace Draretix.Desktop.Services.Rules
{
    public class RuleImportSetting
    {
        /// <summary>
        /// If set to true, all existing rule will be deleted before importing new rules
        /// </summary>
        public bool DeleteExisting { get; set; }

        public string? YamlContent { get; set; }

        public string? FileName { get; set; }

        /// <summary>
        /// Inline YAML wins over the file; whitespace-only values count as absent, and with neither
        /// set a DesktopException is thrown.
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
}
