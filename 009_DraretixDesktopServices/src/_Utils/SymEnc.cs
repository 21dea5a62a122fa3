/*
 * Encrypts strings with AES in CBC mode using one key, derived at construction from the password
 * and salt fields through PasswordDeriveBytes with SHA256. Encrypt returns a fresh 16-byte IV
 * followed by the ciphertext. Decrypt expects exactly that layout and splits the IV back off
 * before decrypting. TryDecrypt wraps Decrypt so that failure is reported instead of thrown.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Draretix.Desktop.Services._Utils;

public class SymEnc
{
    private readonly string _hashAlgorithm = "SHA256";
    private readonly byte[] _keyBytes;
    private readonly int _keySize = 256;
    private readonly string _password = "<ENCRYPTION_PASSWORD>";
    private readonly int _passwordIterations = 2;
    private readonly string _salt = "<ENCRYPTION_SALT>";

    public SymEnc()
    {
        _keyBytes = BuildKey();
    }

    private byte[] BuildKey()
    {
        var saltBytes = Encoding.ASCII.GetBytes(_salt);

        using var key = new PasswordDeriveBytes(_password, saltBytes, _hashAlgorithm, _passwordIterations);

        // 256 / 8 gives 32 bytes, the AES-256 key length.
        return key.GetBytes(_keySize / 8);
    }

    public byte[] Encrypt(string plainText)
    {
        // A Guid serializes to 16 bytes, matching the AES block size that Decrypt splits off.
        var iv = Guid.NewGuid().ToByteArray();
        var plainTextBytes = Encoding.UTF8.GetBytes(plainText);

        using var aes = Aes.Create();

        aes.Mode = CipherMode.CBC;

        using var encryptor = aes.CreateEncryptor(_keyBytes, iv);
        using var memStream = new MemoryStream();
        using var cryptoStream = new CryptoStream(memStream, encryptor, CryptoStreamMode.Write);

        cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
        cryptoStream.FlushFinalBlock();

        var cipheredData = memStream.ToArray();

        // The output is 16 bytes plus the padded ciphertext. With the default PKCS7 padding, the
        // 5-byte "hello" encrypts to 16 bytes, giving 32 in all.
        var resultBytes = new byte[iv.Length + memStream.ToArray().Length];

        Array.Copy(iv, resultBytes, iv.Length);
        Array.Copy(cipheredData, 0, resultBytes, iv.Length, cipheredData.Length);

        return resultBytes;
    }

    public string EncryptToBase64(string plainText)
    {
        return Convert.ToBase64String(Encrypt(plainText));
    }

    public string Decrypt(ReadOnlySpan<byte> cipheredData)
    {
        // Input of 16 bytes or fewer has no ciphertext after the IV, so it is rejected before
        // decryption.
        if (cipheredData.Length <= 16)
            throw new InvalidOperationException("Wrong data");

        var iv = new byte[16];
        var cipheredBytes = new byte[cipheredData.Length - iv.Length];

        cipheredData[..iv.Length].CopyTo(iv);

        cipheredData.Slice(iv.Length, cipheredBytes.Length).CopyTo(cipheredBytes);

        using var aes = Aes.Create();

        aes.Mode = CipherMode.CBC;

        using var encryptor = aes.CreateDecryptor(_keyBytes, iv);
        using var memStream = new MemoryStream(cipheredBytes);
        using var cryptoStream = new CryptoStream(memStream, encryptor, CryptoStreamMode.Read);
        using var memoryStream = new MemoryStream();

        cryptoStream.CopyTo(memoryStream);

        return Encoding.UTF8.GetString(memoryStream.ToArray());
    }

    public bool TryDecrypt(ReadOnlySpan<byte> cipheredData, out string? result)
    {
        try {
            result = Decrypt(cipheredData);
            return true;
        }
        catch (Exception) {
            result = null;
            return false;
        }
    }
}
