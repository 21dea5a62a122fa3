/*
 * Wraps a copy payload with the "R12N" version marker that the serializer checks.
 */
using Draretix.Clipboard;

namespace Draretix.Desktop.Services.Clipboard;

public class CopyHeader
{
    public CopyHeader(CopyPayload payload)
    {
        Payload = payload;
    }

    public string V { get; set; } = "R12N";

    public CopyPayload Payload { get;  }
}
