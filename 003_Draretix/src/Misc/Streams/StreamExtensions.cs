using System.Text;

namespace Draretix.Misc.Streams;

public static class StreamExtensions
{
    /// <summary>
    /// Reads the stream to its end as UTF-8 text, however many reads it takes.
    /// </summary>
    public static string ReadToEndGreedy(this Stream stream)
    {
        using var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, leaveOpen: true);

        return reader.ReadToEnd();
    }

    /// <summary>
    /// Fills the buffer; false when the stream ends first.
    /// </summary>
    public static bool ReadExact(this Stream stream, Span<byte> buffer)
    {
        while (buffer.Length > 0)
        {
            var read = stream.Read(buffer);

            if (read == 0)
                return false;

            buffer = buffer.Slice(read);
        }

        return true;
    }
}
