/*
 * Extension methods that turn a stored exchange's response into usable content. One removes the
 * content-encoding from a body stream and caps how much of it is kept. The other picks a text
 * encoding from the charset parameter of the Content-Type header. Both read headers through
 * ExchangeInfo, so header names match without regard to case.
 */
using System.Text;
using Draretix.Readers;

namespace Draretix.Extensions
{
    public static class ExchangeInfoExtensions
    {
        /// <summary>
        /// Reads at most <paramref name="maxLength"/> bytes of a response body stored as transferred,
        /// with the exchange's content-encoding removed. Null when the body cannot be decoded.
        /// </summary>
        public static byte[]? ReadResponseBodyContent(this ExchangeInfo exchange, Stream responseBody, int maxLength,
            out bool truncated)
        {
            truncated = false;

            try
            {
                var decoded = ContentDecoder.Decode(responseBody,
                    ExchangeInfo.FindHeader(exchange.ResponseHeader?.Headers, "content-encoding"));

                var buffer = new MemoryStream();
                var chunk = new byte[8192];
                int read;

                while ((read = decoded.Read(chunk, 0, chunk.Length)) > 0)
                {
                    // room is what is left under maxLength: with maxLength 10000 and 8192 bytes
                    // already buffered, room is 1808, so a second full chunk writes only 1808
                    // bytes and sets truncated.
                    var room = maxLength - (int) buffer.Length;

                    if (read > room)
                    {
                        buffer.Write(chunk, 0, room);
                        truncated = true;
                        break;
                    }

                    buffer.Write(chunk, 0, read);
                }

                return buffer.ToArray();
            }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
            {
                return null;
            }
        }

        /// <summary>Encoding named by the charset parameter of the response's Content-Type; null when absent or unknown.</summary>
        public static Encoding? GetResponseEncoding(this ExchangeInfo exchange)
        {
            var contentType = exchange.ContentType;

            if (contentType == null)
                return null;

            // Skip(1) drops the media type, so "text/html; charset=utf-8" yields the single
            // parameter "charset=utf-8".
            foreach (var parameter in contentType.Split(';').Skip(1))
            {
                var pair = parameter.Split('=', 2, StringSplitOptions.TrimEntries);

                if (pair.Length != 2 || !pair[0].Equals("charset", StringComparison.OrdinalIgnoreCase))
                    continue;

                try
                {
                    // Quotes are trimmed so that charset="utf-8" also resolves; the first charset
                    // parameter decides the result.
                    return Encoding.GetEncoding(pair[1].Trim('"'));
                }
                catch (ArgumentException)
                {
                    // An encoding name the runtime does not know gives null rather than an
                    // exception.
                    return null;
                }
            }

            return null;
        }
    }
}
