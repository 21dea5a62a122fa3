using System.Text;

namespace Draretix.Clients.Mock
{
    /// <summary>
    /// A response made up by the proxy instead of the server's.
    /// </summary>
    public class MockedResponse
    {
        public int StatusCode { get; set; } = 200;

        public BodyType Type { get; set; } = BodyType.Text;

        public BodyContentLoadingType ContentFileType { get; set; } = BodyContentLoadingType.FromString;

        /// <summary>
        /// The body text, the body in base64 or a file path, as <see cref="ContentFileType"/> says.
        /// </summary>
        public string? Content { get; set; }

        /// <summary>
        /// When null, the content type follows <see cref="Type"/>.
        /// </summary>
        public string? ContentType { get; set; }

        public List<MockedHeader> Headers { get; set; } = new();

        public byte[] GetBodyBytes()
        {
            if (string.IsNullOrEmpty(Content))
                return Array.Empty<byte>();

            return ContentFileType switch {
                BodyContentLoadingType.FromBase64 => Convert.FromBase64String(Content),
                BodyContentLoadingType.FromFile => File.ReadAllBytes(Environment.ExpandEnvironmentVariables(Content)),
                _ => Encoding.UTF8.GetBytes(Content)
            };
        }

        public string GetContentType()
        {
            if (!string.IsNullOrWhiteSpace(ContentType))
                return ContentType;

            return Type switch {
                BodyType.Json => "application/json",
                BodyType.Xml => "application/xml",
                BodyType.Html => "text/html; charset=utf-8",
                BodyType.Binary => "application/octet-stream",
                _ => "text/plain; charset=utf-8"
            };
        }
    }

    public class MockedHeader
    {
        public MockedHeader(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }

        public string Value { get; set; }
    }
}
