/*
 * Converts ephemeral key info to and from the string sent to the account service. The info is
 * serialized to JSON, encrypted by EKeyDicDec and base64-encoded; TryDecipher reverses those
 * steps.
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
    /// Returns false when the text is not valid base64, decodes to more than the 2048-byte buffer,
    /// or fails decryption. Malformed JSON after decryption throws instead of returning false.
    /// </summary>
    public bool TryDecipher(string ephemeralKey, out EphemeralKeyInfo? ephemeralKeyInfo)
    {
        ephemeralKeyInfo = null;
        Span<byte> input = stackalloc byte[2048];

        if (!Convert.TryFromBase64String(ephemeralKey, input, out var decodeLength)) {
            return false;
        }

        var slice = input.Slice(0, decodeLength);

        if (!_dicDec.TryDecrypt(slice, out var decrypted)) {
            return false;
        }

        ephemeralKeyInfo = JsonSerializer.Deserialize<EphemeralKeyInfo>(decrypted);
        return true;
    }

    public string Encrypt(EphemeralKeyInfo ephemeralKeyInfo)
    {
        var serialized = JsonSerializer.Serialize(ephemeralKeyInfo);
        return Convert.ToBase64String(_dicDec.Encrypt(serialized));
    }
}
