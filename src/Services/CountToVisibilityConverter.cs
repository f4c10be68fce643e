/*
 * One-way WPF binding converter from a count to a visibility.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Notizi.Services;

/// <summary>Anzahl > 0 → sichtbar, sonst ausgeblendet.</summary>
public sealed class CountToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Non-int values, null included, count as zero; Collapsed also frees the layout space,
        // unlike Hidden.
        var count = value is int n ? n : 0;
        return count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
