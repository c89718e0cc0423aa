/*
 * Checks a byte array against its declared media type without decoding pixels, returning a
 * MediaByteInspection with a SHA-256 hex hash, the detected type, a state of valid, invalid or
 * unsupported, and a reason code. Inspect hashes and sniffs the leading bytes, applies the size
 * caps, then sends text and JSON to strict UTF-8 and JSON checks and images to the PNG chunk walk
 * or the JPEG segment walk. The PNG walk checks every chunk's CRC against a table built once when
 * the type initialises. The JPEG walk uses Quantization and Huffman to record which table slots
 * are defined, so a later scan can require them. Both walks cap how many structures they visit and
 * stop at the first fault.
 */
namespace DaldeLio;

using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>
/// Width and Height are set only by the image walks and can appear on an invalid result when the
/// fault came after the header was read; Text is set only when a text or JSON body passes every
/// check.
/// </summary>
internal sealed record MediaByteInspection(
    string Sha256,
    string DetectedMime,
    int ByteLength,
    string ByteState,
    string ReasonCode,
    int? Width,
    int? Height,
    string? Text);

internal static class MediaByteInspector
{
    /// <summary>
    /// Input above 1 MiB is rejected before any parsing, though it is still hashed.
    /// </summary>
    internal const int MaxBytes = 1048576;
    /// <summary>
    /// Text and JSON bodies have a lower cap of 32 KiB.
    /// </summary>
    internal const int MaxTextBytes = 32768;
    internal const int MaxDimension = 16384;
    /// <summary>
    /// Equals 8192 × 8192, so a 16384-wide image may be at most 4096 rows tall.
    /// </summary>
    internal const long MaxPixels = 67108864L;
    /// <summary>
    /// Bounds how many PNG chunks or JPEG segments, restart markers included, one walk may visit.
    /// </summary>
    internal const int MaxSegments = 4096;
    /// <summary>
    /// Emits no byte order mark and throws on any malformed sequence, which Inspect turns into
    /// media_text_encoding_invalid.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    private static readonly uint[] CrcTable = CreateCrcTable();

    /// <summary>
    /// Positional factory, so each return site names only the optional fields it fills.
    /// </summary>
    private static MediaByteInspection Result(string hash, string mime, int length, string state,
        string reason, int? width = null, int? height = null, string? text = null)
        => new(hash, mime, length, state, reason, width, height, text);

    /// <summary>
    /// Hashes the bytes, then checks them against the declared type: text and JSON are decoded as
    /// strict UTF-8 (JSON also parsed, with repeated names refused); PNG and JPEG must be what the
    /// leading bytes say and pass the structure walk. No pixel is decoded.
    /// </summary>
    internal static MediaByteInspection Inspect(byte[] bytes, string declaredMime)
    {
        // The hash is taken over the whole input before the empty and size checks, so every
        // result, rejections included, carries it.
        string hash = Convert.ToHexStringLower(SHA256.HashData(bytes));
        string detected = Sniff(bytes);
        if (bytes.Length == 0) return Result(hash, detected, 0, "invalid", "media_empty");
        if (bytes.Length > MaxBytes) return Result(hash, detected, bytes.Length, "invalid", "media_size_limit");
        if (declaredMime is "text/plain" or "application/json")
        {
            // Only bytes with no binary signature are read as text.
            if (detected != "application/octet-stream") return Result(hash, detected, bytes.Length, "unsupported", "media_type_mismatch");
            // From here on the declared type is reported, because sniffing gives only the generic
            // octet-stream for text.
            if (bytes.Length > MaxTextBytes) return Result(hash, declaredMime, bytes.Length, "invalid", "media_text_limit");
            string text;
            try { text = StrictUtf8.GetString(bytes); }
            catch (DecoderFallbackException) { return Result(hash, declaredMime, bytes.Length, "invalid", "media_text_encoding_invalid"); }
            // char.IsControl also matches DEL and the C1 range, so a NUL or escape character
            // anywhere fails; only tab, carriage return and line feed pass.
            if (text.Any(c => char.IsControl(c) && c is not ('\t' or '\r' or '\n')))
                return Result(hash, declaredMime, bytes.Length, "invalid", "media_text_control_character");
            if (declaredMime == "application/json")
            {
                // Default parse options reject comments and trailing commas with JsonException,
                // and CheckJson throws the same exception, so duplicate names share the
                // media_json_invalid reason.
                try { using JsonDocument document = JsonDocument.Parse(bytes); CheckJson(document.RootElement); }
                catch (JsonException) { return Result(hash, declaredMime, bytes.Length, "invalid", "media_json_invalid"); }
            }
            return Result(hash, declaredMime, bytes.Length, "valid", "media_text_checked", text: text);
        }
        // A declared image type must match the signature, so a JPEG labelled PNG is not valid.
        if (detected != declaredMime) return Result(hash, detected, bytes.Length, "invalid", "media_type_mismatch");
        // Only PNG and JPEG have structure walks; a matching PDF, ZIP or SVG declaration is
        // reported unsupported rather than invalid.
        return detected switch
        {
            "image/png" => Png(bytes, hash),
            "image/jpeg" => Jpeg(bytes, hash),
            _ => Result(hash, detected, bytes.Length, "unsupported", "media_type_unsupported"),
        };
    }

    /// <summary>
    /// Tests signatures in a fixed order and falls back to application/octet-stream, the one result
    /// Inspect lets through to the text path.
    /// </summary>
    private static string Sniff(ReadOnlySpan<byte> bytes)
    {
        if (bytes.StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A })) return "image/png";
        if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF) return "image/jpeg";
        if (bytes.StartsWith("%PDF-"u8)) return "application/pdf";
        if (bytes.StartsWith("PK\x03\x04"u8) || bytes.StartsWith("PK\x05\x06"u8)
            || bytes.StartsWith("PK\x07\x08"u8))
            return "application/zip";
        // A UTF-8 byte order mark is skipped so SVG saved with one is still caught; at most 256
        // bytes after it are read, and leading whitespace is trimmed.
        int start = bytes.StartsWith("\uFEFF"u8) ? 3 : 0;
        string text = Encoding.ASCII.GetString(bytes.Slice(start, Math.Min(bytes.Length - start, 256)))
            .TrimStart(' ', '\t', '\r', '\n');
        // An XML prolog counts as SVG only if an svg tag appears inside that 256-byte window;
        // other XML stays octet-stream.
        if (text.StartsWith("<svg", StringComparison.OrdinalIgnoreCase)
            || (text.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase)
                && text.Contains("<svg", StringComparison.OrdinalIgnoreCase)))
            return "image/svg+xml";
        return "application/octet-stream";
    }

    /// <summary>
    /// Recurses through the whole tree; names compare ordinally, so "a" and "A" may coexist, but
    /// {"x":{"k":1,"k":2}} throws at the inner object.
    /// </summary>
    private static void CheckJson(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (JsonProperty item in value.EnumerateObject())
            {
                if (!names.Add(item.Name)) throw new JsonException();
                CheckJson(item.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
            foreach (JsonElement item in value.EnumerateArray()) CheckJson(item);
    }

    /// <summary>
    /// The product is taken as long so 16384 × 16384 cannot overflow int; that is 268,435,456
    /// pixels and fails, while 8192 × 8192 passes exactly.
    /// </summary>
    private static bool Dimensions(int width, int height)
        => width > 0 && height > 0 && width <= MaxDimension && height <= MaxDimension
            && (long)width * height <= MaxPixels;

    /// <summary>
    /// Byte-wise lookup table for the reflected CRC-32 that PNG uses: each entry is its index run
    /// through eight shift and conditional XOR steps.
    /// </summary>
    private static uint[] CreateCrcTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < table.Length; i++)
        {
            uint value = i;
            for (int j = 0; j < 8; j++)
                value = (value & 1) != 0 ? 0xEDB88320U ^ (value >> 1) : value >> 1;
            table[i] = value;
        }
        return table;
    }

    private static uint Crc(ReadOnlySpan<byte> bytes)
    {
        // Starts from all ones and inverts at the end, so an empty span yields zero; each byte
        // indexes the table with the low eight bits of the running value.
        uint crc = uint.MaxValue;
        foreach (byte item in bytes)
            crc = CrcTable[(crc ^ item) & 0xFF] ^ (crc >> 8);
        return ~crc;
    }

    private static MediaByteInspection Png(byte[] bytes, string hash)
    {
        int? width = null, height = null;
        MediaByteInspection Invalid(string reason) => Result(hash, "image/png", bytes.Length, "invalid", reason, width, height);

        // Offset 8 skips the signature Sniff matched; each chunk is 4 length bytes, 4 type bytes,
        // the data and a 4-byte CRC, hence 12 + size per step.
        int offset = 8, segments = 0;
        // These flags hold chunk order: IHDR first and once, PLTE at most once and before any
        // IDAT, IDAT chunks contiguous, IEND last.
        bool seenHeader = false, seenPalette = false, seenData = false, dataEnded = false;
        int paletteColors = 0;
        long dataLength = 0;
        byte bitDepth = 0, colorType = 0;
        while (offset < bytes.Length)
        {
            if (++segments > MaxSegments) return Invalid("media_structure_limit");
            if (bytes.Length - offset < 12) return Invalid("media_png_truncated");
            uint length = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(offset, 4));
            // Compared as unsigned against what remains after the 12 fixed bytes, so a length near
            // 4 GiB cannot wrap the int arithmetic; with 100 bytes left, at most 88 is allowed.
            if (length > (uint)(bytes.Length - offset - 12)) return Invalid("media_png_chunk_length_invalid");
            int size = (int)length;
            ReadOnlySpan<byte> type = bytes.AsSpan(offset + 4, 4);
            ReadOnlySpan<byte> data = bytes.AsSpan(offset + 8, size);
            // 'and' binds tighter than 'or', so each type byte must be an ASCII letter.
            for (int i = 0; i < 4; i++)
                if (type[i] is < (byte)'A' or > (byte)'Z' and < (byte)'a' or > (byte)'z')
                    return Invalid("media_png_chunk_type_invalid");
            // Bit 5 of the third type byte is reserved in the PNG format, so that letter must be
            // uppercase.
            if ((type[2] & 0x20) != 0) return Invalid("media_png_chunk_type_invalid");
            uint expected = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(offset + 8 + size, 4));
            // The CRC covers type and data but not the length field.
            if (Crc(bytes.AsSpan(offset + 4, size + 4)) != expected) return Invalid("media_png_crc_invalid");
            bool ihdr = type.SequenceEqual("IHDR"u8), plte = type.SequenceEqual("PLTE"u8);
            bool idat = type.SequenceEqual("IDAT"u8), iend = type.SequenceEqual("IEND"u8);
            // Runs after the CRC check, so a corrupt first chunk reports a CRC fault before a
            // missing header.
            if (!seenHeader && !ihdr) return Invalid("media_png_header_required");
            if (ihdr)
            {
                if (seenHeader || size != 13) return Invalid("media_png_header_invalid");
                seenHeader = true;
                uint w = BinaryPrimitives.ReadUInt32BigEndian(data[..4]), h = BinaryPrimitives.ReadUInt32BigEndian(data[4..8]);
                // Checked before the cast because a large unsigned value would turn negative as
                // int.
                if (w > int.MaxValue || h > int.MaxValue) return Invalid("media_dimension_limit");
                width = (int)w; height = (int)h;
                if (!Dimensions(width.Value, height.Value)) return Invalid("media_dimension_limit");
                bitDepth = data[8]; colorType = data[9];
                // Allowed bit depths per PNG colour type: 0 grey, 2 truecolour, 3 indexed, 4 grey
                // with alpha, 6 truecolour with alpha.
                bool validDepth = colorType switch
                {
                    0 => bitDepth is 1 or 2 or 4 or 8 or 16,
                    2 or 4 or 6 => bitDepth is 8 or 16,
                    3 => bitDepth is 1 or 2 or 4 or 8,
                    _ => false,
                };
                // Compression and filter methods must be 0 and interlace 0 or 1.
                if (!validDepth || data[10] != 0 || data[11] != 0 || data[12] > 1)
                    return Invalid("media_png_header_invalid");
            }
            else if (plte)
            {
                // A palette has 1 to 256 three-byte entries and is barred for grey types; indexed
                // images may not exceed 2^bitDepth entries, so at depth 2 a 15-byte PLTE of 5
                // entries fails.
                if (seenPalette || seenData || size == 0 || size > 768 || size % 3 != 0
                    || colorType is 0 or 4 || (colorType == 3 && size / 3 > 1 << bitDepth))
                    return Invalid("media_png_palette_invalid");
                seenPalette = true;
            }
            else if (idat)
            {
                // Indexed images need PLTE before data, and once a skipped chunk has followed IDAT
                // no further IDAT is accepted.
                if (colorType == 3 && !seenPalette || dataEnded) return Invalid("media_png_data_order_invalid");
                // Lengths are summed so IEND can demand some data overall even if single IDAT
                // chunks are empty.
                seenData = true; dataLength += size;
            }
            else if (iend)
            {
                // IEND must be empty, follow data and end exactly at the last byte; any trailing
                // byte fails.
                if (size != 0 || !seenData || dataLength == 0 || offset + 12 != bytes.Length)
                    return Invalid("media_png_end_invalid");
                return Result(hash, "image/png", bytes.Length, "valid", "media_structure_only_pixels_not_decoded", width, height);
            }
            else
            {
                // An unknown chunk with an uppercase first letter is critical and reported
                // unsupported; lowercase ones are skipped but close the IDAT run once data has
                // started.
                if ((type[0] & 0x20) == 0) return Result(hash, "image/png", bytes.Length, "unsupported", "media_png_critical_chunk_unsupported", width, height);
                if (seenData) dataEnded = true;
            }
            offset += 12 + size;
        }
        // Bytes ran out without IEND, which includes input holding only the signature.
        return Invalid("media_png_end_required");
    }

    /// <summary>
    /// Walks every table in a DQT payload and marks each slot it defines; slots may be marked
    /// before a later table fails, but the caller then rejects the file.
    /// </summary>
    private static bool Quantization(ReadOnlySpan<byte> data, bool[] tables)
    {
        int offset = 0;
        if (data.Length == 0) return false;
        while (offset < data.Length)
        {
            byte header = data[offset++];
            // High nibble is precision, 0 for 8-bit and 1 for 16-bit entries, low nibble the slot
            // 0 to 3; one 8-bit table makes a 65-byte payload.
            int precision = header >> 4, destination = header & 15;
            if (precision > 1 || destination > 3) return false;
            int size = 64 * (precision + 1);
            if (data.Length - offset < size) return false;
            // Any zero entry is refused.
            for (int i = 0; i < 64; i++)
                if (precision == 0 ? data[offset + i] == 0 : BinaryPrimitives.ReadUInt16BigEndian(data.Slice(offset + i * 2, 2)) == 0)
                    return false;
            tables[destination] = true;
            offset += size;
        }
        return true;
    }

    /// <summary>
    /// Checks each table in a DHT payload and marks its DC slot for class 0 or its AC slot for
    /// class 1.
    /// </summary>
    private static bool Huffman(ReadOnlySpan<byte> data, bool[] dc, bool[] ac)
    {
        int offset = 0;
        if (data.Length == 0) return false;
        while (offset < data.Length)
        {
            // 17 bytes cover the class and slot byte plus the 16 per-length counts, read before
            // the symbol total is known.
            if (data.Length - offset < 17) return false;
            byte header = data[offset++];
            int @class = header >> 4, destination = header & 15;
            if (@class > 1 || destination > 3) return false;
            // capacity counts unused codes at the current length: it doubles per length and loses
            // those assigned; counts of 3 at length 1 give 2 - 3 = -1 and fail, while 0 then 3
            // give 2, then 4 - 3 = 1.
            int symbols = 0, capacity = 1;
            for (int i = 0; i < 16; i++)
            {
                byte count = data[offset + i];
                symbols += count;
                capacity = capacity * 2 - count;
                if (capacity < 0) return false;
            }
            offset += 16;
            // Between 1 and 256 symbols, all of which must lie inside the payload.
            if (symbols < 1 || symbols > 256 || data.Length - offset < symbols) return false;
            offset += symbols;
            if (@class == 0) dc[destination] = true; else ac[destination] = true;
        }
        return true;
    }

    private static MediaByteInspection Jpeg(byte[] bytes, string hash)
    {
        int? width = null, height = null;
        MediaByteInspection Invalid(string reason) => Result(hash, "image/jpeg", bytes.Length, "invalid", reason, width, height);

        // Starts after the two start-of-image bytes Sniff matched.
        int offset = 2, segments = 0;
        bool seenFrame = false, progressive = false, seenScan = false;
        // Maps each frame component id to its quantization slot so scans can require that table.
        var frameComponents = new Dictionary<byte, byte>();
        // dc, ac and q record slots defined so far, so tables must precede the scan using them;
        // restart holds the DRI interval, 0 meaning none.
        var dc = new bool[4]; var ac = new bool[4]; var q = new bool[4]; int restart = 0;
        while (offset < bytes.Length)
        {
            if (++segments > MaxSegments) return Invalid("media_structure_limit");
            if (bytes[offset++] != 0xFF) return Invalid("media_jpeg_marker_invalid");
            while (offset < bytes.Length && bytes[offset] == 0xFF) offset++;
            if (offset >= bytes.Length) return Invalid("media_jpeg_truncated");
            byte marker = bytes[offset++];
            // End of image is accepted only after a frame and a scan, and only as the last two
            // bytes.
            if (marker == 0xD9) return seenFrame && seenScan && offset == bytes.Length
                ? Result(hash, "image/jpeg", bytes.Length, "valid", "media_structure_only_pixels_not_decoded", width, height)
                : Invalid("media_jpeg_end_invalid");
            // Restart markers, a second start of image and a stuffed zero cannot stand outside
            // scan data.
            if (marker is >= 0xD0 and <= 0xD7 or 0xD8 or 0x00) return Invalid("media_jpeg_marker_invalid");
            if (bytes.Length - offset < 2) return Invalid("media_jpeg_truncated");
            ushort segmentLength = BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(offset, 2));
            // The length counts its own two bytes, so 67 gives a 65-byte payload; below 2 or past
            // the end of input fails.
            if (segmentLength < 2 || segmentLength > bytes.Length - offset)
                return Invalid("media_jpeg_segment_length_invalid");
            ReadOnlySpan<byte> data = bytes.AsSpan(offset + 2, segmentLength - 2);
            offset += segmentLength;
            // Only baseline (C0) and progressive (C2) frames are handled, one per file.
            if (marker is 0xC0 or 0xC2)
            {
                if (seenFrame || data.Length < 6) return Invalid("media_jpeg_frame_invalid");
                seenFrame = true; progressive = marker == 0xC2;
                if (data[0] != 8) return Result(hash, "image/jpeg", bytes.Length, "unsupported", "media_jpeg_precision_unsupported");
                // The frame header stores height before width; zero in either fails Dimensions.
                height = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(1, 2));
                width = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(3, 2));
                if (!Dimensions(width.Value, height.Value)) return Invalid("media_dimension_limit");
                byte components = data[5];
                // Each component takes three bytes, id, sampling nibbles and quantization slot, so
                // three components need exactly 15 bytes; a repeated id fails TryAdd below.
                if (components is < 1 or > 4 || data.Length != 6 + components * 3)
                    return Invalid("media_jpeg_frame_invalid");
                int samples = 0;
                for (int i = 0; i < components; i++)
                {
                    int item = 6 + i * 3;
                    int sampling = data[item + 1], quantization = data[item + 2];
                    int horizontal = sampling >> 4, vertical = sampling & 15;
                    if (horizontal is < 1 or > 4 || vertical is < 1 or > 4 || quantization > 3
                        || !frameComponents.TryAdd(data[item], (byte)quantization))
                        return Invalid("media_jpeg_frame_invalid");
                    samples += horizontal * vertical;
                }
                // The sum of horizontal × vertical factors is capped at 10; 2×2 luma with two 1×1
                // chroma gives 6.
                if (samples > 10) return Invalid("media_jpeg_sampling_invalid");
            }
            else if (marker == 0xDB)
            {
                if (!Quantization(data, q)) return Invalid("media_jpeg_quantization_invalid");
            }
            else if (marker == 0xC4)
            {
                if (!Huffman(data, dc, ac)) return Invalid("media_jpeg_huffman_invalid");
            }
            else if (marker == 0xDD)
            {
                // The payload is exactly the two-byte interval; a later DRI replaces it for the
                // scans that follow.
                if (data.Length != 2) return Invalid("media_jpeg_restart_invalid");
                restart = BinaryPrimitives.ReadUInt16BigEndian(data);
            }
            else if (marker == 0xDA)
            {
                // A scan needs an earlier frame; its header is a count byte, two bytes per
                // component and three closing bytes, so one component gives exactly 6.
                if (!seenFrame || data.Length < 6) return Invalid("media_jpeg_scan_invalid");
                byte scanComponents = data[0];
                if (scanComponents < 1 || scanComponents > frameComponents.Count || data.Length != 1 + scanComponents * 2 + 3)
                    return Invalid("media_jpeg_scan_invalid");
                int tail = 1 + scanComponents * 2;
                byte spectralStart = data[tail], spectralEnd = data[tail + 1];
                int approximationHigh = data[tail + 2] >> 4, approximationLow = data[tail + 2] & 15;
                // Sequential scans cover the full 0 to 63 spectrum in one pass; progressive DC
                // scans use 0 to 0, AC scans take one component, and a refinement's high bit
                // position is one above the low.
                if ((!progressive && (spectralStart != 0 || spectralEnd != 63 || approximationHigh != 0 || approximationLow != 0))
                    || (progressive && (spectralStart > 63 || spectralEnd > 63 || spectralStart > spectralEnd
                        || spectralStart == 0 && spectralEnd != 0 || spectralStart > 0 && scanComponents != 1
                        || approximationHigh > 13 || approximationLow > 13
                        || approximationHigh != 0 && approximationHigh != approximationLow + 1)))
                    return Invalid("media_jpeg_scan_invalid");
                // A component id may appear once per scan.
                var selectors = new HashSet<byte>();
                for (int i = 0; i < scanComponents; i++)
                {
                    byte identity = data[1 + i * 2];
                    byte selector = data[2 + i * 2];
                    // Slots are range-checked before indexing dc and ac; a DC table is needed for
                    // sequential scans and first DC passes, an AC table for sequential and AC
                    // scans, and every component needs its quantization table.
                    int table = selector >> 4, alternate = selector & 15;
                    if (!selectors.Add(identity) || !frameComponents.TryGetValue(identity, out byte index)
                        || !q[index] || table > 3 || alternate > 3
                        || ((!progressive || spectralStart == 0 && approximationHigh == 0) && !dc[table])
                        || ((!progressive || spectralStart > 0) && !ac[alternate]))
                        return Invalid("media_jpeg_scan_tables_invalid");
                }
                seenScan = true;
                // Walks entropy-coded bytes to the next real marker: plain bytes and stuffed FF00
                // count as data, and restart markers must run D0 to D7 and wrap, so D7 is followed
                // by D0.
                bool entropy = false; int nextRestart = 0;
                while (offset < bytes.Length)
                {
                    if (bytes[offset] != 0xFF) { entropy = true; offset++; continue; }
                    // Keeping markerOffset lets any other marker be handed back to the outer loop,
                    // which rereads its 0xFF.
                    int markerOffset = offset++;
                    while (offset < bytes.Length && bytes[offset] == 0xFF) offset++;
                    if (offset >= bytes.Length) return Invalid("media_jpeg_truncated");
                    byte next = bytes[offset];
                    if (next == 0) { entropy = true; offset++; }
                    else if (next is >= 0xD0 and <= 0xD7)
                    {
                        // Restart markers count toward MaxSegments and are refused when no
                        // interval was declared.
                        if (++segments > MaxSegments) return Invalid("media_structure_limit");
                        if (restart == 0 || next != 0xD0 + nextRestart) return Invalid("media_jpeg_restart_invalid");
                        nextRestart = (nextRestart + 1) % 8;
                        offset++;
                    }
                    else { offset = markerOffset; break; }
                }
                // A scan holding no entropy-coded byte fails.
                if (!entropy) return Invalid("media_jpeg_scan_empty");
            }
            else if (marker is >= 0xE0 and <= 0xEF or 0xFE)
            {
            }
            else
                return Result(hash, "image/jpeg", bytes.Length, "unsupported", "media_jpeg_coding_unsupported", width, height);
        }
        // Input ran out before an end-of-image marker.
        return Invalid("media_jpeg_end_required");
    }
}
