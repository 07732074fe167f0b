using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Patch.Management.Core.Tray;

namespace Patch.Management.ClientSystemTray;

/// <summary>
/// The tray's icons, drawn here as plain shapes (a blue tile with a white down arrow, and the badge in its
/// corner) and put together as .ico files in memory, one 32-bit image per size.
/// </summary>
internal static class TrayIconFiles
{
    static readonly int[] Sizes = [16, 20, 24, 32, 40, 48, 64];

    /// <summary>The named icon with an image for every size Windows asks of a window icon.</summary>
    public static Icon All(string name)
    {
        if (name != "pm-app") throw new ArgumentException("No icon named " + name + ".", nameof(name));
        return FromImages(Sizes.Select(size => Draw(size, TrayBadge.None)).ToArray());
    }

    /// <summary>The app icon at one size with the badge drawn over it.</summary>
    public static Icon Badged(TrayBadge badge, int size) => FromImages([Draw(size, badge)]);

    static Bitmap Draw(int size, TrayBadge badge)
    {
        var image = new Bitmap(size, size, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(image);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.Transparent);
        float s = size;
        using (var tile = Rounded(new RectangleF(s * 0.03f, s * 0.03f, s * 0.94f, s * 0.94f), s * 0.2f))
        using (var blue = new SolidBrush(Color.FromArgb(0, 95, 184)))
            g.FillPath(blue, tile);
        using (var white = new SolidBrush(Color.White))
        {
            g.FillRectangle(white, s * 0.42f, s * 0.16f, s * 0.16f, s * 0.34f);
            g.FillPolygon(white, new[]
            {
                new PointF(s * 0.24f, s * 0.46f), new PointF(s * 0.76f, s * 0.46f), new PointF(s * 0.5f, s * 0.72f)
            });
            g.FillRectangle(white, s * 0.22f, s * 0.76f, s * 0.56f, s * 0.09f);
        }
        var colour = badge switch
        {
            TrayBadge.Busy => Color.FromArgb(120, 120, 120),
            TrayBadge.Attention => Color.FromArgb(255, 185, 0),
            TrayBadge.Error => Color.FromArgb(196, 43, 28),
            _ => Color.Empty
        };
        if (colour != Color.Empty)
        {
            var dot = new RectangleF(s * 0.48f, s * 0.48f, s * 0.5f, s * 0.5f);
            using var ring = new SolidBrush(Color.White);
            using var fill = new SolidBrush(colour);
            g.FillEllipse(ring, dot);
            dot.Inflate(-Math.Max(1f, s * 0.06f), -Math.Max(1f, s * 0.06f));
            g.FillEllipse(fill, dot);
        }
        return image;
    }

    static GraphicsPath Rounded(RectangleF r, float radius)
    {
        var path = new GraphicsPath();
        var d = radius * 2;
        path.AddArc(r.Left, r.Top, d, d, 180, 90);
        path.AddArc(r.Right - d, r.Top, d, d, 270, 90);
        path.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90);
        path.AddArc(r.Left, r.Bottom - d, d, d, 90, 90);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// An .ico file of the images: the directory, then per image a bottom-up 32-bit BGRA bitmap with its
    /// (empty: the alpha channel decides) AND mask. The images are disposed.
    /// </summary>
    static Icon FromImages(Bitmap[] images)
    {
        var file = new MemoryStream();
        var writer = new BinaryWriter(file);
        writer.Write((short)0);
        writer.Write((short)1);
        writer.Write((short)images.Length);
        var offset = 6 + 16 * images.Length;
        var entries = new List<byte[]>();
        foreach (var image in images)
        {
            var entry = Dib(image);
            writer.Write((byte)(image.Width >= 256 ? 0 : image.Width));
            writer.Write((byte)(image.Height >= 256 ? 0 : image.Height));
            writer.Write((byte)0);
            writer.Write((byte)0);
            writer.Write((short)1);
            writer.Write((short)32);
            writer.Write(entry.Length);
            writer.Write(offset);
            offset += entry.Length;
            entries.Add(entry);
            image.Dispose();
        }
        foreach (var entry in entries) writer.Write(entry);
        writer.Flush();
        file.Position = 0;
        return new Icon(file);
    }

    static byte[] Dib(Bitmap image)
    {
        int width = image.Width, height = image.Height;
        var maskRow = (width + 31) / 32 * 4;
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        writer.Write(40);
        writer.Write(width);
        writer.Write(height * 2);
        writer.Write((short)1);
        writer.Write((short)32);
        writer.Write(0);
        writer.Write(width * height * 4 + maskRow * height);
        writer.Write(0L);
        writer.Write(0L);
        var data = image.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            var row = new byte[width * 4];
            for (var y = height - 1; y >= 0; y--)
            {
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                writer.Write(row);
            }
        }
        finally
        {
            image.UnlockBits(data);
        }
        writer.Write(new byte[maskRow * height]);
        writer.Flush();
        return stream.ToArray();
    }
}
