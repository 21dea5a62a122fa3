/*
 * Converts a copy payload to compact camelCase JSON wrapped in CopyHeader, and converts it back.
 * With web defaults, V is written as "v" before "payload", so the output begins with
 * StartConstant. Reading rejects text that lacks that exact prefix before any parsing, then checks
 * the parsed version.
 */
using System;
using System.Text;
using System.Text.Json;
using Draretix.Clipboard;

namespace Draretix.Desktop.Services.Clipboard;

internal static class CopyPayloadSerializer
{
    /// <summary>
    /// This must match the serializer's output byte for byte, so the compact form with no spaces
    /// matters.
    /// </summary>
    public static readonly string StartConstant = "{\"v\":\"R12N\"";
    public static readonly byte[] StartConstantBytes = Encoding.UTF8.GetBytes(StartConstant);

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };

    public static string Serialize(CopyPayload copyPayload)
    {
        var obj = new CopyHeader(copyPayload);

        var payload = JsonSerializer.Serialize(obj, Options);

        return payload;
    }

    public static bool TryDeserialize(string json, out CopyPayload copyPayload)
    {
        copyPayload = null;

        if (string.IsNullOrWhiteSpace(json))
            return false;

        if (!json.StartsWith(StartConstant))
            return false;

        try {
            var payload = JsonSerializer.Deserialize<CopyHeader>(json, Options);

            // Valid JSON with no payload, such as a header carrying only the version, counts as
            // not pasteable.
            if (payload?.Payload == null)
                return false;

            if (payload.V != "R12N")
                return false;

            copyPayload = payload.Payload;

            return true;
        } catch {
            copyPayload = null;

            return false;
        }
    }
}
