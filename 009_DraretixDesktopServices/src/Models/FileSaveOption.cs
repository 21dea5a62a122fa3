/*
 * Pairs a save option type with optional exchange ids. SelectedExchangeIds may be null, so check
 * it before reading it.
 */
namespace Draretix.Desktop.Services.Models
{
    public class FileSaveOption
    {
        public FileSaveOption(FileSaveOptionType saveOptionType, int[]? selectedExchangeIds)
        {
            SaveOptionType = saveOptionType;
            SelectedExchangeIds = selectedExchangeIds;
        }

        public FileSaveOptionType SaveOptionType { get; }

        public int[]? SelectedExchangeIds { get; }
    }
}
