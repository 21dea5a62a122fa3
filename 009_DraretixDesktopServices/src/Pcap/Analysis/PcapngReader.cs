using System.Buffers.Binary;
using System.Text;

namespace Draretix.Desktop.Services.Pcap.Analysis;

/// <summary>One packet recovered from a capture file.
/// Data is the captured packet as recorded, in the layer named by <see cref="LinkType" />.</summary>
public sealed record RawFrame(
    int Number,
    DateTime TimestampUtc,
    int InterfaceId,
    ushort LinkType,
    int OriginalLength,
    ReadOnlyMemory<byte> Data);

/// <summary>Reads the packets of a .pcapng file. Implemented by hand so the project takes no third-party
/// capture dependency: block layout is specified in draft-ietf-opsawg-pcapng.</summary>
public sealed class PcapngReader
{
    const uint SectionHeaderBlock = 0x0A0D0D0A;
    const uint InterfaceDescriptionBlock = 0x00000001;
    const uint EnhancedPacketBlock = 0x00000006;
    const uint DecryptionSecretsBlock = 0x0000000A;
    const uint ByteOrderMagic = 0x1A2B3C4D;

    /// <summary>TLS key log material; its presence means encrypted traffic could be decoded.</summary>
    const uint TlsKeyLogSecretsType = 0x544C534B; // "TLSK"

    static readonly DateTime Epoch = DateTime.UnixEpoch;

    readonly byte[] _bytes;

    public PcapngReader(byte[] bytes)
    {
        _bytes = bytes;
    }

    /// <summary>Reads a capture from a stream.</summary>
    /// <param name="maxBytes">Upper bound on the bytes buffered. A capture is held in full, so loading
    /// fails once the limit would be exceeded rather than growing without bound.</param>
    public static PcapngReader FromStream(Stream stream, int maxBytes = 512 * 1024 * 1024)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];

        while (true)
        {
            var read = stream.Read(chunk, 0, chunk.Length);
            if (read <= 0)
                break;

            if (buffer.Length + read > maxBytes)
                throw new InvalidOperationException(
                    $"Capture larger than {maxBytes} bytes; refusing to load it in memory.");

            buffer.Write(chunk, 0, read);
        }

        return new PcapngReader(buffer.ToArray());
    }

    /// <summary>Whether a DSB with TLS key material was present, so encrypted payload is readable.</summary>
    public bool HasTlsKeyLog { get; private set; }

    /// <summary>True when the file ended mid block: the last packets were not all recovered.</summary>
    public bool Truncated { get; private set; }

    /// <summary>Capture machine, from the Section Header Block options.</summary>
    public string? Hardware { get; private set; }

    /// <summary>Capture host's operating system.</summary>
    public string? OperatingSystem { get; private set; }

    /// <summary>Capturing application.</summary>
    public string? Application { get; private set; }

    /// <summary>Reads every packet in the capture, in file order.</summary>
    public List<RawFrame> ReadAllFrames()
    {
        var frames = new List<RawFrame>();
        var interfaces = new List<(ushort LinkType, long Numerator, long Denominator)>();

        var littleEndian = true;
        var offset = 0;

        while (offset + 12 <= _bytes.Length)
        {
            var blockType = ReadUInt32(_bytes, offset, littleEndian);

            // The Section Header Block carries its own byte order, so it must be checked before the rest
            // of the block can be read.
            if (blockType == SectionHeaderBlock)
            {
                // The magic sits after the type and length words; reading it as little endian and
                // comparing tells the order of the whole section, and every later read uses the
                // flag set here.
                littleEndian = BinaryPrimitives.ReadUInt32LittleEndian(_bytes.AsSpan(offset + 8)) == ByteOrderMagic;

                // A new section may renumber its interfaces, so the previous section's list no longer applies.
                interfaces.Clear();
            }

            // The length is read only after the byte order is known, since a big-endian section
            // header would otherwise give a wrong length.
            var blockLength = (int)ReadUInt32(_bytes, offset, littleEndian, 4);

            // A length under 12 cannot hold the type and the two length words, and would leave the
            // offset unchanged or moving backwards; either case stops reading and marks the file
            // as cut short.
            if (blockLength < 12 || offset + blockLength > _bytes.Length)
            {
                Truncated = true;
                break;
            }

            // The body excludes the type and length words at the front and the trailing copy of
            // the length, so 12 bytes fewer than the block.
            var body = _bytes.AsSpan(offset + 8, blockLength - 12);

            switch (blockType)
            {
                case SectionHeaderBlock:
                    // 16 is the fixed Section Header Block fields past the type and length words:
                    // byte order magic, major and minor version (2 each) and a 64-bit section length.
                    ReadSectionOptions(body[16..], littleEndian);
                    break;

                case InterfaceDescriptionBlock:
                {
                    var linkType = ReadUInt16(body, 0, littleEndian);
                    // Options start past the 8 fixed bytes: link type, a reserved field and the
                    // snap length.
                    var (numerator, denominator) = ReadTimestampResolution(body[8..], littleEndian);

                    interfaces.Add((linkType, numerator, denominator));
                    break;
                }

                case EnhancedPacketBlock:
                {
                    // 20 bytes are the fixed fields read below; a shorter block is skipped, not
                    // treated as truncation.
                    if (body.Length < 20)
                        break;

                    var interfaceId = (int)ReadUInt32(body, 0, littleEndian);
                    var tsHigh = ReadUInt32(body, 4, littleEndian);
                    var tsLow = ReadUInt32(body, 8, littleEndian);
                    var capturedLength = (int)ReadUInt32(body, 12, littleEndian);
                    var originalLength = (int)ReadUInt32(body, 16, littleEndian);

                    // The cast from uint can turn a length above int.MaxValue negative, which is
                    // caught here alongside data running past the block.
                    if (capturedLength < 0 || 20 + capturedLength > body.Length)
                        break;

                    // An interface the file never described would otherwise index out of range, so a packet
                    // from one is read with the default resolution rather than discarded.
                    var (linkType, numerator, denominator) = interfaceId >= 0 && interfaceId < interfaces.Count
                        ? interfaces[interfaceId]
                        : ((ushort) 1, 10L, 1L);

                    // Timestamps are split into two 32-bit halves, high word first, counting units
                    // of the interface's resolution.
                    var raw = ((long) tsHigh << 32) | tsLow;
                    // Scales raw units to 100 ns ticks, with integer arithmetic when one side divides
                    // the other. For microseconds (10, 1) each unit is 10 ticks; for nanoseconds
                    // (1, 100) every 100 units make one tick, so finer detail is dropped. A binary
                    // resolution such as (10^7, 2^10) goes through decimal so the ratio is not cut.
                    var ticks = numerator % denominator == 0
                        ? raw * (numerator / denominator)
                        : denominator % numerator == 0
                            ? raw / (denominator / numerator)
                            : (long) ((decimal) raw * numerator / denominator);

                    // The frame shares the file buffer instead of copying it, so the reader's
                    // array must stay unchanged while frames are in use.
                    var packet = _bytes.AsMemory(offset + 8 + 20, capturedLength);
                    frames.Add(new RawFrame(frames.Count + 1, Epoch.AddTicks(ticks), interfaceId, linkType,
                        originalLength, packet));
                    break;
                }

                case DecryptionSecretsBlock:
                {
                    if (body.Length >= 4 && ReadUInt32(body, 0, littleEndian) == TlsKeyLogSecretsType)
                        HasTlsKeyLog = true;

                    break;
                }
            }

            // Blocks whose type is not handled are stepped over by their length alone.
            offset += blockLength;
        }

        return frames;
    }

    void ReadSectionOptions(ReadOnlySpan<byte> options, bool littleEndian)
    {
        var position = 0;

        while (position + 4 <= options.Length)
        {
            var optionCode = ReadUInt16(options, position, littleEndian);
            var optionLength = ReadUInt16(options, position + 2, littleEndian);

            position += 4;

            // Code 0 is the end of options; a length running past the block ends parsing instead
            // of reading out of bounds.
            if (optionCode == 0 || position + optionLength > options.Length)
                break;

            var value = Encoding.UTF8.GetString(options.Slice(position, optionLength));

            switch (optionCode)
            {
                case 2:
                    Hardware = value;
                    break;
                case 3:
                    OperatingSystem = value;
                    break;
                case 4:
                    Application = value;
                    break;
            }

            // Options are padded to a 32-bit boundary.
            position += (optionLength + 3) & ~3;
        }
    }

    /// <summary>The if_tsresol option gives each interface's timestamp unit: 10^-n or 2^-n seconds.
    /// The default, 6, is microseconds.</summary>
    static (long Numerator, long Denominator) ReadTimestampResolution(ReadOnlySpan<byte> options, bool littleEndian)
    {
        var position = 0;

        while (position + 4 <= options.Length)
        {
            var optionCode = ReadUInt16(options, position, littleEndian);
            var optionLength = ReadUInt16(options, position + 2, littleEndian);

            position += 4;

            if (optionCode == 0 || position + optionLength > options.Length)
                break;

            if (optionCode == 9 && optionLength >= 1)
            {
                var resol = options[position];

                if ((resol & 0x80) == 0)
                {
                    var exponent = resol & 0x7F;
                    // Returns the resolution as a ratio to 100 ns ticks. Exponent 6 gives (10, 1),
                    // and exponent 9 gives (1, 100).
                    return exponent > 7
                        ? (1, (long) Math.Pow(10, exponent - 7))
                        : ((long) Math.Pow(10, 7 - exponent), 1);
                }

                // With the top bit set the unit is 2^-n seconds, so ticks are raw * 10^7 / 2^n;
                // the shift is capped at 62 to keep the long from overflowing.
                var power = resol & 0x7F;
                return (10_000_000, 1L << Math.Min(power, 62));
            }

            position += (optionLength + 3) & ~3;
        }

        // Applies when the option is absent, and also when the options are cut short before it.
        return (10, 1); // default: microseconds
    }

    /// <summary>
    /// The extra offset lets the block length be read as the word 4 bytes past the block start.
    /// </summary>
    static uint ReadUInt32(ReadOnlySpan<byte> span, int offset, bool littleEndian, int extra = 0)
    {
        var slice = span.Slice(offset + extra, 4);
        return littleEndian
            ? BinaryPrimitives.ReadUInt32LittleEndian(slice)
            : BinaryPrimitives.ReadUInt32BigEndian(slice);
    }

    static ushort ReadUInt16(ReadOnlySpan<byte> span, int offset, bool littleEndian)
    {
        var slice = span.Slice(offset, 2);

        return littleEndian
            ? BinaryPrimitives.ReadUInt16LittleEndian(slice)
            : BinaryPrimitives.ReadUInt16BigEndian(slice);
    }
}
