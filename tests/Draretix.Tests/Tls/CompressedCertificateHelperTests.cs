/*
 * Builds compressed-certificate messages by hand and runs them through
 * CompressedCertificateHelper.Decode. Each message holds a 16-bit algorithm id, a 24-bit declared
 * uncompressed length and the 24-bit-length-prefixed compressed bytes. Brotli (id 2) and zlib (id
 * 1) payloads must inflate back to the exact certificate bytes. An unknown id or a declared length
 * one byte short must be refused with distinct exceptions.
 */
using System.IO.Compression;
using Org.BouncyCastle.Tls;
using Xunit;

namespace Draretix.Tests.Tls;

public class CompressedCertificateHelperTests
{
    /// <summary>
    /// 3000 bytes of i*7 mod 251, for example 0, 7, 14 and so on. The sequence repeats every 251
    /// bytes, so a dropped or shifted run shows up as a mismatch.
    /// </summary>
    private static readonly byte[] Certificate = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7 % 251)).ToArray();

    /// <summary>
    /// The declared length is passed separately from the payload, so a test can make it disagree
    /// with what actually inflates.
    /// </summary>
    private static MemoryStream Message(int algorithm, byte[] compressed, int declaredLength)
    {
        var message = new MemoryStream();
        TlsUtilities.WriteUint16(algorithm, message);
        TlsUtilities.WriteUint24(declaredLength, message);
        TlsUtilities.WriteOpaque24(compressed, message);
        message.Position = 0;
        return message;
    }

    /// <summary>
    /// Disposing the compressor flushes its final block into the output; leaveOpen keeps the
    /// MemoryStream usable for ToArray afterwards.
    /// </summary>
    private static byte[] Compress(Func<Stream, Stream> compressor)
    {
        var output = new MemoryStream();
        using (var stream = compressor(output))
            stream.Write(Certificate);
        return output.ToArray();
    }

    [Fact]
    public void Decode_inflates_brotli_and_zlib_messages()
    {
        var brotli = Compress(s => new BrotliStream(s, CompressionLevel.Optimal, true));
        var zlib = Compress(s => new ZLibStream(s, CompressionLevel.Optimal, true));

        Assert.Equal(Certificate, CompressedCertificateHelper.Decode(Message(2, brotli, Certificate.Length)).ToArray());
        Assert.Equal(Certificate, CompressedCertificateHelper.Decode(Message(1, zlib, Certificate.Length)).ToArray());
    }

    [Fact]
    public void Decode_refuses_an_unknown_algorithm_and_a_wrong_declared_length()
    {
        var zlib = Compress(s => new ZLibStream(s, CompressionLevel.Optimal, true));

        Assert.Throws<NotSupportedException>(() => CompressedCertificateHelper.Decode(Message(3, zlib, Certificate.Length)));
        // The zlib data inflates to 3000 bytes, but the message declares 2999.
        Assert.Throws<InvalidDataException>(() => CompressedCertificateHelper.Decode(Message(1, zlib, Certificate.Length - 1)));
    }
}
