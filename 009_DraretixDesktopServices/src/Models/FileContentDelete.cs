/*
 * Holds identifiers in a settable list that starts empty rather than null.
 */
namespace Draretix.Desktop.Services.Models
{
    public class FileContentDelete
    {
        public System.Collections.Generic.List<int> Identifiers { get; set; } = new();
    }
}
