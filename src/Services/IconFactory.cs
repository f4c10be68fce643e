/*
 * Supplies one app icon in two forms: a Windows Forms Icon for the tray and a frozen WPF
 * BitmapSource for windows. Each form is built on first access from the embedded app.ico pack
 * resource and cached in a static field, so later reads return the same object. If loading fails,
 * a notepad picture from DrawBitmap is converted through a native GDI handle, and that handle is
 * released once the managed copy exists.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using WinMediaImaging = System.Windows.Media.Imaging;

namespace Notizi.Services;

/// <summary>Provide the app icon for the tray and window, drawing a small notepad icon at runtime when the embedded one is unavailable.</summary>
public static class IconFactory
{
    private static Icon? _cachedIcon;
    private static WinMediaImaging.BitmapSource? _cachedSource;

    /// <summary>
    /// Releases the HICON created by GetHicon in Create, which the Icon wrapper does not free.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(nint hIcon);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint hObject);

    /// <summary>Windows Forms tray icon.</summary>
    public static Icon AppIcon => _cachedIcon ??= LoadEmbedded() ?? Create(32);

    private static Icon? LoadEmbedded()
    {
        try
        {
            var stream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/app.ico", UriKind.Absolute))?.Stream;
            // A missing resource or unreadable icon data gives null, so AppIcon falls back to
            // Create(32).
            return stream == null ? null : new Icon(stream);
        }
        catch { return null; }
    }

    /// <summary>WPF window icon.</summary>
    public static WinMediaImaging.BitmapSource AppIconSource
    {
        get
        {
            if (_cachedSource == null)
            {
                try
                {
                    var decoder = new WinMediaImaging.IconBitmapDecoder(
                        new Uri("pack://application:,,,/app.ico", UriKind.Absolute),
                        WinMediaImaging.BitmapCreateOptions.None,
                        WinMediaImaging.BitmapCacheOption.OnLoad);
                    // Picks the widest frame, so an ico holding 16, 32 and 256 pixel images yields
                    // the 256 one; Freeze lets it be shared across threads.
                    var frame = decoder.Frames.OrderByDescending(f => f.PixelWidth).FirstOrDefault();
                    if (frame != null) { frame.Freeze(); _cachedSource = frame; return _cachedSource; }
                }
                catch { }
            }
            if (_cachedSource == null)
            {
                using var bmp = DrawBitmap(64);
                // GetHbitmap makes a GDI bitmap that must be deleted after the WPF copy is taken,
                // hence the finally.
                nint hBmp = bmp.GetHbitmap();
                try
                {
                    _cachedSource = Imaging.CreateBitmapSourceFromHBitmap(
                        hBmp, nint.Zero, System.Windows.Int32Rect.Empty,
                        WinMediaImaging.BitmapSizeOptions.FromEmptyOptions());
                    _cachedSource.Freeze();
                }
                finally { DeleteObject(hBmp); }
            }
            return _cachedSource;
        }
    }

    private static Icon Create(int size)
    {
        using var bmp = DrawBitmap(size);
        nint handle = bmp.GetHicon();
        try
        {
            using var icon = Icon.FromHandle(handle);
            // The clone owns its own data, so it stays valid after the handle is destroyed below.
            return (Icon)icon.Clone();
        }
        finally { DestroyIcon(handle); }
    }

    private static Bitmap DrawBitmap(int size)
    {
        var bmp = new Bitmap(size, size);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode    = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(Color.Transparent);

        // For size 32 the margin x is 2.56, right and bottom are 29.44, and notch is 26.88 × 0.34
        // ≈ 9.14, the length cut from the bottom-right corner.
        float x = size * 0.08f, y = x, right = size - x, bottom = size - x, notch = (right - x) * 0.34f;
        var body = new PointF[] { new(x, y), new(right, y), new(right, bottom - notch), new(right - notch, bottom), new(x, bottom) };
        using (var brush = new SolidBrush(Color.FromArgb(255, 250, 205, 60))) g.FillPolygon(brush, body);
        // A darker triangle fills the cut corner as a folded flap.
        using (var brush = new SolidBrush(Color.FromArgb(255, 205, 155, 25))) g.FillPolygon(brush, new PointF[] { new PointF(right - notch, bottom), new PointF(right - notch, bottom - notch), new PointF(right, bottom - notch) });

        using var pen = new Pen(Color.FromArgb(200, 120, 88, 0), Math.Max(1f, size * 0.055f))
        { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
        for (int i = 1; i <= 3; i++)
        {
            float lineY    = y + (bottom - y) * i / 4.6f;
            float lineEndX = i == 3 ? right - notch - size * 0.02f : right - size * 0.16f;
            g.DrawLine(pen, x + size * 0.16f, lineY, lineEndX, lineY);
        }
        return bmp;
    }
}
