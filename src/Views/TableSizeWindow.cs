/*
 * Builds, entirely in code, a modal dialog for picking table dimensions by hovering over a fixed
 * grid of square cells and clicking one. Each cell's handlers capture its 1-based row and column:
 * hovering repaints all cells up to that corner and updates the caption, clicking stores Rows and
 * Columns and closes with a true result. DialogResult only closes a window shown with ShowDialog,
 * and Rows, Columns and HeaderRow carry a choice only when it returns true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Notizi.Services;

namespace Notizi.Views;

/// <summary>
/// Modaler Größen-Picker für "Tabelle einfügen": ein 8×10-Raster, das beim
/// Darüberfahren mit der Maus bis zur angezeigten Größe markiert.
/// </summary>
public sealed class TableSizeWindow : Window
{
    private const int MaxRows = 8;
    private const int MaxColumns = 10;

    /// <summary>
    /// Indexed [row, column] from zero and filled once in the constructor, so Highlight can repaint
    /// without walking the visual tree.
    /// </summary>
    private readonly Border[,] _cells = new Border[MaxRows, MaxColumns];
    private readonly TextBlock _label = new();
    private readonly CheckBox _header = new();

    public int Rows { get; private set; }
    public int Columns { get; private set; }
    /// <summary>
    /// Read straight from the checkbox, which starts checked.
    /// </summary>
    public bool HeaderRow => _header.IsChecked == true;

    public TableSizeWindow(Window owner)
    {
        Title = "Tabelle einfügen";
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        Owner = owner;
        // A null owner falls back to centering on screen.
        WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(245, 245, 245));
        FontFamily = new FontFamily("Segoe UI");
        ShowInTaskbar = false;
        Icon = IconFactory.AppIconSource;

        var stack = new StackPanel { Margin = new Thickness(16) };
        _label.Text = "Größe wählen";
        _label.Margin = new Thickness(0, 0, 0, 8);
        _label.Foreground = new SolidColorBrush(Color.FromRgb(85, 85, 85));
        stack.Children.Add(_label);

        var grid = new Grid();
        for (var c = 0; c < MaxColumns; c++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        for (var r = 0; r < MaxRows; r++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        for (var r = 0; r < MaxRows; r++)
        {
            for (var c = 0; c < MaxColumns; c++)
            {
                var cell = new Border
                {
                    Width = 18,
                    Height = 18,
                    Margin = new Thickness(1),
                    Background = Brushes.White,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(187, 187, 187)),
                    BorderThickness = new Thickness(1),
                    Cursor = Cursors.Hand
                };
                // Per-iteration copies are needed because a for-loop variable is shared across
                // iterations; without them every handler would see the final loop values. The cell
                // at r=2, c=4 reports 3 rows by 5 columns.
                var row = r + 1;
                var column = c + 1;
                cell.MouseEnter += (_, _) => Highlight(row, column);
                cell.MouseLeftButtonUp += (_, _) =>
                {
                    Rows = row;
                    Columns = column;
                    // Setting DialogResult closes the modal window at once.
                    DialogResult = true;
                };
                Grid.SetRow(cell, r);
                Grid.SetColumn(cell, c);
                grid.Children.Add(cell);
                _cells[r, c] = cell;
            }
        }
        stack.Children.Add(grid);

        _header.Content = "Erste Zeile als Kopfzeile";
        _header.IsChecked = true;
        _header.Margin = new Thickness(0, 12, 0, 0);
        stack.Children.Add(_header);

        // IsCancel makes Escape and this button close with a false result, leaving Rows and
        // Columns at 0.
        var cancel = new Button { Content = "Abbrechen", MinWidth = 100, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, IsCancel = true };
        stack.Children.Add(cancel);

        Content = stack;
        // Zero rows and columns paints every cell white and shows the initial prompt.
        Highlight(0, 0);
    }

    private void Highlight(int rows, int columns)
    {
        var accent = new SolidColorBrush(Color.FromRgb(45, 156, 219));
        for (var r = 0; r < MaxRows; r++)
        {
            for (var c = 0; c < MaxColumns; c++)
            {
                // Cells whose indices are below the hovered counts light up: hovering row 3,
                // column 2 marks rows 0–2 and columns 0–1, a 3 × 2 block.
                var inside = r < rows && c < columns;
                // Inside cells get the accent color at alpha 85, a translucent fill.
                _cells[r, c].Background = inside
                    ? new SolidColorBrush(Color.FromArgb(85, 45, 156, 219))
                    : Brushes.White;
                _cells[r, c].BorderBrush = inside ? accent : new SolidColorBrush(Color.FromRgb(187, 187, 187));
            }
        }
        // Only the initial call passes 0, since every hovered cell reports at least 1 × 1.
        _label.Text = rows == 0 ? "Größe wählen" : $"{rows} × {columns}  (Zeilen × Spalten)";
    }
}
