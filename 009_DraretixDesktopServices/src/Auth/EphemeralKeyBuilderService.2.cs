/*
 * Turns ephemeral key info into a base64 string and back. Encrypt serializes to JSON, encrypts
 * with the injected decoder and base64-encodes the bytes; TryDecipher reverses these steps.
 */
using System.Text.Json;
using Draretix.Desktop.Services.Auth.Models;
using Draretix.Desktop.Services.Auth.Utils;

namespace Draretix.Desktop.Services.Auth;

public class EphemeralKeyBuilderService
{
    private readonly EKeyDicDec _dicDec;

    public EphemeralKeyBuilderService(EKeyDicDec dicDec)
    {
        _dicDec = dicDec;
    }

    /// <summary>
    /// Returns false for input that isn't base64 or that fails decryption. The out value can still
    /// be null when the decrypted JSON is the literal null.
    /// </summary>
    public bool TryDecipher(string ephemeralKey, out EphemeralKeyInfo? ephemeralKeyInfo)
    {
        ephemeralKeyInfo = null;

        // The stack buffer caps decoded input at 2048 bytes, so longer keys fail the base64 step.
        Span<byte> buffer = stackalloc byte[2048];

        if (!Convert.TryFromBase64String(ephemeralKey, buffer, out var bytesWritten))
            return false;

        if (!_dicDec.TryDecrypt(buffer[..bytesWritten], out var plainText))
            return false;

        ephemeralKeyInfo = JsonSerializer.Deserialize<EphemeralKeyInfo>(plainText);

        return true;
    }

    public string Encrypt(EphemeralKeyInfo ephemeralKeyInfo)
    {
        var payloadStr = JsonSerializer.Serialize(ephemeralKeyInfo);

        return Convert.ToBase64String(_dicDec.Encrypt(payloadStr));
    }
}
