namespace Draretix
{
    /// <summary>
    /// The request line and header fields of an exchange.
    /// </summary>
    public class RequestHeaderInfo
    {
        public ReadOnlyMemory<char> Method { get; set; }

        /// <summary>Path and query, as sent on the request line (origin form).</summary>
        public ReadOnlyMemory<char> Path { get; set; }

        public ReadOnlyMemory<char> Authority { get; set; }

        public ReadOnlyMemory<char> Scheme { get; set; }

        public List<HeaderFieldInfo> Headers { get; set; } = new();
    }
}
