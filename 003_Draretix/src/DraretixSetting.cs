using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using Draretix.Rules;
using Draretix.Rules.Actions.HighLevelActions;
using Draretix.Rules.Filters;

namespace Draretix
{
    /// <summary>
    /// The startup setting of the proxy.
    /// </summary>
    public class DraretixSetting
    {
        private Certificate? _caCertificate;

        /// <summary>
        /// The endpoints the proxy listens on. One 127.0.0.1:44344 by default.
        /// </summary>
        public List<ProxyBindPoint> BoundPoints { get; set; } = new() {
            new ProxyBindPoint(new IPEndPoint(IPAddress.Loopback, 44344), true)
        };

        /// <summary>
        /// The CA that signs the certificates made for decrypted hosts. When none was set, the
        /// default CA of the data root (made on first use).
        /// </summary>
        [JsonInclude]
        public Certificate CaCertificate {
            get => _caCertificate ??= Certificate.GetOrCreateDefault();
            private set => _caCertificate = value;
        }

        public bool CaptureRawPacket { get; set; }

        public bool OutOfProcCapture { get; set; }

        public bool GlobalSkipSslDecryption { get; set; }

        public bool UseBouncyCastle { get; set; }

        /// <summary>
        /// When set, only the exchanges it selects are saved.
        /// </summary>
        public Filter? SaveFilter { get; set; }

        /// <summary>
        /// Folders holding the .proto files used to decode gRPC payloads.
        /// </summary>
        public List<string>? ProtoDirectories { get; set; }

        /// <summary>
        /// Rules set by code for this run (<see cref="ConfigureRule"/>); not saved.
        /// </summary>
        [JsonIgnore]
        public List<Rule> AlterationRules { get; } = new();

        public void SetCaCertificate(Certificate certificate)
        {
            _caCertificate = certificate;
        }

        /// <summary>
        /// Starts a rule added to <see cref="AlterationRules"/>:
        /// <c>ConfigureRule().When(filter).ReplyText(...)</c>. A rule configured with the id of an
        /// existing one replaces it.
        /// </summary>
        public RuleConfigurationBuilder ConfigureRule(Guid? ruleId = null)
        {
            return new RuleConfigurationBuilder(this, ruleId);
        }
    }

    public class ProxyBindPoint
    {
        public ProxyBindPoint(IPEndPoint endPoint, bool @default)
        {
            EndPoint = endPoint;
            Default = @default;
        }

        [JsonConverter(typeof(IPEndPointJsonConverter))]
        public IPEndPoint EndPoint { get; set; }

        /// <summary>
        /// The endpoint given to the clients that are set up to use the proxy.
        /// </summary>
        public bool Default { get; set; }
    }

    /// <summary>
    /// An IPEndPoint as "address:port" ("[::1]:44344" for IPv6).
    /// </summary>
    internal class IPEndPointJsonConverter : JsonConverter<IPEndPoint>
    {
        public override IPEndPoint Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var text = reader.GetString();

            if (text == null || !IPEndPoint.TryParse(text, out var endPoint))
                throw new JsonException($"Invalid endpoint: {text}");

            return endPoint;
        }

        public override void Write(Utf8JsonWriter writer, IPEndPoint value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value.ToString());
        }
    }
}
