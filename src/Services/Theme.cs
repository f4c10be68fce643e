using System.Windows.Media;
using Microsoft.Win32;
using Notizi.Models;

namespace Notizi.Services;

/// <summary>
/// Appearance of the application: a light and a dark set of colours, chosen by the
/// settings or, if left to the system, by the Windows app theme.
/// </summary>
public sealed class Theme
{
    public bool IsDark { get; init; }

    public Brush Body { get; init; } = Brushes.White;
    public Brush Text { get; init; } = Brushes.Black;
    public Brush Subtle { get; init; } = Brushes.Gray;
    public Brush Divider { get; init; } = Brushes.LightGray;

    /// <summary>
    /// A frozen brush cannot be changed and can be shared by every window and thread.
    /// </summary>
    static SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    static readonly Theme LightTheme = new()
    {
        Body = Frozen(0xff, 0xff, 0xff),
        Text = Frozen(0x1a, 0x1a, 0x1a),
        Subtle = Frozen(0x6b, 0x6b, 0x6b),
        Divider = Frozen(0xe0, 0xe0, 0xe0),
        IsDark = false,
    };

    static readonly Theme DarkTheme = new()
    {
        Body = Frozen(0x2b, 0x2b, 0x2b),
        Text = Frozen(0xea, 0xea, 0xea),
        Subtle = Frozen(0x9e, 0x9e, 0x9e),
        Divider = Frozen(0x44, 0x44, 0x44),
        IsDark = true,
    };

    /// <summary>
    /// Evaluated on every read, so a changed setting or Windows theme applies from the next access
    /// on. Both instances are shared by all callers.
    /// </summary>
    public static Theme Current => AppSettings.Current.Theme switch
    {
        ThemeMode.Light => LightTheme,
        ThemeMode.Dark => DarkTheme,
        _ => IsWindowsDark() ? DarkTheme : LightTheme,
    };

    /// <summary>Does Windows use the dark app theme? Missing key means light.</summary>
    static bool IsWindowsDark()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A missing key, a missing value or a non-integer value all count as light. Only an
            // integer 0 means dark.
            return key?.GetValue("AppsUseLightTheme") is int v && v == 0;
        }
        catch { return false; }
    }

    /// <summary>A readable text colour for a solid-coloured background.</summary>
    public static Brush ContrastTo(Color background)
    {
        // Rec. 601 luma weights, scaled to 0..1. For #FFC700: (0.299·255 + 0.587·199 + 0.114·0) /
        // 255 ≈ 0.76, so the text is dark. Anything below 0.55 gets white text.
        double luminance = (0.299 * background.R + 0.587 * background.G + 0.114 * background.B) / 255;
        return luminance < 0.55 ? Brushes.White : new SolidColorBrush(Color.FromRgb(0x1a, 0x1a, 0x1a));
    }
}
