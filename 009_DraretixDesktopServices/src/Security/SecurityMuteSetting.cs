/*
 * Plain settable fields for one muted security finding, with non-null defaults so that a JSON file
 * missing them still deserializes.
 */
using Draretix.SecurityAnalysis;

namespace Draretix.Desktop.Services.Security
{
    /// <summary>
    /// A persisted mute record, the serialisable counterpart of
    /// <see cref="SecurityMute"/>.
    /// </summary>
    public class SecurityMuteSetting
    {
        public string Host { get; set; } = string.Empty;

        public string CheckId { get; set; } = string.Empty;

        public string? Key { get; set; }

        /// <summary>
        /// SecurityAnalysisSetting.Normalize turns any value other than Archive into Workspace.
        /// </summary>
        public SecurityMuteScope Level { get; set; } = SecurityMuteScope.Workspace;
    }
}
