/*
 * Reads a compressed certificate message from a stream and returns its decompressed bytes as a new
 * in-memory stream. Decode reads the algorithm id, the declared uncompressed length and the
 * compressed payload in that order, then passes the payload and length to the zlib or Brotli
 * routine. Both routines reject output that is not exactly the declared size.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace Org.BouncyCastle.Tls;

public static class CompressedCertificateHelper
{
    public static MemoryStream Decode(Stream stream)
    {
        var algorithm = (CompressedCertificateAlgorithm)TlsUtilities.ReadUint16(stream);
        int uncompressedLength = TlsUtilities.ReadUint24(stream);
        byte[] compressedCertificate = TlsUtilities.ReadOpaque24(stream);

        switch (algorithm)
        {
            case CompressedCertificateAlgorithm.Zlib:
                return InternalDecodeZLib(compressedCertificate, uncompressedLength);
            case CompressedCertificateAlgorithm.Brotli:
                return InternalDecodeBrotli(compressedCertificate, uncompressedLength);
            default:
                // Any algorithm value other than zlib or Brotli is rejected here, after the
                // payload has already been read from the stream.
                throw new NotSupportedException("Unsupported compression algorithm");
        }
    }

    static MemoryStream InternalDecodeBrotli(byte[] compressedCertificate, int uncompressedLength)
    {
        using var brotliStream = new BrotliStream(new MemoryStream(compressedCertificate),
                                          CompressionMode.Decompress);

        var extractedFileMemory = new byte[uncompressedLength];

        // The buffer is exactly the declared length, so this reads at most that many bytes and
        // returns fewer only if the decompressed data ends early.
        int extractedLength = brotliStream.ReadAtLeast(extractedFileMemory, uncompressedLength,
                                                       throwOnEndOfStream: false);

        // The extra ReadByte catches output longer than declared: with a declared length of 1000
        // and 1001 decompressed bytes, the buffer fills and one byte is left, so this throws.
        if (extractedLength != uncompressedLength || brotliStream.ReadByte() != -1)
            throw new InvalidDataException("Decompressed certificate length does not match the declared length");

        var extractedFile = new MemoryStream(extractedFileMemory);

        extractedFile.Seek(0, SeekOrigin.Begin);

        return extractedFile;
    }

    static MemoryStream InternalDecodeZLib(byte[] compressedCertificate, int uncompressedLength)
    {
        using var zlibStream = new ZLibStream(new MemoryStream(compressedCertificate),
                                          CompressionMode.Decompress);

        var extractedFileMemory = new byte[uncompressedLength];

        int extractedLength = zlibStream.ReadAtLeast(extractedFileMemory, uncompressedLength,
                                                     throwOnEndOfStream: false);

        // With a declared length of zero, this check passes only when the data decompresses to
        // nothing.
        if (extractedLength != uncompressedLength || zlibStream.ReadByte() != -1)
            throw new InvalidDataException("Decompressed certificate length does not match the declared length");

        var extractedFile = new MemoryStream(extractedFileMemory);

        extractedFile.Seek(0, SeekOrigin.Begin);

        return extractedFile;
    }
}
