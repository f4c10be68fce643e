/*
 * The window shows a captured bitmap as the backdrop of a surface and lets the user layer
 * highlighter strokes, rectangles, arrows and pixelated patches on an Annotations canvas above it.
 * Mouse down, move and up drive the drawing: the marker grows one Polyline live, while the other
 * tools rebuild a single preview element on each move and swap it for the final shape on release.
 * Each finished element is pushed onto a history list that undo pops. Flatten renders the surface
 * at the image's pixel size with the zoom removed, and both the OCR dialog and Result come from
 * it. Finish stores Result and the chosen action and closes with DialogResult true; cancelling
 * leaves Result null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Notizi.Services;
using Path = System.Windows.Shapes.Path;

namespace Notizi.Views;

/// <summary>
/// The screenshot annotation editor: rectangle, arrow, marker and pixelation directly on the image, flatten it
/// into one bitmap that the caller can use for the clipboard, a note or a file.
/// </summary>
public partial class ScreenshotEditorWindow : Window
{
    /// <summary>
    /// The unmodified capture, which annotations never change; it sets the surface size, the fit
    /// scale, the source for pixelation crops and the size of the flattened bitmap.
    /// </summary>
    private readonly BitmapSource _original;
    private Point _start;
    private bool _drawing;
    /// <summary>
    /// While dragging, the element currently on the canvas: the growing Polyline for the marker, or
    /// a throwaway shape for the other tools.
    /// </summary>
    private UIElement? _preview;
    /// <summary>
    /// Stays Cancelled unless Finish runs, so closing the window without a button also reports
    /// Cancelled.
    /// </summary>
    private ScreenshotAction _action = ScreenshotAction.Cancelled;

    public BitmapSource? Result { get; private set; }

    /// <summary>
    /// Text that the user recognised via OCR, or empty/null if OCR was not used.
    /// </summary>
    public string? RecognizedText { get; private set; }

    public ScreenshotAction ChosenAction => _action;

    /// <summary>
    /// Finished annotations in creation order, used as the undo stack; previews never enter it.
    /// </summary>
    private readonly List<UIElement> _history = new List<UIElement>();
    /// <summary>
    /// Starts at the first palette entry, so that swatch is drawn highlighted when the palette is
    /// built.
    /// </summary>
    private Color _color = (Color)ColorConverter.ConvertFromString("#E5484D");

    private static readonly string[] Palette =
    {
        // Red, orange, yellow, green, blue, purple, black, white.
        "#E5484D", "#FF8A00", "#FFD400", "#3DC97A", "#2D9CDB", "#C77DFF", "#111111", "#FFFFFF"
    };

    public ScreenshotEditorWindow(BitmapSource image)
    {
        InitializeComponent();
        _original = image;
        Icon = IconFactory.AppIconSource;

        Backdrop.Source = image;
        // The surface is sized in image pixels, so mouse positions read relative to it use the
        // same units as the pixelation crop and the 96 DPI render in Flatten.
        Surface.Width = image.PixelWidth;
        Surface.Height = image.PixelHeight;

        BuildPalette();
        BtnOcr.IsEnabled = OcrService.IsAvailable;
        if (!OcrService.IsAvailable)
            BtnOcr.ToolTip = "Auf diesem System ist kein OCR-Sprachpaket installiert.";
        UpdateInfo();

        // The image may be larger than the window: scale it down so that it fits.
        Loaded += (_, _) => FitToWindow();
        // Refit on every resize, so shrinking the window shrinks the image again.
        SizeChanged += (_, _) => FitToWindow();

        // PreviewKeyDown tunnels down from the window, so the shortcuts fire even when a toolbar
        // control has focus.
        PreviewKeyDown += OnKeyDown;
    }

    /// <summary>
    /// Example: a 1000×800 window and a 2000×1000 image give 940 and 600 available, scale min(0.47,
    /// 0.6) = 0.47; a 400×300 image gives ratios above 1, clamped to 1, so the image is never
    /// enlarged. Math.Max(1, …) guards against a zero-sized image.
    /// </summary>
    private void FitToWindow()
    {
        double availableWidth = Math.Max(100, ActualWidth - 60);
        double availableHeight = Math.Max(100, ActualHeight - 200);   // toolbar, buttons, margins
        double scale = Math.Min(availableWidth / Math.Max(1, _original.PixelWidth),
                                availableHeight / Math.Max(1, _original.PixelHeight));
        scale = Math.Min(1.0, scale);
        Surface.LayoutTransform = Math.Abs(scale - 1.0) < 0.001 ? Transform.Identity : new ScaleTransform(scale, scale);
    }

    private void BuildPalette()
    {
        foreach (string hex in Palette)
        {
            var color = (Color)ColorConverter.ConvertFromString(hex);
            var swatch = new Border
            {
                Width = 20,
                Height = 20,
                Margin = new Thickness(0, 0, 4, 0),
                CornerRadius = new CornerRadius(4),
                Background = new SolidColorBrush(color),
                BorderBrush = Brushes.White,
                BorderThickness = new Thickness(color == _color ? 3 : 1),
                Cursor = Cursors.Hand,
                ToolTip = hex
            };
            swatch.MouseLeftButtonUp += (_, _) =>
            {
                _color = color;
                foreach (Border other in ColorPalette.Children.OfType<Border>())
                    other.BorderThickness = new Thickness((other.Background as SolidColorBrush)?.Color == color ? 3 : 1);
            };
            ColorPalette.Children.Add(swatch);
        }
    }

    private double StrokeWidth => ThicknessSlider.Value;

    /// <summary>
    /// Only the marker creates an element here; the other tools wait for the first move. Capturing
    /// the mouse keeps move and up events arriving when the pointer leaves the surface.
    /// </summary>
    private void Surface_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _start = e.GetPosition(Surface);
        _drawing = true;

        if (ToolMarker.IsChecked == true)
        {
            // A highlighter is a wide semi-transparent line along the path.
            var line = new Polyline
            {
                Stroke = new SolidColorBrush(_color),
                StrokeThickness = Math.Max(6, StrokeWidth * 4),
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Opacity = 0.38
            };
            line.Points.Add(_start);
            Annotations.Children.Add(line);
            _preview = line;
        }

        Surface.CaptureMouse();
    }

    private void Surface_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_drawing) return;
        Point current = e.GetPosition(Surface);

        if (_preview is Polyline stroke)
        {
            // The marker only appends points; nothing is rebuilt or removed until undo or clear.
            stroke.Points.Add(current);
            return;
        }

        // Discarding the old preview before building the new one keeps exactly one preview on the
        // canvas during a drag.
        RemovePreview();
        _preview = BuildShape(_start, current, previewOnly: true);
        if (_preview != null) Annotations.Children.Add(_preview);
    }

    private void Surface_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_drawing) return;
        _drawing = false;
        Surface.ReleaseMouseCapture();

        Point end = e.GetPosition(Surface);

        // A marker stroke is committed as drawn, even if it holds a single point.
        if (_preview is Polyline stroke)
        {
            _history.Add(stroke);
            _preview = null;
            return;
        }

        RemovePreview();
        UIElement? shape = BuildShape(_start, end, previewOnly: false);
        // A drag too short for the tool adds nothing; RemovePreview has already cleared any
        // preview.
        if (shape == null) return;
        Annotations.Children.Add(shape);
        _history.Add(shape);
        _preview = null;
    }

    private void RemovePreview()
    {
        if (_preview == null) return;
        Annotations.Children.Remove(_preview);
        _preview = null;
    }

    private UIElement? BuildShape(Point from, Point to, bool previewOnly)
    {
        // Tools are checked in this order; with none of them checked, including the marker, no
        // shape is built.
        if (ToolRect.IsChecked == true) return BuildRectangle(from, to);
        if (ToolArrow.IsChecked == true) return BuildArrow(from, to);
        if (ToolPixelate.IsChecked == true) return BuildPixelation(from, to, previewOnly);
        return null;
    }

    private UIElement? BuildRectangle(Point from, Point to)
    {
        // Rect(from, to) normalises the corners, so dragging in any direction yields positive
        // width and height; under 2 pixels counts as a click.
        var rect = new Rect(from, to);
        if (rect.Width < 2 || rect.Height < 2) return null;
        var shape = new Rectangle
        {
            Width = rect.Width,
            Height = rect.Height,
            Stroke = new SolidColorBrush(_color),
            StrokeThickness = Math.Max(1, StrokeWidth),
            Fill = Brushes.Transparent
        };
        Canvas.SetLeft(shape, rect.X);
        Canvas.SetTop(shape, rect.Y);
        return shape;
    }

    private UIElement? BuildArrow(Point from, Point to)
    {
        // Example: from (0,0) to (100,0) with stroke 2 gives head 12, headBase (89.8,0), wings
        // ±5.4, so the triangle is (100,0), (88,5.4), (88,-5.4). The shaft ends 0.85 of the head
        // length back, inside the triangle rather than at the tip.
        double dx = to.X - from.X, dy = to.Y - from.Y;
        double length = Math.Sqrt(dx * dx + dy * dy);
        if (length < 6) return null;

        double head = Math.Max(12, StrokeWidth * 4.5);
        double ux = dx / length, uy = dy / length;
        var headBase = new Point(to.X - ux * head * 0.85, to.Y - uy * head * 0.85);
        double wingX = -uy * head * 0.45, wingY = ux * head * 0.45;
        var left = new Point(to.X - ux * head + wingX, to.Y - uy * head + wingY);
        var right = new Point(to.X - ux * head - wingX, to.Y - uy * head - wingY);

        var figure = new StreamGeometry();
        using (StreamGeometryContext ctx = figure.Open())
        {
            // The first figure is the open, unfilled shaft; the second is the closed, filled head.
            ctx.BeginFigure(from, false, false);
            ctx.LineTo(headBase, true, true);
            ctx.BeginFigure(to, true, true);
            ctx.LineTo(left, true, true);
            ctx.LineTo(right, true, true);
        }
        figure.Freeze();

        return new Path
        {
            Data = figure,
            Stroke = new SolidColorBrush(_color),
            Fill = new SolidColorBrush(_color),
            StrokeThickness = Math.Max(1, StrokeWidth),
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round
        };
    }

    /// <summary>
    /// "Redact": the selection is pixelated by scaling the image down and back up. This is not
    /// a blur, it is the classic mosaic that makes text unreadable.
    /// </summary>
    private UIElement? BuildPixelation(Point from, Point to, bool previewOnly)
    {
        var rect = new Rect(from, to);
        if (rect.Width < 4 || rect.Height < 4) return null;

        // During the drag only a dashed outline is shown, so no bitmap is cropped or scaled on
        // each move.
        if (previewOnly)
        {
            var outline = new Rectangle
            {
                Width = rect.Width,
                Height = rect.Height,
                Stroke = Brushes.White,
                StrokeDashArray = new DoubleCollection { 4, 3 },
                StrokeThickness = 1,
                Fill = new SolidColorBrush(Color.FromArgb(0x66, 0x20, 0x20, 0x20))
            };
            Canvas.SetLeft(outline, rect.X);
            Canvas.SetTop(outline, rect.Y);
            return outline;
        }

        try
        {
            // Origin and size are clamped to the image and to at least 1 pixel. Example: on an
            // 800-pixel-wide image a selection at X = -10 with width 50 gives left 0 and width 40.
            int left = (int)Math.Clamp(rect.X, 0, _original.PixelWidth - 1);
            int top = (int)Math.Clamp(rect.Y, 0, _original.PixelHeight - 1);
            var pixel = new Int32Rect(left, top,
                (int)Math.Clamp(rect.Right - left, 1, _original.PixelWidth - left),
                (int)Math.Clamp(rect.Bottom - top, 1, _original.PixelHeight - top));

            var cropped = new CroppedBitmap(_original, pixel);
            // The larger the block, the more unreadable the text. The block size grows with the
            // selection but never drops below 6 pixels, so that small selections still become unreadable.
            double block = Math.Max(6, Math.Min(rect.Width, rect.Height) / 8);
            double scale = 1.0 / block;

            var small = new TransformedBitmap(cropped, new ScaleTransform(scale, scale));
            small.Freeze();

            // The downscaled bitmap is stretched back to the crop size, turning each surviving
            // pixel into a block.
            var image = new System.Windows.Controls.Image
            {
                Source = small,
                Width = pixel.Width,
                Height = pixel.Height,
                Stretch = Stretch.Fill
            };
            // Keep the blocky pixels when stretching them up, so that the text stays unreadable.
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
            // Placed at the clamped crop, not the raw selection, so the mosaic lines up with the
            // pixels it replaces.
            Canvas.SetLeft(image, pixel.X);
            Canvas.SetTop(image, pixel.Y);
            return image;
        }
        catch
        {
            // Any failure while cropping or scaling leaves no annotation for that drag.
            return null;
        }
    }

    private void UpdateInfo()
    {
        string info = $"{_original.PixelWidth} × {_original.PixelHeight} Pixel";
        if (!string.IsNullOrWhiteSpace(RecognizedText))
        {
            // Counts only non-blank lines; "A\n\nB\n" gives 2.
            int lines = RecognizedText.Split('\n').Count(l => l.Trim().Length > 0);
            info += $"  ·  {lines} {(lines == 1 ? "Textzeile" : "Textzeilen")} erkannt, wird in die Notiz übernommen";
        }
        InfoText.Text = info;
    }

    private void BtnOcr_Click(object sender, RoutedEventArgs e)
    {
        if (!OcrService.IsAvailable) return;
        // OCR runs on the flattened image with its annotations, so pixelated areas are read as
        // mosaic. A cancelled dialog keeps the earlier text; blank accepted text becomes null.
        var dialog = new OcrResultWindow(Flatten(), this);
        if (dialog.ShowDialog() != true) return;
        RecognizedText = string.IsNullOrWhiteSpace(dialog.AcceptedText) ? null : dialog.AcceptedText.Trim();
        UpdateInfo();
    }

    private void BtnUndo_Click(object sender, RoutedEventArgs e)
    {
        // Undo is a no-op when empty; clearing empties the history as well, so it cannot be
        // undone.
        if (_history.Count == 0) return;
        UIElement last = _history[^1];
        _history.RemoveAt(_history.Count - 1);
        Annotations.Children.Remove(last);
    }

    private void BtnClear_Click(object sender, RoutedEventArgs e)
    {
        Annotations.Children.Clear();
        _history.Clear();
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        bool control = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        if (control && e.Key == Key.Z)
        {
            BtnUndo_Click(this, new RoutedEventArgs());
            // Marking the key handled stops it from reaching the focused control.
            e.Handled = true;
        }
        else if (control && e.Key == Key.T)   // T for text recognition
        {
            BtnOcr_Click(this, new RoutedEventArgs());
            e.Handled = true;
        }
    }

    /// <summary>The surface as a bitmap at the image resolution, without the zoom.</summary>
    private BitmapSource Flatten()
    {
        // The zoom is removed and layout forced before rendering, so the bitmap holds the surface
        // at full pixel size; the saved transform is restored only after the render. Freezing
        // makes the result immutable and usable from other threads.
        Transform saved = Surface.LayoutTransform;
        Surface.LayoutTransform = Transform.Identity;
        Surface.UpdateLayout();
        var target = new RenderTargetBitmap(_original.PixelWidth, _original.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        target.Render(Surface);
        target.Freeze();
        Surface.LayoutTransform = saved;
        return target;
    }

    private void Finish(ScreenshotAction action)
    {
        // Result is rendered before DialogResult is set, because setting DialogResult closes the
        // window.
        Result = Flatten();
        _action = action;
        DialogResult = true;
    }

    private void BtnClipboard_Click(object sender, RoutedEventArgs e) => Finish(ScreenshotAction.Clipboard);
    private void BtnCurrentNote_Click(object sender, RoutedEventArgs e) => Finish(ScreenshotAction.CurrentNote);
    private void BtnNewNote_Click(object sender, RoutedEventArgs e) => Finish(ScreenshotAction.NewNote);
    private void BtnSaveAs_Click(object sender, RoutedEventArgs e) => Finish(ScreenshotAction.SaveAs);
    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        // Result is left as it was, which is null because Finish did not run.
        _action = ScreenshotAction.Cancelled;
        DialogResult = false;
    }
}

/// <summary>
/// Result of a capture: the chosen action, the image and the recognised text.
/// </summary>
public sealed class ScreenshotResult
{
    /// <summary>
    /// Init-only properties, so a result is fixed once it is created.
    /// </summary>
    public ScreenshotAction Action { get; init; }

    /// <summary>The captured screenshot, annotated if it was edited.</summary>
    public BitmapSource? Image { get; init; }

    /// <summary>
    /// Text recognised by OCR that is to be inserted into the note, separate from <see cref="Image"/>.
    /// <c>null</c> if OCR was skipped or the result was discarded.
    /// </summary>
    public string? Text { get; init; }
}
