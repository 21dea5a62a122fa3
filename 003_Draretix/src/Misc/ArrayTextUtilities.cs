using System.Text;

namespace Draretix.Misc
{
    public static class ArrayTextUtilities
    {
        /// <summary>
        /// Guesses whether the first <paramref name="maxCheckLength"/> bytes of <paramref name="data"/>
        /// are text in <paramref name="encoding"/> (UTF-8 when null): they decode without error
        /// (a sequence cut by the length limit is allowed) and hold no NUL and few control characters.
        /// </summary>
        public static bool IsText(ReadOnlySpan<byte> data, int maxCheckLength, Encoding? encoding)
        {
            var sample = data.Length > maxCheckLength ? data.Slice(0, maxCheckLength) : data;

            if (sample.IsEmpty)
                return true;

            encoding ??= Encoding.UTF8;

            string text;

            try {
                var strict = Encoding.GetEncoding(encoding.CodePage, EncoderFallback.ExceptionFallback,
                    DecoderFallback.ExceptionFallback);

                var decoder = strict.GetDecoder();
                var chars = new char[strict.GetMaxCharCount(sample.Length)];
                // flush: false keeps a multi-byte sequence cut at the end of the sample from
                // counting as an error.
                var count = decoder.GetChars(sample, chars, flush: false);
                text = new string(chars, 0, count);
            }
            catch (DecoderFallbackException) {
                return false;
            }

            var controlCount = 0;

            foreach (var c in text) {
                if (c == '\0')
                    return false;

                if (char.IsControl(c) && c != '\t' && c != '\n' && c != '\r' && c != '\f' && c != '\u001b')
                    controlCount++;
            }

            return controlCount * 10 <= text.Length;
        }
    }
}
