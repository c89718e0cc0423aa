/*
 * Validates a PNG or JPEG image in two stages: Header reads the claimed width and height straight
 * from the bytes, and Read rejects zero or oversized sizes before asking GDI+ to decode the same
 * bytes. On Windows, the status is "decoded" only when the decoded size matches the header, the
 * pixel count stays within the limit and the bitmap locks. On other systems the header size is
 * returned with "unavailable". Native handles are acquired in order (GDI+ session, memory stream,
 * image) and released in reverse in one finally block, so every early return still cleans up.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace CalbeNix.Node;

internal static class NodeImageRaster
{
    /// <summary>
    /// Read accepts only zero from the GDI+ imports that return a status.
    /// </summary>
    [DllImport("gdiplus.dll", SetLastError = false, ExactSpelling = true)]
    private static extern int GdiplusStartup(out nuint token, ref Startup input, nint output);
    [DllImport("gdiplus.dll", SetLastError = false, ExactSpelling = true)]
    private static extern void GdiplusShutdown(nuint token);
    [DllImport("shlwapi.dll", SetLastError = false, ExactSpelling = true)]
    private static extern nint SHCreateMemStream(byte[] data, uint count);
    [DllImport("gdiplus.dll", SetLastError = false, ExactSpelling = true)]
    private static extern int GdipLoadImageFromStream(nint stream, out nint image);
    [DllImport("gdiplus.dll", SetLastError = false, ExactSpelling = true)]
    private static extern int GdipGetImageWidth(nint image, out uint width);
    [DllImport("gdiplus.dll", SetLastError = false, ExactSpelling = true)]
    private static extern int GdipGetImageHeight(nint image, out uint height);
    [DllImport("gdiplus.dll", SetLastError = false, ExactSpelling = true)]
    private static extern int GdipBitmapLockBits(nint image, ref Rect rect, uint flags, int format, ref Data data);
    [DllImport("gdiplus.dll", SetLastError = false, ExactSpelling = true)]
    private static extern int GdipBitmapUnlockBits(nint image, ref Data data);
    [DllImport("gdiplus.dll", SetLastError = false, ExactSpelling = true)]
    private static extern int GdipDisposeImage(nint image);

    /// <summary>
    /// Returns null for anything that is neither a PNG whose first chunk is IHDR nor a JPEG with a
    /// frame header before its scan data, so other formats never reach the decoder.
    /// </summary>
    private static (int Width, int Height)? Header(byte[] b)
    {
        // For PNG, the 8-byte signature comes first and the first chunk's type sits at offset 12.
        // The 24 bytes cover the signature, chunk length, type, width and height.
        if (b.Length >= 24 && b.AsSpan().StartsWith(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })
            && System.Text.Encoding.ASCII.GetString(b, 12, 4) == "IHDR")
        {
            // Width and height are big-endian, so bytes 00 00 01 00 at offset 16 give a width of
            // 256.
            uint width = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(16, 4));
            uint height = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(20, 4));
            // Values above int.MaxValue are rejected here instead of turning negative on the cast.
            return width > int.MaxValue || height > int.MaxValue ? null : ((int)width, (int)height);
        }

        // A JPEG must start with the SOI marker FF D8. The loop then walks each marker segment
        // after it.
        if (b.Length < 4 || b[0] != 0xff || b[1] != 0xd8) return null;
        for (int i = 2; i < b.Length;)
        {
            // Each segment must begin with FF, and extra FF fill bytes are skipped before the
            // marker byte.
            if (b[i++] != 0xff) return null;
            while (i < b.Length && b[i] == 0xff) i++;
            if (i >= b.Length) return null;
            byte marker = b[i++];
            // End of image or start of scan before any frame header means no size is available.
            if (marker is 0xd9 or 0xda) return null;
            // Restart markers and TEM have no length field, so the walk moves straight on.
            if (marker >= 0xd0 && marker <= 0xd7 || marker == 0x01) continue;
            if (i + 2 > b.Length) return null;
            // The big-endian length counts its own two bytes, so a value under 2 is malformed, and
            // i + length must stay inside the buffer.
            int length = (b[i] << 8) | b[i + 1];
            if (length < 2 || i + length > b.Length) return null;
            // These are start-of-frame markers. C4, C8 and CC share the range but are not frame
            // headers.
            if (marker is >= 0xc0 and <= 0xcf and not (0xc4 or 0xc8 or 0xcc))
            {
                if (length < 8) return null;
                // After the marker come length (2 bytes), precision (1), height (2) and width (2),
                // so height is at i+3 and width at i+5. A length of at least 8 plus the earlier
                // bounds check keeps these reads in range.
                return ((b[i + 5] << 8) | b[i + 6], (b[i + 3] << 8) | b[i + 4]);
            }
            i += length;
        }
        return null;
    }

    internal static (string Status, int? Width, int? Height) Read(byte[] bytes, long maximumPixels)
    {
        (int Width, int Height)? dimensions = Header(bytes);
        // The product is taken in long so that 50000 x 50000 (2.5 billion) cannot overflow int
        // before the limit check.
        if (dimensions is not ({ Width: > 0, Height: > 0 } pair) || (long)pair.Width * pair.Height > maximumPixels)
        {
            return ("invalid", null, null);
        }

        if (!OperatingSystem.IsWindows()) return ("unavailable", pair.Width, pair.Height);
        nuint token = 0;
        nint streamHandle = 0;
        nint source = 0;
        try
        {
            Startup startup = new() { Version = 1 };
            if (GdiplusStartup(out token, ref startup, 0) != 0)
            {
                // A failed GDI+ start counts as unavailable, not invalid, because the image was
                // never tried.
                return ("unavailable", null, null);
            }
            streamHandle = SHCreateMemStream(bytes, (uint)bytes.Length);
            if (streamHandle == 0 || GdipLoadImageFromStream(streamHandle, out source) != 0)
            {
                return ("invalid", null, null);
            }
            // Decoder and header must agree on size, so a file whose header misstates its
            // dimensions is rejected even if it decodes.
            if (GdipGetImageWidth(source, out uint width) != 0
                || GdipGetImageHeight(source, out uint height) != 0
                || width == 0 || height == 0 || width > int.MaxValue || height > int.MaxValue
                || width != pair.Width || height != pair.Height
                || (ulong)width * height > (ulong)maximumPixels)
            {
                return ("invalid", null, null);
            }
            Rect area = new() { Width = (int)width, Height = (int)height };
            Data data = new();
            // Locking the whole image area forces GDI+ to produce pixel data. If the lock fails,
            // the result is invalid but still carries the verified size.
            if (GdipBitmapLockBits(source, ref area, 1, 0x26200A, ref data) != 0)
            {
                return ("invalid", (int)width, (int)height);
            }
            // The lock is released in its own finally, before the outer finally disposes the
            // image.
            try { return ("decoded", (int)width, (int)height); }
            finally { _ = GdipBitmapUnlockBits(source, ref data); }
        }
        catch (DllNotFoundException) { return ("unavailable", null, null); }
        catch (EntryPointNotFoundException) { return ("unavailable", null, null); }
        finally
        {
            // Zero handles mark steps that never ran, so only acquired resources are released.
            if (source != 0) _ = GdipDisposeImage(source);
            if (streamHandle != 0) _ = Marshal.Release(streamHandle);
            if (token != 0) GdiplusShutdown(token);
        }
    }

    /// <summary>
    /// These sequential layouts are passed by reference to the GDI+ imports. Read sets only Version
    /// and the rectangle size, leaving other fields zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Startup
    {
        public uint Version;
        public nint Callback;
        public int NoThread;
        public int NoCodecs;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Data
    {
        public uint Width;
        public uint Height;
        public int Stride;
        public int PixelFormat;
        public nint Scan0;
        public nint Reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;
    }
}
