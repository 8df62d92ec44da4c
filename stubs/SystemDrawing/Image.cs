// Stands in for System.Drawing.Image and System.Drawing.Bitmap of System.Drawing.Common, whose GDI+
// backend only runs on Windows: a report's picture is read from a stream and kept as its encoded bytes
// (PNG, JPEG, GIF or BMP), with the pixel size read from the file's header.
namespace System.Drawing;

public abstract class Image : IDisposable
{
    private protected Image(byte[] data, int width, int height)
    {
        Data = data;
        Width = width;
        Height = height;
    }

    /// <summary>The encoded file the picture came from.</summary>
    public byte[] Data { get; }
    public int Width { get; }
    public int Height { get; }

    /// <summary>Reads a PNG, JPEG, GIF or BMP picture; anything else is refused as GDI+ refuses it.</summary>
    public static Image FromStream(Stream stream)
    {
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        var data = copy.ToArray();
        var (width, height) = SizeOf(data) ?? throw new ArgumentException("Parameter is not valid: not a PNG, JPEG, GIF or BMP picture.");
        return new Bitmap(data, width, height);
    }

    public void Dispose() { }

    private static (int, int)? SizeOf(byte[] d)
    {
        if (d.Length > 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G')
            return (BigEndian(d, 16), BigEndian(d, 20));
        if (d.Length > 10 && d[0] == 'G' && d[1] == 'I' && d[2] == 'F')
            return (d[6] | d[7] << 8, d[8] | d[9] << 8);
        if (d.Length > 26 && d[0] == 'B' && d[1] == 'M')
            return (BitConverter.ToInt32(d, 18), Math.Abs(BitConverter.ToInt32(d, 22)));
        if (d.Length > 4 && d[0] == 0xFF && d[1] == 0xD8)
        {
            // JPEG: walk the segments to the first start-of-frame marker, which holds the size.
            var i = 2;
            while (i + 9 < d.Length && d[i] == 0xFF)
            {
                var marker = d[i + 1];
                var length = d[i + 2] << 8 | d[i + 3];
                if (marker is >= 0xC0 and <= 0xCF && marker is not (0xC4 or 0xC8 or 0xCC))
                    return (d[i + 7] << 8 | d[i + 8], d[i + 5] << 8 | d[i + 6]);
                i += 2 + length;
            }
        }
        return null;
    }

    private static int BigEndian(byte[] d, int at) => d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3];
}

public sealed class Bitmap : Image
{
    internal Bitmap(byte[] data, int width, int height) : base(data, width, height) { }

    /// <summary>A copy of another picture.</summary>
    public Bitmap(Image original) : base(original.Data, original.Width, original.Height) { }
}
