using System.Buffers.Binary;
using System.Net;
using System.Text;

namespace Draretix.Net.Tun2socks.Internal.Tls;

/// <summary>
/// Pure extraction of the SNI (server name) hostname from a TLS ClientHello. Used to recover the
/// destination hostname for an off-tunnel TCP flow whose destination is a fake-DNS address: the
/// hostname appears in plaintext in the ClientHello and nowhere else. Bounds-checked on every length
/// field; no allocation beyond the returned hostname string.
/// </summary>
internal static class ClientHelloParser
{
    private const byte ContentTypeHandshake = 0x16;
    private const byte HandshakeTypeClientHello = 0x01;
    private const ushort ExtensionServerName = 0x0000;
    private const byte NameTypeHostName = 0x00;
    private const int MaxHostNameBytes = 255;

    /// <summary>
    /// Extracts the SNI hostname from <paramref name="record"/>, the first TLS record of a connection
    /// an app opened as TCP. Accepts a single handshake record carrying a ClientHello containing a
    /// host_name SNI entry. Returns <c>false</c> for malformed or truncated input, a non-ClientHello
    /// handshake, or a record with no SNI (ECH / QUIC), and never throws on attacker-controlled bytes.
    /// The hostname is validated ASCII and non-IP; nothing else is dereferenced.
    /// </summary>
    public static bool TryParseSni(ReadOnlySpan<byte> record, out string host)
    {
        host = null!;
        // Five bytes is the record header: content type, two version bytes and a two-byte length.
        // The version bytes are never checked, so any record version is accepted.
        if (record.Length < 5 || record[0] != ContentTypeHandshake) return false;
        var recordLength = BinaryPrimitives.ReadUInt16BigEndian(record.Slice(3, 2));
        // Only a ClientHello that fits in this single record is parsed; one split across records
        // fails here rather than being put back together.
        if (5 + recordLength > record.Length) return false;
        var fragment = record.Slice(5, recordLength);

        if (fragment.Length < 4 || fragment[0] != HandshakeTypeClientHello) return false;
        // The handshake length is 24 bits big-endian. For example, bytes 00 01 2C give 300.
        var handshakeLength = (fragment[1] << 16) | (fragment[2] << 8) | fragment[3];
        var body = fragment.Slice(4);
        // The record may hold more than the handshake, for example a second handshake message, so
        // the body is trimmed to the declared length before walking it.
        if (body.Length < handshakeLength) return false;
        body = body.Slice(0, handshakeLength);

        var offset = 0;
        // Two version bytes plus a 32-byte random give 34 fixed bytes before the first
        // length-prefixed vector.
        if (!Skip(body, ref offset, 2 + 32)) return false;    // version + random
        if (!SkipVector8(body, ref offset)) return false;     // session id
        if (!SkipVector16(body, ref offset)) return false;    // cipher suites
        if (!SkipVector8(body, ref offset)) return false;     // compression methods

        // A ClientHello that ends after the compression methods, with no extensions block, is
        // treated as having no SNI.
        if (offset + 2 > body.Length) return false;
        var extensionsLength = BinaryPrimitives.ReadUInt16BigEndian(body.Slice(offset, 2));
        offset += 2;
        if (offset + extensionsLength > body.Length) return false;
        return TryFindServerName(body.Slice(offset, extensionsLength), out host);
    }

    private static bool TryFindServerName(ReadOnlySpan<byte> extensions, out string host)
    {
        host = null!;
        var offset = 0;
        while (offset + 4 <= extensions.Length)
        {
            var type = BinaryPrimitives.ReadUInt16BigEndian(extensions.Slice(offset, 2));
            var length = BinaryPrimitives.ReadUInt16BigEndian(extensions.Slice(offset + 2, 2));
            offset += 4;
            // Checking before any slice means a length that runs past the end gives false, never
            // an out-of-range exception.
            if (offset + length > extensions.Length) return false;

            if (type == ExtensionServerName)
                return TryParseServerNameList(extensions.Slice(offset, length), out host);

            // Each iteration moves at least four bytes, so the loop always ends, even on lengths
            // of zero.
            offset += length;
        }
        return false;
    }

    private static bool TryParseServerNameList(ReadOnlySpan<byte> body, out string host)
    {
        host = null!;
        if (body.Length < 2) return false;
        var listLength = BinaryPrimitives.ReadUInt16BigEndian(body.Slice(0, 2));
        if (2 + listLength > body.Length) return false;
        var list = body.Slice(2, listLength);

        // One host_name entry is the expected case; stop at the first entry of type host_name.
        if (list.Length < 3 || list[0] != NameTypeHostName) return false;
        var nameLength = BinaryPrimitives.ReadUInt16BigEndian(list.Slice(1, 2));
        if (3 + nameLength > list.Length) return false;
        return TryDecodeHost(list.Slice(3, nameLength), out host);
    }

    /// <summary>
    /// Decodes the host_name bytes as ASCII and rejects non-hostnames: empty, over the length cap,
    /// containing a control byte, a space, or a non-ASCII byte, or being a literal IP address (RFC 6066
    /// forbids sending an IP literal as the SNI host_name).
    /// </summary>
    private static bool TryDecodeHost(ReadOnlySpan<byte> name, out string host)
    {
        host = null!;
        // The 255-byte cap matches the DNS limit on the length of a full name.
        if (name.Length == 0 || name.Length > MaxHostNameBytes) return false;

        foreach (var b in name)
        {
            // This excludes space and all control bytes (0x20 and below), plus DEL and every byte
            // with the high bit set, so the ASCII decode below is lossless.
            if (b is <= 0x20 or >= 0x7F) return false;
        }

        var candidate = Encoding.ASCII.GetString(name);
        // A dotted or colon-form IP literal is rejected so that a name that is really an address
        // is never returned as the flow's hostname.
        if (IPAddress.TryParse(candidate, out _)) return false;

        host = candidate;
        return true;
    }

    private static bool Skip(ReadOnlySpan<byte> span, ref int offset, int count)
    {
        // The arithmetic cannot overflow here: offset is at most 64 KiB and count at most 65535,
        // both far below int.MaxValue.
        if (offset + count > span.Length) return false;
        offset += count;
        return true;
    }

    private static bool SkipVector8(ReadOnlySpan<byte> span, ref int offset)
    {
        if (offset + 1 > span.Length) return false;
        var length = span[offset];
        offset += 1;
        return Skip(span, ref offset, length);
    }

    private static bool SkipVector16(ReadOnlySpan<byte> span, ref int offset)
    {
        if (offset + 2 > span.Length) return false;
        var length = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(offset, 2));
        offset += 2;
        return Skip(span, ref offset, length);
    }
}
