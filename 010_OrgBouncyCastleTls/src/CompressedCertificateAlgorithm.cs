namespace Org.BouncyCastle.Tls;

/// <summary>Certificate compression algorithms (RFC 8879).</summary>
public enum CompressedCertificateAlgorithm
{
    Zlib = 1,
    Brotli = 2,
}
