/*
 * The JSON half of JwtInfo: decodes one Base64url segment and reads the members the checks use.
 */
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Text.Json;

namespace Draretix.SecurityAnalysis.Parsing;

public readonly partial struct JwtInfo
{
    /// <summary>
    /// Decodes a Base64url segment and reads "alg", "exp", "iat" and "nbf" from the JSON object it
    /// holds; other members are skipped. False when the segment is not Base64url or not a JSON object.
    /// </summary>
    private static bool TryReadJson(
        ReadOnlySpan<char> segment,
        ref string? algorithm,
        ref long? expiresAt,
        ref long? issuedAt,
        ref long? notBefore)
    {
        var maxLength = Base64Url.GetMaxDecodedLength(segment.Length);
        byte[]? rented = null;
        var buffer = maxLength <= StackBufferSize
            ? stackalloc byte[StackBufferSize]
            : (rented = ArrayPool<byte>.Shared.Rent(maxLength));

        try
        {
            if (!Base64Url.TryDecodeFromChars(segment, buffer, out var written))
            {
                return false;
            }

            var reader = new Utf8JsonReader(buffer[..written]);

            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            {
                return false;
            }

            while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
            {
                if (reader.ValueTextEquals("alg"u8))
                {
                    reader.Read();
                    if (reader.TokenType == JsonTokenType.String)
                    {
                        algorithm = ReadAlgorithm(ref reader);
                    }
                    else
                    {
                        reader.Skip();
                    }
                }
                else if (reader.ValueTextEquals("exp"u8))
                {
                    expiresAt = ReadSeconds(ref reader);
                }
                else if (reader.ValueTextEquals("iat"u8))
                {
                    issuedAt = ReadSeconds(ref reader);
                }
                else if (reader.ValueTextEquals("nbf"u8))
                {
                    notBefore = ReadSeconds(ref reader);
                }
                else
                {
                    reader.Read();
                    reader.Skip();
                }
            }

            return reader.TokenType == JsonTokenType.EndObject;
        }
        catch (JsonException)
        {
            return false;
        }
        finally
        {
            if (rented != null)
            {
                ArrayPool<byte>.Shared.Return(rented);
            }
        }
    }
}
