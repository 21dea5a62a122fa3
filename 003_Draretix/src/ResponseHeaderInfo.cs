namespace Draretix
{
    /// <summary>
    /// The status line and header fields of an exchange's response.
    /// </summary>
    public class ResponseHeaderInfo
    {
        public int StatusCode { get; set; }

        public List<HeaderFieldInfo> Headers { get; set; } = new();
    }
}
