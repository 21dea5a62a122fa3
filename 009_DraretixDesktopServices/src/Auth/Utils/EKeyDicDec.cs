/*
 * Encrypts strings to AES-CBC byte arrays and decrypts them back, using one key derived in the
 * constructor from the fixed salt and password fields. Encrypt puts a fresh 16-byte initialization
 * vector in front of the ciphertext, and Decrypt splits that prefix off again, so both sides
 * depend on this layout and on the same derived key. EncryptToBase64 and TryDecrypt wrap these for
 * text transport and for failure without exceptions.
 */
using System.Security.Cryptography;

namespace Draretix.Desktop.Services.Auth.Utils;

public class EKeyDicDec
{
    private readonly int _keySize = 256;
    private readonly byte[] _keyBytes;

    private readonly string _hashAlgorithm = "SHA256";
    private readonly string _salt = "<salt>";
    private readonly int _passwordIterations = 1;
    private readonly string _password = "<password>";
    
    public EKeyDicDec()
    {
        _keyBytes = BuildKey();
    }

    private byte[] BuildKey()
    {
        var saltValueBytes = System.Text.Encoding.ASCII.GetBytes(_salt);

        using var keyGenerator = new PasswordDeriveBytes(_password, saltValueBytes,
            _hashAlgorithm, _passwordIterations);

        // 256 / 8 = 32 bytes, giving an AES-256 key.
        var keyBytes = keyGenerator.GetBytes(_keySize / 8);
        
        return keyBytes;
    }

    public byte[] Encrypt(string plainText)
    {
        // A GUID's byte array is 16 bytes, which matches the AES block size required for the
        // initialization vector.
        var vectorBytes = Guid.NewGuid().ToByteArray();
        var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);

        using Aes aes = Aes.Create();

        aes.Mode = CipherMode.CBC;

        using var encryptor = aes.CreateEncryptor(_keyBytes, vectorBytes);
        using var cpRead = new MemoryStream();
        using var cpSecured = new CryptoStream(cpRead, encryptor, CryptoStreamMode.Write);

        cpSecured.Write(plainTextBytes, 0, plainTextBytes.Length);
        // Writes the final padded block; without this call the last block would be missing from
        // the output.
        cpSecured.FlushFinalBlock();

        var securedBytes = cpRead.ToArray();
        // Output is 16 vector bytes plus the ciphertext, so 5 bytes of text give 16 + 16 = 32
        // bytes.
        var cipheredBytes = new byte[vectorBytes.Length + cpRead.ToArray().Length];

        Array.Copy(vectorBytes, cipheredBytes, vectorBytes.Length);

        Array.Copy(securedBytes, 0, cipheredBytes, vectorBytes.Length, securedBytes.Length);
        return cipheredBytes;
    }

    public string EncryptToBase64(string plainText)
    {
        return Convert.ToBase64String(Encrypt(plainText));
    }

    public string Decrypt(ReadOnlySpan<byte> cipheredData)
    {
        // Input no longer than the 16-byte vector has no ciphertext after it.
        if (cipheredData.Length <= 16)
            throw new InvalidOperationException("Wrong data");

        var vector = new byte[16];
        var data = new byte[cipheredData.Length - vector.Length];
        
        cipheredData.Slice(0, vector.Length).CopyTo(vector);
        cipheredData.Slice(vector.Length, data.Length).CopyTo(data);

        using Aes aes = Aes.Create();
        aes.Mode = CipherMode.CBC;

        using var decryptor = aes.CreateDecryptor(_keyBytes, vector);
        using var cpRead = new MemoryStream(data);
        using var cpDecode = new CryptoStream(cpRead, decryptor, CryptoStreamMode.Read);
        using var ret = new MemoryStream();
        
        cpDecode.CopyTo(ret);

        return System.Text.Encoding.UTF8.GetString(ret.ToArray());
    }

    public bool TryDecrypt(ReadOnlySpan<byte> cipheredData, out string? result)
    {
        // Any exception, such as a padding error from a wrong key or corrupted data, yields false
        // with a null result.
        try
        {
            result = Decrypt(cipheredData);
            return true;
        }
        catch (Exception)
        {
            result = null;
            return false;
        }
    }
}
