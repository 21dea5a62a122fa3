/*
 * Names the target file and the export policy of a pcap export.
 */
namespace Draretix.Desktop.Services.Models
{
    public class PcapExportRequest
    {
        public string FileName { get; set; } = string.Empty;

        public PcapExportPolicy Policy { get; set; }
    }
}
