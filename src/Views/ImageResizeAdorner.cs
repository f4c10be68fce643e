using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Notizi.Views;

/// <summary>
/// Frame with corner handles around the selected image in a note's editor. Dragging a handle
/// resizes the image keeping its aspect ratio; the frame follows the image when the text
/// scrolls or reflows.
/// </summary>
public sealed class ImageResizeAdorner : Adorner
{
    private const double HandleSize = 9;
    private static readonly Pen FramePen = (Pen)new Pen(Brushes.DodgerBlue, 1).GetAsFrozen();

    // Handle corners: -1 = left/top, +1 = right/bottom.
    private static readonly (int X, int Y)[] Corners = { (-1, -1), (1, -1), (-1, 1), (1, 1) };

    private readonly RichTextBox _editor;
    private readonly Image _image;
    /// <summary>
    /// Handles are added in Corners order. ArrangeOverride pairs them with their corner by index.
    /// </summary>
    private readonly VisualCollection _handles;
    private Rect _bounds;
    private Point _dragStart;
    private Size _startSize;

    public event Action? ResizeCompleted;
    public event Action? TargetLost;

    public ImageResizeAdorner(RichTextBox editor, Image image) : base(editor)
    {
        _editor = editor;
        _image = image;
        _handles = new VisualCollection(this);
        // Keeps the handles of a partly scrolled-out image inside the editor.
        IsClipEnabled = true;

        foreach (var (x, y) in Corners)
        {
            var handle = new Thumb
            {
                Width = HandleSize, Height = HandleSize,
                Background = Brushes.White, BorderBrush = Brushes.DodgerBlue,
                Cursor = x == y ? Cursors.SizeNWSE : Cursors.SizeNESW,
            };
            handle.DragStarted += (_, _) =>
            {
                _dragStart = Mouse.GetPosition(_editor);
                // At least 1, so the ratio never divides by zero for an image without layout.
                _startSize = new Size(Math.Max(1, _image.ActualWidth), Math.Max(1, _image.ActualHeight));
            };
            handle.DragDelta += (_, _) => Resize(x, y);
            handle.DragCompleted += (_, _) => ResizeCompleted?.Invoke();
            _handles.Add(handle);
        }

        // The editor keeps calling Follow until Detach removes the handler.
        _editor.LayoutUpdated += Follow;
    }

    /// <summary>Stops following the image.</summary>
    public void Detach() => _editor.LayoutUpdated -= Follow;

    /// <summary>New size from the mouse's way since the drag began, along the axis it moved most.</summary>
    private void Resize(int x, int y)
    {
        var moved = Mouse.GetPosition(_editor) - _dragStart;
        double ratio = _startSize.Height / _startSize.Width;
        double byX = x * moved.X, byY = y * moved.Y / ratio;
        // Signs turn each handle's outward drag into growth, and the vertical move is converted to
        // width through the ratio. Example: a 200×100 image with the bottom-right handle moved by
        // (10, 30) gives byX = 10 and byY = 30 / 0.5 = 60. The image becomes 260×130.
        double width = _startSize.Width + (Math.Abs(byX) >= Math.Abs(byY) ? byX : byY);

        // At least 40 px each way, as the size menu does.
        _image.Width = Math.Max(40, width);
        // Each side is clamped separately, so the aspect ratio only holds while both stay above
        // 40.
        _image.Height = Math.Max(40, width * ratio);
    }

    private void Follow(object? sender, EventArgs e)
    {
        // The image has left the document or its container. The owner drops the frame in response.
        if (_image.Parent is not InlineUIContainer container
            || !container.ElementStart.IsInSameDocument(_editor.Document.ContentStart))
        {
            TargetLost?.Invoke();
            return;
        }

        // LayoutUpdated fires on every layout pass. Only a moved or resized image triggers a new
        // arrange and render.
        if (Locate() != _bounds)
            InvalidateVisual();
    }

    /// <summary>Where the image stands in editor coordinates.</summary>
    private Rect Locate() => _image.IsDescendantOf(_editor)
        ? new Rect(_image.TranslatePoint(new Point(), _editor), _image.RenderSize)
        : default;

    protected override int VisualChildrenCount => _handles.Count;

    protected override Visual GetVisualChild(int index) => _handles[index];

    protected override Size ArrangeOverride(Size finalSize)
    {
        _bounds = Locate();
        for (int i = 0; i < Corners.Length; i++)
        {
            double x = Corners[i].X < 0 ? _bounds.Left : _bounds.Right;
            double y = Corners[i].Y < 0 ? _bounds.Top : _bounds.Bottom;
            ((Thumb)_handles[i]).Arrange(new Rect(x - HandleSize / 2, y - HandleSize / 2, HandleSize, HandleSize));
        }
        return finalSize;
    }

    protected override void OnRender(DrawingContext drawingContext) =>
        drawingContext.DrawRectangle(null, FramePen, _bounds);
}
