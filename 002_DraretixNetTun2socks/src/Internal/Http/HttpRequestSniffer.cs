using System.Text;

namespace Draretix.Net.Tun2socks.Internal.Http;

/// <summary>
/// Detects whether the first bytes of an inbound TCP stream look like an HTTP/1.x request line.
///
/// Matches on prefixes of known HTTP request methods. Returns <c>false</c> with an undecided
/// verdict while the bytes seen so far could still become a method token, so the caller can keep
/// buffering; returns <c>true</c> as soon as a full method token matches.
/// </summary>
internal static class HttpRequestSniffer
{
    // Any of these prefixes (uppercase ASCII) at the start of a TCP payload are HTTP/1.x.
    // "PRI" is the start of the HTTP/2 prior-knowledge connection preface.
    private static readonly byte[][] Tokens = BuildTokens(
        "GET ", "HEAD ", "POST ", "PUT ", "DELETE ",
        "CONNECT ", "OPTIONS ", "TRACE ", "PATCH ", "PRI ");

    /// <summary>
    /// Returns true when <paramref name="start"/> begins with a known method token.
    /// Otherwise returns false; <paramref name="decided"/> is then <c>false</c> when
    /// <paramref name="start"/> is still a prefix of some token, and <c>true</c> when no token can match.
    /// </summary>
    public static bool LooksLikeRequest(ReadOnlySpan<byte> start, out bool decided)
    {
        // Tracks whether the input is still a prefix of some token, so the answer can stay
        // undecided.
        bool anyPrefixEqual = false;

        foreach (byte[] token in Tokens)
        {
            if (start.Length >= token.Length)
            {
                // Only the token must match; any bytes after it are ignored, e.g. "GET /x" matches
                // "GET ".
                if (start[..token.Length].SequenceEqual(token))
                {
                    decided = true;
                    return true;
                }
            }
            else if (start.SequenceEqual(token.AsSpan(0, start.Length)))
            {
                // Token still in progress: stay undecided so caller can wait for more bytes.
                anyPrefixEqual = true;
            }
        }

        // Undecided only while some token could still match; e.g. "PO" waits for more bytes, "XY"
        // is decided as not HTTP.
        decided = !anyPrefixEqual;
        return false;
    }

    private static byte[][] BuildTokens(params string[] tokens)
    {
        var result = new byte[tokens.Length][];
        for (int i = 0; i < tokens.Length; i++)
            result[i] = Encoding.ASCII.GetBytes(tokens[i]);
        return result;
    }
}
