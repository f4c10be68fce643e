/*
 * Captures the whole virtual desktop, which spans every monitor, into a 32-bit GDI+ bitmap. Its
 * bounds come from `GetSystemMetrics`. If `AppSettings` asks for it, the mouse cursor is drawn on
 * top at its hotspot-corrected position. The bitmap is then turned into a frozen WPF
 * `BitmapSource` through a temporary HBITMAP. `ToPngBytes` is the shared lossless encoder used
 * when an image is saved or handed on as bytes.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using Point = System.Drawing.Point;

namespace Notizi.Services;

/// <summary>
/// Erfasst den gesamten virtuellen Desktop über alle Bildschirme hinweg,
/// pixelgenau in physischen Pixeln.
/// </summary>
public static class ScreenCapture
{
    /// <summary>
    /// The origin can be negative when a monitor lies left of or above the primary one, e.g. X =
    /// -1920 for a 1920-pixel monitor on the left.
    /// </summary>
    private const int SmXVirtualScreen = 76;
    private const int SmYVirtualScreen = 77;
    private const int SmCxVirtualScreen = 78;
    private const int SmCyVirtualScreen = 79;
    private const int CursorShowing = 1;
    private const int DrawIconNormal = 3;

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr hObject);

    [DllImport("user32.dll")]
    private static extern bool GetCursorInfo(ref CursorInfo info);

    [DllImport("user32.dll")]
    private static extern bool GetIconInfo(IntPtr icon, out IconInfo info);

    [DllImport("user32.dll")]
    private static extern bool DrawIconEx(IntPtr hdc, int x, int y, IntPtr icon, int width, int height, int step, IntPtr brush, int flags);

    /// <summary>Virtuelle Bildschirmfläche in physischen Pixeln.</summary>
    public static Rectangle VirtualScreen =>
        new(
            x: GetSystemMetrics(SmXVirtualScreen),
            y: GetSystemMetrics(SmYVirtualScreen),
            width: GetSystemMetrics(SmCxVirtualScreen),
            height: GetSystemMetrics(SmCyVirtualScreen));

    /// <summary>Den gesamten virtuellen Desktop als physisch exaktes Bild.</summary>
    public static BitmapSource CaptureVirtualScreen()
    {
        var area = VirtualScreen;

        // `Math.Max(1, …)` keeps the `Bitmap` constructor from receiving a zero size if the
        // metrics report none.
        using var bitmap = new Bitmap(Math.Max(1, area.Width), Math.Max(1, area.Height), PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            // Copying from (area.X, area.Y) to (0, 0) puts the top-left of the virtual desktop at
            // bitmap pixel (0, 0), even when the origin is negative.
            graphics.CopyFromScreen(area.X, area.Y, 0, 0, bitmap.Size, CopyPixelOperation.SourceCopy);

            // The cursor is drawn after the screen copy, so it lies on top. It is drawn while
            // `graphics` is still open.
            if (AppSettings.Current.ScreenshotIncludeCursor)
                DrawCursor(graphics, area);
        }

        return ToBitmapSource(bitmap);
    }

    public static BitmapSource ToBitmapSource(Bitmap bitmap)
    {
        // HBITMAP ist nicht verwaltet: Kopie bauen, Ressource sofort freigeben, Bild einfrieren.
        var handle = bitmap.GetHbitmap();
        // The `finally` frees the GDI handle even when the conversion throws, so no capture leaves
        // a GDI object behind.
        try
        {
            var source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                handle,
                IntPtr.Zero,
                Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());

            // A frozen `BitmapSource` can be read from threads other than the one that created it.
            source.Freeze();
            return source;
        }
        finally
        {
            DeleteObject(handle);
        }
    }

    /// <summary>
    /// Cursor screen coordinates are shifted into bitmap coordinates. For example, cursor (100, 50)
    /// with area origin (-1920, 0) gives (2020, 50), and a hotspot of (5, 3) then gives (2015, 47).
    /// </summary>
    private static void DrawCursor(Graphics graphics, Rectangle area)
    {
        // `GetCursorInfo` requires `cbSize` to be set to the structure size before the call.
        var info = new CursorInfo { cbSize = Marshal.SizeOf<CursorInfo>() };
        if (!GetCursorInfo(ref info)) return;
        // A hidden cursor is not drawn.
        if ((info.flags & CursorShowing) == 0) return;
        if (info.hCursor == IntPtr.Zero) return;

        int x = info.ptScreenPos.X - area.X;
        int y = info.ptScreenPos.Y - area.Y;

        // Die Spitze der Form liegt nicht oben links: Hotspot abziehen.
        if (GetIconInfo(info.hCursor, out var icon))
        {
            x -= icon.xHotspot;
            y -= icon.yHotspot;

            // `GetIconInfo` creates these bitmaps for the caller, so both must be deleted here.
            if (icon.hbmMask != IntPtr.Zero) DeleteObject(icon.hbmMask);
            if (icon.hbmColor != IntPtr.Zero) DeleteObject(icon.hbmColor);
        }

        // `GetHdc` locks the `Graphics` object until `ReleaseHdc`, which is why the release sits
        // in `finally`.
        IntPtr dc = graphics.GetHdc();
        try
        {
            // A width and height of zero draw the cursor at its own resource size.
            DrawIconEx(dc, x, y, info.hCursor, 0, 0, 0, IntPtr.Zero, DrawIconNormal);
        }
        finally
        {
            graphics.ReleaseHdc(dc);
        }
    }

    /// <summary>Ein Bild als PNG kodieren (ohne Skalierung).</summary>
    public static byte[] ToPngBytes(BitmapSource source)
    {
        // PNG is lossless, so saved files and OCR input keep the exact captured pixels.
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));

        using var stream = new System.IO.MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// The field order matches the Win32 CURSORINFO layout, and `System.Drawing.Point` has the same
    /// two-int layout as POINT.
    /// </summary>
    private struct CursorInfo
    {
        public int cbSize;
        public int flags;
        public IntPtr hCursor;
        public Point ptScreenPos;
    }

    private struct IconInfo
    {
        /// <summary>
        /// `bool` marshals as a 4-byte BOOL by default, which matches ICONINFO.
        /// </summary>
        public bool fIcon;
        public int xHotspot;
        public int yHotspot;
        public IntPtr hbmMask;
        public IntPtr hbmColor;
    }
}
