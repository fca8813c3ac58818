using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace Diktat.UI;

/// <summary>
/// The tray and app icon, drawn in code like the chimes in Sounds, so no image file has to be
/// shipped or kept in step with the taskbar theme: a microphone, dark on a light taskbar and
/// light on a dark one, red while recording.
/// </summary>
internal static class IconFactory
{
    public static Icon Tray(int px, bool light, bool recording)
    {
        using var ms = new MemoryStream(Ico(light, recording, px));
        return new Icon(ms, px, px);
    }

    /// <summary>The app icon file, with the sizes Explorer and the taskbar ask for.</summary>
    public static void WriteAppIcon(string path, bool light) =>
        File.WriteAllBytes(path, Ico(light, false, 16, 32, 48, 256));

    /// <summary>An .ico file: a directory of 16-byte entries, then one 32-bit image per size.</summary>
    private static byte[] Ico(bool light, bool recording, params int[] sizes)
    {
        var images = sizes.Select(px => Dib(px, light, recording)).ToArray();
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write((short)0); w.Write((short)1); w.Write((short)sizes.Length);
        int offset = 6 + 16 * sizes.Length;
        for (int i = 0; i < sizes.Length; i++)
        {
            // 256 does not fit a byte; the format writes it as 0.
            w.Write((byte)(sizes[i] % 256)); w.Write((byte)(sizes[i] % 256));
            w.Write((byte)0); w.Write((byte)0);
            w.Write((short)1); w.Write((short)32);
            w.Write(images[i].Length); w.Write(offset);
            offset += images[i].Length;
        }
        foreach (var image in images) w.Write(image);
        w.Flush();
        return ms.ToArray();
    }

    /// <summary>
    /// One icon image as the format stores it: a bitmap header of double height, the BGRA rows
    /// bottom-up, then an all-zero AND mask, since the alpha channel already says what shows.
    /// </summary>
    private static byte[] Dib(int px, bool light, bool recording)
    {
        using var bmp = Draw(px, light, recording);
        int maskStride = (px + 31) / 32 * 4;
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write(40); w.Write(px); w.Write(px * 2); w.Write((short)1); w.Write((short)32);
        w.Write(0); w.Write(px * px * 4 + maskStride * px); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
        for (int y = px - 1; y >= 0; y--)
            for (int x = 0; x < px; x++)
            {
                var c = bmp.GetPixel(x, y);
                w.Write(c.B); w.Write(c.G); w.Write(c.R); w.Write(c.A);
            }
        w.Write(new byte[maskStride * px]);
        w.Flush();
        return ms.ToArray();
    }

    /// <summary>Drawn on a 16-unit grid and scaled, so every size shows the same shape.</summary>
    private static Bitmap Draw(int px, bool light, bool recording)
    {
        var bmp = new Bitmap(px, px, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.ScaleTransform(px / 16f, px / 16f);
        var ink = light ? Color.FromArgb(0x20, 0x20, 0x20) : Color.White;
        using var capsule = new SolidBrush(recording ? Color.FromArgb(0xE5, 0x39, 0x35) : ink);
        using var pen = new Pen(ink, 1.5f);
        using var body = new GraphicsPath();
        body.AddArc(5.5f, 1f, 5f, 5f, 180, 180);
        body.AddArc(5.5f, 5f, 5f, 5f, 0, 180);
        body.CloseFigure();
        g.FillPath(capsule, body);
        g.DrawArc(pen, 3.5f, 3.5f, 9f, 8f, 0, 180);
        g.DrawLine(pen, 8f, 11.5f, 8f, 14f);
        g.DrawLine(pen, 5f, 14.5f, 11f, 14.5f);
        return bmp;
    }
}
