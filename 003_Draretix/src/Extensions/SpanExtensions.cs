using System.Text;

namespace Draretix.Extensions
{
    public static class SpanExtensions
    {
        /// <summary>
        /// True when the first <paramref name="maxLength"/> bytes decode as text in the given encoding
        /// (UTF-8 when null) with no control characters other than whitespace.
        /// </summary>
        public static bool IsText(this Span<byte> data, int maxLength, Encoding? encoding)
        {
            var sample = data.Length > maxLength ? data.Slice(0, maxLength) : data;

            var strict = Encoding.GetEncoding((encoding ?? Encoding.UTF8).CodePage,
                EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);

            string text;

            try
            {
                text = strict.GetString(sample);
            }
            catch (DecoderFallbackException ex) when (data.Length > maxLength && ex.Index >= sample.Length - 4)
            {
                // A multi-byte character cut by the sample limit.
                return true;
            }
            catch (DecoderFallbackException)
            {
                return false;
            }

            foreach (var c in text)
            {
                if (char.IsControl(c) && c is not ('\r' or '\n' or '\t' or '\f'))
                    return false;
            }

            return true;
        }
    }
}
