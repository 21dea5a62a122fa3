/*
 * Renders a gRPC message payload as indented text, using message descriptors compiled from proto
 * directories. TryDecode finds the service by full or short name and the method
 * case-insensitively, then picks the method's input or output type. DecodeFields then walks the
 * wire tags and formats each value by the field's declared type. It recurses into nested messages
 * with two more spaces of indent and names unknown fields field_N. Any exception during decoding,
 * or empty output, yields null.
 */
using System.Text;
using Draretix.Formatters;
using Google.Protobuf;
using Google.Protobuf.Reflection;

namespace Draretix.Desktop.Services;

public partial class ProtobufNetDecoder : IProtobufDecoder
{
    private readonly List<FileDescriptor> _fileDescriptors;

    public ProtobufNetDecoder(params string[] protoDirectories)
    {
        _fileDescriptors = CompileDescriptors(protoDirectories);
    }

    public string? TryDecode(ProtobufDecodeContext context)
    {
        if (context.ServiceName is null || context.MethodName is null)
            return null;

        var descriptor = FindMessageDescriptor(context.ServiceName, context.MethodName, context.IsRequest);
        if (descriptor is null)
            return null;

        return DecodeMessage(descriptor, context.MessageData);
    }

    private MessageDescriptor? FindMessageDescriptor(string serviceName, string methodName, bool isRequest)
    {
        foreach (var file in _fileDescriptors)
        {
            foreach (var service in file.Services)
            {
                // A service matching by name but lacking the method is skipped, and the search
                // goes on. The first file and service that has the method wins.
                var matchesService = service.FullName == serviceName || service.Name == serviceName;
                if (!matchesService)
                    continue;

                var method = service.Methods.FirstOrDefault(m =>
                    m.Name.Equals(methodName, StringComparison.OrdinalIgnoreCase));

                if (method is null)
                    continue;

                return isRequest ? method.InputType : method.OutputType;
            }
        }

        return null;
    }

    private static string? DecodeMessage(MessageDescriptor descriptor, ReadOnlyMemory<byte> data)
    {
        try
        {
            var sb = new StringBuilder();
            DecodeFields(descriptor, data, sb, 0);
            // TrimEnd drops the final newline. An empty payload writes nothing, so it gives "" and
            // then null.
            var result = sb.ToString().TrimEnd();
            return result.Length > 0 ? result : null;
        }
        catch
        {
            return null;
        }
    }

    private static void DecodeFields(
        MessageDescriptor descriptor,
        ReadOnlyMemory<byte> data,
        StringBuilder sb,
        int indent)
    {
        var input = new CodedInputStream(data.ToArray());
        var prefix = new string(' ', indent);

        while (!input.IsAtEnd)
        {
            var tag = input.ReadTag();
            var fieldNumber = WireFormat.GetTagFieldNumber(tag);
            var wireType = WireFormat.GetTagWireType(tag);

            var field = descriptor.FindFieldByNumber(fieldNumber);
            var fieldName = field?.Name ?? $"field_{fieldNumber}";

            switch (wireType)
            {
                case WireFormat.WireType.Varint:
                {
                    // Every varint is read as a signed 64-bit value. Only FormatVarint's handling
                    // of bool and enum changes how it is shown.
                    var value = input.ReadInt64();
                    var formatted = FormatVarint(field, value);
                    sb.AppendLine($"{prefix}{fieldName}: {formatted}");
                    break;
                }
                case WireFormat.WireType.Fixed64:
                {
                    var value = input.ReadFixed64();
                    // The eight raw bits are reinterpreted as a double only when the field is
                    // declared double. Otherwise they print as an unsigned integer.
                    if (field is not null && field.FieldType == FieldType.Double)
                        sb.AppendLine($"{prefix}{fieldName}: {BitConverter.Int64BitsToDouble((long)value)}");
                    else
                        sb.AppendLine($"{prefix}{fieldName}: {value}");
                    break;
                }
                case WireFormat.WireType.LengthDelimited:
                {
                    var bytes = input.ReadBytes();

                    // A nested field named "inner" at indent 0 prints "inner {". Its children
                    // follow at two spaces, then "}".
                    if (field is not null && field.FieldType == FieldType.Message)
                    {
                        sb.AppendLine($"{prefix}{fieldName} {{");
                        DecodeFields(field.MessageType, bytes.Memory, sb, indent + 2);
                        sb.AppendLine($"{prefix}}}");
                    }
                    else if (field is not null && field.FieldType == FieldType.String)
                    {
                        sb.AppendLine($"{prefix}{fieldName}: \"{bytes.ToStringUtf8()}\"");
                    }
                    else if (field is not null)
                    {
                        // Known fields that are neither message nor string, such as bytes or
                        // packed repeated values, show only their byte count.
                        sb.AppendLine($"{prefix}{fieldName}: [{bytes.Length} bytes]");
                    }
                    else
                    {
                        // Unknown length-delimited: try string first, then show bytes
                        try
                        {
                            // Strict UTF-8 throws on invalid bytes, so binary data falls through
                            // to the byte-count form instead of printing replacement characters.
                            var text = new UTF8Encoding(false, true).GetString(bytes.ToByteArray());
                            sb.AppendLine($"{prefix}{fieldName}: \"{text}\"");
                        }
                        catch
                        {
                            sb.AppendLine($"{prefix}{fieldName}: [{bytes.Length} bytes]");
                        }
                    }

                    break;
                }
                case WireFormat.WireType.Fixed32:
                {
                    var value = input.ReadFixed32();
                    if (field is not null && field.FieldType == FieldType.Float)
                        sb.AppendLine($"{prefix}{fieldName}: {BitConverter.Int32BitsToSingle((int)value)}");
                    else
                        sb.AppendLine($"{prefix}{fieldName}: {value}");
                    break;
                }
                // Group wire types land here. This message's remaining bytes are left unread after
                // the marker line.
                default:
                    sb.AppendLine($"{prefix}{fieldName}: [unknown wire type {(int)wireType}]");
                    return;
            }
        }
    }

    private static string FormatVarint(FieldDescriptor? field, long value)
    {
        if (field is null)
            return value.ToString();

        switch (field.FieldType)
        {
            case FieldType.Bool:
                // Any nonzero value counts as true.
                return value != 0 ? "true" : "false";
            case FieldType.Enum:
            {
                // A number with no defined enum value prints as the number itself, so 7 becomes
                // "7".
                var enumValue = field.EnumType.FindValueByNumber((int)value);
                return enumValue?.Name ?? value.ToString();
            }
            default:
                return value.ToString();
        }
    }
}
