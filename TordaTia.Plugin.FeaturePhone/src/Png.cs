using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;

namespace TordaTia.Plugin.FeaturePhone;

/// <summary>
/// The PNG work the plugin needs without bringing an imaging library into the
/// tree: reading the size a file declares, and drawing and encoding the app's icon.
/// </summary>
internal static class Png
{
    /// <summary>The eight bytes every PNG opens with.</summary>
    public static ReadOnlySpan<byte> Signature => [137, 80, 78, 71, 13, 10, 26, 10];

    /// <summary>
    /// Table-driven CRC-32 over the reflected polynomial 0xEDB88320, the checksum PNG chunks carry.
    /// It is built once, with one entry per byte value.
    /// </summary>
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (var k = 0; k < 8; k++)
            c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    /// <summary>The app's icon at 80 pixels square.</summary>
    public static byte[] WidgetIcon() => AppIcon(80);

    /// <summary>
    /// The width and height a file's IHDR declares, or nothing when it isn't a
    /// PNG file or can't be read.
    /// </summary>
    public static (int Width, int Height)? SizeOf(string path)
    {
        // Eight signature bytes, then the first chunk's 4-byte length and 4-byte type, then width
        // at offset 16 and height at offset 20.
        var header = new byte[24];
        try
        {
            using var stream = File.OpenRead(path);
            // A file shorter than 24 bytes, or one that doesn't open with the signature, gives
            // null rather than a size.
            if (stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) < header.Length
                || !header.AsSpan(0, 8).SequenceEqual(Signature))
                return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        // PNG stores integers big-endian.
        return (BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(16)),
                BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(20)));
    }

    /// <summary>
    /// The app's icon as a PNG: a white cross with a hollow centre on blue,
    /// drawn on an 80-unit grid scaled onto the target square.
    /// </summary>
    public static byte[] AppIcon(int size)
    {
        const int Glyph = 80;
        var rgb = new byte[size * size * 3];
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                // Maps each pixel onto the 80-unit grid by integer division, so size * 80 has to
                // fit in an int. At size 160, x = 100 gives gx = 50.
                var gx = x * Glyph / size;
                var gy = y * Glyph / size;
                // Two bars, 20 units thick and 52 long, crossing at the centre.
                var face = gx is >= 30 and < 50 && gy is >= 14 and < 66
                    || gy is >= 30 and < 50 && gx is >= 14 and < 66;
                // A 12-unit square is cut out of the middle of the cross, leaving it hollow.
                var core = gx is >= 34 and < 46 && gy is >= 34 and < 46;
                var ink = face && !core;
                // Three bytes per pixel, row after row.
                var i = (y * size + x) * 3;
                (rgb[i], rgb[i + 1], rgb[i + 2]) = ink
                    ? ((byte)255, (byte)255, (byte)255)
                    : ((byte)21, (byte)101, (byte)192);
            }
        }
        return Encode(size, size, rgb);
    }

    /// <summary>A PNG from RGB rows: eight signature bytes, then IHDR, IDAT, IEND.</summary>
    public static byte[] Encode(int width, int height, byte[] rgb)
    {
        using var png = new MemoryStream();
        png.Write(Signature);
        // Bytes 10 to 12 stay zero, which selects deflate compression, filter method 0 and no
        // interlacing.
        Span<byte> ihdr = stackalloc byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr, width);
        BinaryPrimitives.WriteInt32BigEndian(ihdr[4..], height);
        ihdr[8] = 8; // bit depth
        ihdr[9] = 2; // truecolour
        WriteChunk(png, "IHDR", ihdr);

        // The zlib stream has to be disposed before raw.ToArray(), so that its last block is
        // written. leaveOpen keeps raw usable after that.
        using (var raw = new MemoryStream())
        {
            // One scanline per row, each behind a filter byte of zero (None).
            using (var zlib = new ZLibStream(raw, CompressionLevel.Optimal, leaveOpen: true))
                for (var y = 0; y < height; y++)
                {
                    zlib.WriteByte(0);
                    // rgb has to hold at least width * height * 3 bytes.
                    zlib.Write(rgb, y * width * 3, width * 3);
                }
            WriteChunk(png, "IDAT", raw.ToArray());
        }
        WriteChunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void WriteChunk(Stream output, string type, ReadOnlySpan<byte> data)
    {
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
        output.Write(length);

        var typeBytes = System.Text.Encoding.ASCII.GetBytes(type);
        output.Write(typeBytes);
        output.Write(data);

        // The CRC covers the type and data but not the length. It starts at all ones and is
        // inverted at the end.
        var crc = Crc32(Crc32(0xFFFFFFFF, typeBytes), data) ^ 0xFFFFFFFF;
        // The 4-byte length buffer is reused to write the CRC.
        BinaryPrimitives.WriteUInt32BigEndian(length, crc);
        output.Write(length);
    }

    /// <summary>
    /// The caller supplies the starting value and the final inversion, so runs over several spans
    /// can be chained.
    /// </summary>
    private static uint Crc32(uint crc, ReadOnlySpan<byte> data)
    {
        foreach (var b in data)
            crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }
}
