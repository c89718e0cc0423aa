/*
 * Confirms that a PNG or JPEG byte array really decodes within a pixel budget and reports its
 * dimensions, without ever returning pixels. Header reads the dimensions from the file header
 * alone, and Read uses them to reject oversized input before any native decoding. On Windows it
 * then decodes through GDI+ from an in-memory COM stream and requires the decoded dimensions to
 * equal the header's. Native handles are released in the finally block in reverse order of
 * creation.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;

namespace DaldeLio;

static class NativeImageDecode
{
    [StructLayout(LayoutKind.Sequential)]
    struct Rect
    {
        public int X, Y, Width, Height;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct Data
    {
        public uint Width, Height;
        public int Stride, PixelFormat;
        public nint Scan0, Reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct Startup
    {
        public uint Version;
        public nint Callback;
        public int NoThread, NoCodecs;
    }

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    static extern int GdiplusStartup(out nuint token, ref Startup input, nint output);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    static extern void GdiplusShutdown(nuint token);

    [DllImport("shlwapi.dll", ExactSpelling = true)]
    static extern nint SHCreateMemStream(byte[] data, uint count);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    static extern int GdipLoadImageFromStream(nint stream, out nint image);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    static extern int GdipGetImageWidth(nint image, out uint width);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    static extern int GdipGetImageHeight(nint image, out uint height);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    static extern int GdipBitmapLockBits(nint image, ref Rect rect, uint flags, int format, ref Data data);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    static extern int GdipBitmapUnlockBits(nint image, ref Data data);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    static extern int GdipDisposeImage(nint image);

    /// <summary>
    /// Returns (width, height) from the PNG IHDR chunk or the first JPEG frame header, or null when
    /// the bytes are not understood.
    /// </summary>
    static (int Width, int Height)? Header(byte[] b)
    {
        // The PNG IHDR width sits at offset 16 and the height at offset 20, both big-endian, hence
        // the 24-byte minimum. Values above int.MaxValue give null.
        if (b.Length >= 24 && b.AsSpan().StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47, 13, 10, 26, 10 }) && Encoding.ASCII.GetString(b, 12, 4) == "IHDR")
        {
            uint w = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(16, 4)), h = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(20, 4));
            return w <= int.MaxValue && h <= int.MaxValue ? ((int, int)?)((int)w, (int)h) : null;
        }
        // A JPEG must open with the FF D8 start-of-image marker. The loop then walks segments
        // starting at offset 2.
        if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return null;
        for (var i = 2; i < b.Length;)
        {
            if (b[i++] != 0xFF) return null;
            while (i < b.Length && b[i] == 0xFF) i++;
            if (i >= b.Length) return null;
            var m = b[i++];
            // The end-of-image or start-of-scan marker is reached before any frame header, so
            // there are no dimensions to read.
            if (m is 0xD9 or 0xDA) return null;
            // Restart markers and the 0x01 marker have no length field, so the loop moves straight
            // on to the next marker.
            if (m is >= 0xD0 and <= 0xD7 or 1) continue;
            if (i + 2 > b.Length) return null;
            // The length counts its own two bytes, so 00 11 means 17 and i += 17 lands on the next
            // marker.
            var len = (b[i] << 8) | b[i + 1];
            if (len < 2 || i + len > b.Length) return null;
            // These are the start-of-frame markers, which excludes C4, C8 and CC. The payload is
            // precision, then a two-byte height, then a two-byte width, so the bytes at i+5..i+6
            // are the width. len >= 8 keeps those reads in bounds.
            if (m is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
            {
                if (len < 8) return null;
                return ((b[i + 5] << 8) | b[i + 6], (b[i + 3] << 8) | b[i + 4]);
            }
            i += len;
        }
        return null;
    }

    internal static (string Status, int? Width, int? Height) Read(byte[] bytes, long maximumPixels)
    {
        var h = Header(bytes);
        // The product is computed in long so it cannot overflow. With a budget of 16,777,216,
        // 4096x4096 passes and 4097x4096 is rejected without decoding.
        if (!h.HasValue || h.Value.Item1 <= 0 || h.Value.Item2 <= 0 || (long)h.Value.Item1 * h.Value.Item2 > maximumPixels) return ("invalid", null, null);
        // Off Windows, the header dimensions are returned but not confirmed by a decode.
        if (!OperatingSystem.IsWindows()) return ("unavailable", h.Value.Item1, h.Value.Item2);
        var token = UIntPtr.Zero;
        var stream = nint.Zero;
        var image = nint.Zero;
        try
        {
            var startup = new Startup { Version = 1 };
            if (GdiplusStartup(out token, ref startup, nint.Zero) != 0) return ("unavailable", null, null);
            stream = SHCreateMemStream(bytes, (uint)bytes.Length);
            if (stream == nint.Zero || GdipLoadImageFromStream(stream, out image) != 0) return ("invalid", null, null);
            // A file whose header and decoded size disagree is reported invalid even if it
            // decodes.
            if (GdipGetImageWidth(image, out var actualWidth) != 0 || GdipGetImageHeight(image, out var actualHeight) != 0 || actualWidth == 0 || actualHeight == 0 || actualWidth > int.MaxValue || actualHeight > int.MaxValue || actualWidth != (uint)h.Value.Item1 || actualHeight != (uint)h.Value.Item2 || (ulong)actualWidth * actualHeight > (ulong)maximumPixels) return ("invalid", null, null);
            var rect = new Rect { Width = (int)actualWidth, Height = (int)actualHeight };
            var data = new Data();
            const int ReadOnly = 1, Argb32 = 0x0026200A;
            // Locking the full rectangle read-only as 32-bit ARGB makes GDI+ produce the pixel
            // data, so a body that fails to decode is caught here.
            if (GdipBitmapLockBits(image, ref rect, ReadOnly, Argb32, ref data) != 0) return ("invalid", (int)actualWidth, (int)actualHeight);
            try
            {
                // No pixel body is copied out or returned by this method.
                return ("decoded", (int)actualWidth, (int)actualHeight);
            }
            finally
            {
                GdipBitmapUnlockBits(image, ref data);
            }
        }
        catch (DllNotFoundException) { return ("unavailable", null, null); }
        catch (EntryPointNotFoundException) { return ("unavailable", null, null); }
        finally
        {
            // Releases the image, then the stream's COM reference, then GDI+ itself, skipping
            // whichever handle was never created.
            if (image != nint.Zero) GdipDisposeImage(image);
            if (stream != nint.Zero) Marshal.Release(stream);
            if (token != UIntPtr.Zero) GdiplusShutdown(token);
        }
    }
}
