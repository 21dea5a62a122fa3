namespace Draretix.Clipboard;

/// <summary>
/// Copied exchanges (and their connections), as archive records (MessagePack), with their bodies
/// inline (InMemory) or left in SourceDirectory (InArchive). Round-trips through JSON.
/// </summary>
public class CopyPayload
{
    public CopyOptionType OptionType { get; set; }

    public string? SourceDirectory { get; set; }

    public List<CopiedExchange> Exchanges { get; set; } = new();

    public List<byte[]> Connections { get; set; } = new();
}

public class CopiedExchange
{
    public byte[] Exchange { get; set; } = Array.Empty<byte>();

    public byte[]? RequestBody { get; set; }

    public byte[]? ResponseBody { get; set; }

    /// <summary>
    /// InArchive: whether the bodies are to be copied from the source archive (within MaxLength).
    /// </summary>
    public bool CopyRequestBody { get; set; }

    public bool CopyResponseBody { get; set; }
}
