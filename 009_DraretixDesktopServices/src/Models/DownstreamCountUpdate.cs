/*
 * Immutable message carrying a single count, set once through the constructor.
 */
namespace Draretix.Desktop.Services.Models
{
    public class DownstreamCountUpdate
    {
        public DownstreamCountUpdate(int count)
        {
            Count = count;
        }

        public int Count { get; }
    }
}
