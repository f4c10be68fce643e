/*
 * Turns a note's hex color string into a faint, frozen brush of the same hue for WPF bindings;
 * unparsable input yields a transparent brush.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Notizi.Services;

public sealed class ColorToTintConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        try
        {
            var accent = (Color)ColorConverter.ConvertFromString(value as string ?? "#FFC700");
            // Alpha 0x1F is 31 of 255, roughly 12 % opacity, while R, G and B stay those of the
            // accent.
            var brush = new SolidColorBrush(Color.FromArgb(0x1F, accent.R, accent.G, accent.B));
            // A frozen brush is immutable and usable across threads.
            brush.Freeze();
            return brush;
        }
        catch
        {
            return Brushes.Transparent;
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
