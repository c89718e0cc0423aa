/*
 * Inspects and rescales PNG and JPEG images through Windows GDI+ called by P/Invoke. Header reads
 * dimensions straight from the bytes without decoding. Read loads the image in GDI+, checks that
 * its size matches the header, and classifies the input as "invalid", "unavailable" or "decoded".
 * UpscaleInput combines media-type, size and trailer checks with Read, and ExportUpscale then
 * draws the source into a new bitmap of the target size and saves it as PNG or JPEG. Read and
 * ExportUpscale each start their own GDI+ session and release the handles they created in a
 * finally block.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace CalbeNix.Node;

internal static class NodeImageRaster
{
    /// <summary>
    /// Returns a state plus dimensions. Dimensions are null on most failures, but the non-Windows
    /// case reports header dimensions and a failed bit lock reports GDI+ dimensions. For example, a
    /// 4000x3000 PNG has 12,000,000 pixels, so with maximumPixels 1048576 it is "invalid" before
    /// any native call.
    /// </summary>
    internal static (string State, int? Width, int? Height) Read(byte[] bytes, long maximumPixels)
    {
        var header = Header(bytes);
        // This header check rejects input before any native work is done. Both sides are at most
        // int.MaxValue here, so their product in long cannot overflow.
        if (header is null || header.Value.Width <= 0 || header.Value.Height <= 0 || checked((long)header.Value.Width * header.Value.Height) > maximumPixels)
        {
            return ("invalid", null, null);
        }

        // Off Windows this reports "unavailable" but still returns header dimensions, since those
        // come from the bytes alone.
        if (!OperatingSystem.IsWindows()) return ("unavailable", header.Value.Width, header.Value.Height);
        // Handles start at zero so the finally block releases only what was actually created,
        // whichever step returns early.
        nuint token = 0;
        nint stream = 0, image = 0;
        try
        {
            Startup startup = new() { Version = 1 };
            // A GDI+ startup failure is reported as "unavailable" rather than "invalid".
            if (GdiplusStartup(out token, ref startup, 0) != 0) return ("unavailable", null, null);
            // Wraps the byte array in a COM stream; a zero result means creation failed.
            stream = SHCreateMemStream(bytes, (uint)bytes.Length);
            if (stream is 0 || GdipLoadImageFromStream(stream, out image) != 0) return ("invalid", null, null);
            // The decoded size must equal the header size exactly and stay within the pixel limit,
            // with the uint product taken in ulong. Sizes above int.MaxValue are excluded so the
            // later checked casts cannot throw.
            if (GdipGetImageWidth(image, out var width) != 0 || GdipGetImageHeight(image, out var height) != 0 || width is 0 || height is 0 || width > int.MaxValue || height > int.MaxValue || width != unchecked((uint)header.Value.Width) || height != unchecked((uint)header.Value.Height) || (ulong)width * height > (ulong)maximumPixels)
            {
                return ("invalid", null, null);
            }

            // The lock rectangle covers the whole image.
            Rect rect = new() { Width = checked((int)width), Height = checked((int)height) };
            Data data = new();
            // Locking the pixels in the Argb32 format makes GDI+ decode the image data. A failure
            // here is "invalid" but still carries the dimensions GDI+ reported.
            if (GdipBitmapLockBits(image, ref rect, 1, Argb32, ref data) != 0) return ("invalid", checked((int)width), checked((int)height));
            // The lock serves only as a decode test; the buffer is unlocked in the finally block
            // after the result is formed.
            try { return ("decoded", checked((int)width), checked((int)height)); }
            finally { _ = GdipBitmapUnlockBits(image, ref data); }
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException) { return ("unavailable", null, null); }
        finally
        {
            // Releases in reverse order of creation: the image before the stream it was loaded
            // from, and GDI+ shutdown last.
            if (image is not 0) _ = GdipDisposeImage(image);
            if (stream is not 0) Marshal.Release(stream);
            if (token is not 0) GdiplusShutdown(token);
        }
    }

    /// <summary>
    /// Returns (width, height) from a PNG IHDR chunk or the first JPEG start-of-frame segment, or
    /// null for any other or truncated input.
    /// </summary>
    private static (int Width, int Height)? Header(byte[] b)
    {
        // A PNG has the 8-byte signature, then the IHDR type at bytes 12..15, then a big-endian
        // width at 16 and height at 20, so 24 bytes is the minimum.
        if (b.Length >= 24 && b.AsSpan().StartsWith((ReadOnlySpan<byte>)[137, 80, 78, 71, 13, 10, 26, 10]) && System.Text.Encoding.ASCII.GetString(b, 12, 4) == "IHDR")
        {
            var width = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(16, 4));
            var height = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(20, 4));
            // Values above int.MaxValue give null instead of wrapping to negative ints.
            return width <= int.MaxValue && height <= int.MaxValue ? ((int)width, (int)height) : null;
        }
        // A JPEG must begin with the start-of-image marker, and the segment walk starts at offset
        // 2.
        if (b.Length < 4 || b[0] != 0xff || b[1] != 0xd8) return null;
        for (var p = 2; p < b.Length;)
        {
            // Each marker starts with 0xFF; repeated 0xFF fill bytes are skipped.
            if (b[p++] != 0xff) return null;
            while (p < b.Length && b[p] == 0xff) p++;
            if (p >= b.Length) return null;
            var marker = b[p++];
            // Reaching end-of-image or start-of-scan before any frame header means no dimensions
            // are available.
            if (marker == 0xd9 || marker == 0xda) return null;
            // Restart markers and 0x01 carry no length field, so the walk moves to the next
            // marker.
            if (marker is >= 0xd0 and <= 0xd7 or 0x01) continue;
            if (p + 2 > b.Length) return null;
            // The length is big-endian and includes its own two bytes, so it is at least 2 and p +
            // length is the next marker.
            var length = (b[p] << 8) | b[p + 1];
            if (length < 2 || p + length > b.Length) return null;
            // Markers C0 through CF are frame headers except C4, C8 and CC.
            var frame = marker is >= 0xc0 and <= 0xcf && marker is not 0xc4 and not 0xc8 and not 0xcc;
            if (frame)
            {
                if (length < 8) return null;
                // After the length come a precision byte at p+2, the height at p+3..4 and the
                // width at p+5..6. For example, bytes 01 E0 and 02 80 give width 640 and height
                // 480.
                return ((b[p + 5] << 8) | b[p + 6], (b[p + 3] << 8) | b[p + 4]);
            }
            // Skips the whole non-frame segment.
            p += length;
        }
        return null;
    }

    /// <summary>
    /// Pixel format and mode values passed unchanged to GDI+.
    /// </summary>
    private const int Argb32 = 0x26200A, Rgb24 = 0x21808;
    private const int HighQualityBicubic = 7;
    private const int UnitPixel = 2;
    /// <summary>
    /// Encoder identifiers passed to GdipSaveImageToFile; QualityId names the single JPEG parameter
    /// set in ExportUpscale.
    /// </summary>
    private static readonly Guid PngEncoder = new("557cf406-1a04-11d3-9a73-0000f81ef32e");
    private static readonly Guid JpegEncoder = new("557cf401-1a04-11d3-9a73-0000f81ef32e");
    private static readonly Guid QualityId = new("1d5be4b5-fa4a-452d-9cdd-5db35105e7eb");

    /// <summary>
    /// Validates an upscale source and returns its header dimensions, throwing a fault for any
    /// failure.
    /// </summary>
    internal static (int Width, int Height) UpscaleInput(byte[] input, string media)
    {
        // The media type detected from the bytes must equal the declared one.
        if (ImageDeliveryServiceDefinition.Media(input) != media || Header(input) is not { } source) throw H1ConnectorProtocol.Fault("local_image_input_invalid");
        // Each side must be 16..1024 inclusive, so 1024x8 is rejected with the dimensions fault.
        if (source.Width is < 16 or > 1024 || source.Height is < 16 or > 1024) throw H1ConnectorProtocol.Fault("local_image_input_dimensions");
        // A JPEG must end with the end-of-image marker. A PNG must end with the fixed IEND chunk
        // and also reach "decoded" in Read, whose 1048576 limit equals 1024x1024, the largest size
        // allowed above. Read cannot return "decoded" off Windows, so a PNG is refused there.
        if ((media == "image/jpeg" && !input.AsSpan().EndsWith((ReadOnlySpan<byte>)[0xff, 0xd9])) || (media == "image/png" && (!input.AsSpan().EndsWith((ReadOnlySpan<byte>)[0, 0, 0, 0, (byte)'I', (byte)'E', (byte)'N', (byte)'D', 0xae, 0x42, 0x60, 0x82]) || Read(input, 1048576L).State != "decoded"))) throw H1ConnectorProtocol.Fault("local_image_input_invalid");
        return source;
    }

    /// <summary>
    /// Scales native from source to target size and writes it to outputPath. Check turns any
    /// nonzero GDI+ status into the local_image_encode_failed fault, and the finally block frees
    /// everything.
    /// </summary>
    internal static void ExportUpscale(byte[] native, (int Width, int Height) source, (int Width, int Height) target, string outputPath, bool jpeg)
    {
        nuint token = 0; nint stream = 0, image = 0, bitmap = 0, graphics = 0, attributes = 0, parameters = 0, quality = 0;
        try
        {
            Startup startup = new() { Version = 1, NoCodecs = 1 };
            Check(GdiplusStartup(out token, ref startup, 0));
            // A zero stream goes through Check(1) so it raises the same fault.
            stream = SHCreateMemStream(native, (uint)native.Length); if (stream == 0) Check(1);
            Check(GdipLoadImageFromStream(stream, out image));
            // A JPEG target uses Rgb24 with no alpha and is first cleared to opaque white; a PNG
            // target keeps Argb32.
            Check(GdipCreateBitmapFromScan0(target.Width, target.Height, 0, jpeg ? Rgb24 : Argb32, 0, out bitmap));
            Check(GdipGetImageGraphicsContext(bitmap, out graphics)); if (jpeg) Check(GdipGraphicsClear(graphics, 0xffffffff));
            Check(GdipSetInterpolationMode(graphics, HighQualityBicubic));
            Check(GdipCreateImageAttributes(out attributes));
            Check(GdipSetImageAttributesWrapMode(attributes, 3, 0, 0));
            // Maps the full source rectangle onto the full target rectangle in pixels, so 512x384
            // drawn to 1024x768 doubles each side.
            Check(GdipDrawImageRectRectI(graphics, image, 0, 0, target.Width, target.Height, 0, 0, source.Width, source.Height, UnitPixel, attributes, 0, 0));
            // The graphics handle is deleted and zeroed before saving, so the finally block does
            // not delete it again.
            Check(GdipDeleteGraphics(graphics)); graphics = 0;
            var encoderId = jpeg ? JpegEncoder : PngEncoder;
            if (jpeg)
            {
                // The quality value 92 is stored as one 32-bit value in unmanaged memory that the
                // parameter block points to.
                quality = Marshal.AllocHGlobal(4); Marshal.WriteInt32(quality, 92);
                EncoderParameters parameterValue = new() { Count = 1, Identifier = QualityId, Values = 1, Kind = 4, Data = quality };
                // A PNG save passes zero parameters, since this block is built only for JPEG.
                parameters = Marshal.AllocHGlobal(Marshal.SizeOf<EncoderParameters>()); Marshal.StructureToPtr(parameterValue, parameters, false);
            }
            Check(GdipSaveImageToFile(bitmap, outputPath, ref encoderId, parameters));
        }
        finally
        {
            // Frees the parameter memory and GDI+ objects, shutting GDI+ down last.
            if (parameters != 0) Marshal.FreeHGlobal(parameters); if (quality != 0) Marshal.FreeHGlobal(quality);
            if (attributes != 0) GdipDisposeImageAttributes(attributes); if (graphics != 0) GdipDeleteGraphics(graphics);
            if (bitmap != 0) GdipDisposeImage(bitmap); if (image != 0) GdipDisposeImage(image);
            if (stream != 0) Marshal.Release(stream); if (token != 0) GdiplusShutdown(token);
        }
    }
    /// <summary>
    /// Maps every nonzero GDI+ status to one fault code.
    /// </summary>
    private static void Check(int status) { if (status != 0) throw H1ConnectorProtocol.Fault("local_image_encode_failed"); }

    /// <summary>
    /// These GDI+ imports return an int status where zero means success.
    /// </summary>
    [DllImport("gdiplus.dll", ExactSpelling = true)] private static extern int GdiplusStartup(out nuint token, ref Startup input, nint output);
    [DllImport("gdiplus.dll", ExactSpelling = true)] private static extern void GdiplusShutdown(nuint token);
    [DllImport("shlwapi.dll", ExactSpelling = true)] private static extern nint SHCreateMemStream(byte[] data, uint count);
    [DllImport("gdiplus.dll", ExactSpelling = true)] private static extern int GdipLoadImageFromStream(nint stream, out nint image);
    [DllImport("gdiplus.dll", ExactSpelling = true)] private static extern int GdipGetImageWidth(nint image, out uint width);
    [DllImport("gdiplus.dll", ExactSpelling = true)] private static extern int GdipGetImageHeight(nint image, out uint height);
    [DllImport("gdiplus.dll", ExactSpelling = true)] private static extern int GdipBitmapLockBits(nint image, ref Rect rect, uint flags, int format, ref Data data);
    [DllImport("gdiplus.dll", ExactSpelling = true)] private static extern int GdipBitmapUnlockBits(nint image, ref Data data);
    [DllImport("gdiplus.dll", ExactSpelling = true)] private static extern int GdipDisposeImage(nint image);
    [DllImport("gdiplus.dll", ExactSpelling = true)] private static extern int GdipCreateBitmapFromScan0(int width, int height, int stride, int pixelFormat, nint data, out nint bitmap);
    [DllImport("gdiplus.dll", ExactSpelling = true)] private static extern int GdipGetImageGraphicsContext(nint image, out nint graphics);
    [DllImport("gdiplus.dll", ExactSpelling = true)] private static extern int GdipGraphicsClear(nint graphics, uint argb);
    [DllImport("gdiplus.dll", ExactSpelling = true)] private static extern int GdipSetInterpolationMode(nint graphics, int interpolation);
    [DllImport("gdiplus.dll", ExactSpelling = true)] private static extern int GdipCreateImageAttributes(out nint attributes);
    [DllImport("gdiplus.dll", ExactSpelling = true)] private static extern int GdipSetImageAttributesWrapMode(nint attributes, int wrap, uint argb, int clamp);
    [DllImport("gdiplus.dll", ExactSpelling = true)] private static extern int GdipDrawImageRectRectI(nint graphics, nint image, int x, int y, int width, int height, int sourceX, int sourceY, int sourceWidth, int sourceHeight, int units, nint attributes, nint callback, nint data);
    [DllImport("gdiplus.dll", ExactSpelling = true, CharSet = CharSet.Unicode)] private static extern int GdipSaveImageToFile(nint image, string path, ref Guid encoder, nint parameters);
    [DllImport("gdiplus.dll", ExactSpelling = true)] private static extern int GdipDisposeImageAttributes(nint attributes);
    [DllImport("gdiplus.dll", ExactSpelling = true)] private static extern int GdipDeleteGraphics(nint graphics);
    /// <summary>
    /// These structs mirror native layouts through sequential layout, so their field order must not
    /// change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct Rect { public int X, Y, Width, Height; }
    [StructLayout(LayoutKind.Sequential)] private struct Data { public uint Width, Height; public int Stride, PixelFormat; public nint Scan0, Reserved; }
    [StructLayout(LayoutKind.Sequential)] private struct Startup { public uint Version; public nint Callback; public int NoThread, NoCodecs; }
    [StructLayout(LayoutKind.Sequential)] private struct EncoderParameters { public nint Count; public Guid Identifier; public uint Values, Kind; public nint Data; }
}
