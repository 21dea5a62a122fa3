using System.Threading.Channels;

namespace Draretix.Misc
{
    public static class ChannelThreadingExtensions
    {
        /// <summary>
        /// Moves every item readable now into <paramref name="destination"/>, without waiting.
        /// Returns the number of items read.
        /// </summary>
        public static int TryReadAll<T>(this ChannelReader<T> reader, List<T> destination)
        {
            var count = 0;

            while (reader.TryRead(out var item)) {
                destination.Add(item);
                count++;
            }

            return count;
        }
    }
}
