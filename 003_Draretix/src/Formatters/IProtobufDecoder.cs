namespace Draretix.Formatters;

/// <summary>
/// Decodes a protobuf message (e.g. of a gRPC call) to text; null when it cannot.
/// </summary>
public interface IProtobufDecoder
{
    string? TryDecode(ProtobufDecodeContext context);
}

public class ProtobufDecodeContext
{
    public string? ServiceName { get; init; }

    public string? MethodName { get; init; }

    public bool IsRequest { get; init; }

    public ReadOnlyMemory<byte> MessageData { get; init; }
}
