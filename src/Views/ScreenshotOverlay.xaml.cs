/*
 * Shows a borderless overlay across the whole virtual screen, with a frozen snapshot of it, lets
 * the user drag out a rectangle, and returns the chosen action together with the cropped image.
 * CaptureSelection takes the snapshot, then blocks in ShowDialog while the mouse handlers update
 * _selection and its visuals. When a drag ends, an action bar appears. Buttons or keys then call
 * Finish, which records _action and closes the window, and CaptureSelection crops the bitmap
 * afterwards. The selection is kept in WPF units and converted to bitmap pixels by ToPixelRect.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Notizi.Services;
using Canvas = System.Windows.Controls.Canvas;
using Color = System.Windows.Media.Color;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Panel = System.Windows.Controls.Panel;
using Point = System.Windows.Point;
using Rectangle = System.Drawing.Rectangle;
using WpfApplication = System.Windows.Application;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfButton = System.Windows.Controls.Button;
using WpfCursors = System.Windows.Input.Cursors;
using WpfImage = System.Windows.Controls.Image;

namespace Notizi.Views;

public partial class ScreenshotOverlay : Window
{
    /// <summary>
    /// Win32 SWP_SHOWWINDOW flag and HWND_TOPMOST handle, so SetWindowPos shows the window above
    /// all non-topmost windows.
    /// </summary>
    private const uint SwpShowWindow = 0x0040;
    private static readonly IntPtr HwndTopmost = new(-1);

    // Settings name ↔ action.
    private static readonly (string Name, ScreenshotAction Action)[] Actions =
    [
        ("edit", ScreenshotAction.Edit),
        ("clipboard", ScreenshotAction.Clipboard),
        ("currentnote", ScreenshotAction.CurrentNote),
        ("newnote", ScreenshotAction.NewNote),
        ("saveas", ScreenshotAction.SaveAs)
    ];

    /// <summary>
    /// _screen is in physical pixels; _virtualScreen gives the pixel bounds the window is moved to.
    /// </summary>
    private readonly BitmapSource _screen;
    private readonly Rectangle _virtualScreen;
    private Point _start;
    /// <summary>
    /// Kept in RootGrid coordinates. Empty means nothing is selected, which makes CaptureSelection
    /// cancel and makes Enter, N and E do nothing.
    /// </summary>
    private Rect _selection = Rect.Empty;
    private bool _dragging;
    /// <summary>
    /// Stays Cancelled if the window is closed by any path other than an action, so
    /// CaptureSelection then returns a cancelled result.
    /// </summary>
    private ScreenshotAction _action = ScreenshotAction.Cancelled;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y,
        int cx, int cy, uint uFlags);

    /// <summary>
    /// Private, so instances come only from CaptureSelection.
    /// </summary>
    private ScreenshotOverlay(BitmapSource screen, Rectangle virtualScreen)
    {
        InitializeComponent();
        _screen = screen;
        _virtualScreen = virtualScreen;
        ScreenImage.Source = screen;
        SourceInitialized += OnSourceInitialized;
        Loaded += OnLoaded;
        MouseLeftButtonDown += OnMouseDown;
        MouseMove += OnMouseMove;
        MouseLeftButtonUp += OnMouseUp;
        KeyDown += OnKeyDown;
    }

    public static ScreenshotResult CaptureSelection()
    {
        // The screen is captured before the overlay exists, so the overlay never appears in the
        // image.
        var virtualScreen = ScreenCapture.VirtualScreen;
        var overlay = new ScreenshotOverlay(ScreenCapture.CaptureVirtualScreen(), virtualScreen);
        // Blocks until Finish or some other close ends the dialog; cropping happens only after
        // that.
        overlay.ShowDialog();
        if (overlay._action == ScreenshotAction.Cancelled || overlay._selection.IsEmpty)
            return new ScreenshotResult { Action = ScreenshotAction.Cancelled };
        return new ScreenshotResult { Action = overlay._action, Image = overlay.CropSelection() };
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        // Positions the window in raw pixel coordinates over all monitors, bypassing WPF's
        // unit-based Left/Top. This runs in SourceInitialized because the window handle exists
        // from then on.
        SetWindowPos(new System.Windows.Interop.WindowInteropHelper(this).Handle, HwndTopmost,
            _virtualScreen.X, _virtualScreen.Y, _virtualScreen.Width, _virtualScreen.Height,
            SwpShowWindow);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // FullRect spans the grid and HoleRect starts empty, so there is no cut-out until a drag
        // begins.
        FullRect.Rect = new Rect(0, 0, RootGrid.ActualWidth, RootGrid.ActualHeight);
        HoleRect.Rect = Rect.Empty;
        Canvas.SetLeft(HintLabel, (RootGrid.ActualWidth - HintLabel.ActualWidth) / 2);
        Canvas.SetTop(HintLabel, 40);
        Activate();
        Focus();
    }

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        // A press on the visible action bar belongs to its buttons and must not start a new
        // selection.
        if (ActionBar.Visibility == Visibility.Visible &&
            ActionBar.InputHitTest(e.GetPosition(ActionBar)) is not null) return;

        _dragging = true;
        _start = e.GetPosition(RootGrid);
        // A Rect built from two points is normalised, so dragging up or left still gives positive
        // width and height.
        _selection = new Rect(_start, _start);
        HintLabel.Visibility = Visibility.Collapsed;
        ActionBar.Visibility = Visibility.Collapsed;
        SelectionBorder.Visibility = Visibility.Visible;
        SizeLabel.Visibility = Visibility.Visible;
        // Capturing keeps the move and up events arriving while the pointer passes over child
        // elements or leaves the window.
        CaptureMouse();
        UpdateSelectionVisuals();
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (!_dragging) return;
        var position = e.GetPosition(RootGrid);
        _selection = new Rect(_start, position);
        UpdateSelectionVisuals();
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        ReleaseMouseCapture();
        // The threshold is in WPF units. For example, a 3 × 50 drag is discarded and the overlay
        // returns to its initial hint state.
        if (_selection.Width < 4 || _selection.Height < 4)
        {
            // Too small: treat as a stray click, start over.
            _selection = Rect.Empty;
            SelectionBorder.Visibility = Visibility.Collapsed;
            SizeLabel.Visibility = Visibility.Collapsed;
            HoleRect.Rect = Rect.Empty;
            HintLabel.Visibility = Visibility.Visible;
            return;
        }
        ShowActionBar();
    }

    private void UpdateSelectionVisuals()
    {
        HoleRect.Rect = _selection;
        Canvas.SetLeft(SelectionBorder, _selection.X);
        Canvas.SetTop(SelectionBorder, _selection.Y);
        SelectionBorder.Width = _selection.Width;
        SelectionBorder.Height = _selection.Height;

        // The label reports the physical pixel size that will actually be cropped.
        var pixelRect = ToPixelRect(_selection);
        SizeText.Text = $"{pixelRect.Width} × {pixelRect.Height}";
        double labelLeft = _selection.X;
        double labelTop = _selection.Y - 24;
        // The label sits 24 units above the selection. If that would put it within 4 of the top,
        // it moves inside instead; for example, Y = 10 gives -14, so the label goes to 16.
        if (labelTop < 4) labelTop = _selection.Y + 6;
        Canvas.SetLeft(SizeLabel, labelLeft);
        Canvas.SetTop(SizeLabel, labelTop);
    }

    private void ShowActionBar()
    {
        MarkDefaultButton();
        ActionBar.Visibility = Visibility.Visible;
        // Forces a measure pass so ActualWidth and ActualHeight are valid before the bar is
        // positioned.
        ActionBar.UpdateLayout();

        // The bar is right-aligned to the selection and sits 8 units below it. If that would come
        // within 4 units of the bottom, it flips above. Both coordinates are then clamped to a
        // 4-unit margin; for example, with Right = 300 and a 400-wide bar, left becomes -100 and
        // is clamped to 4.
        double left = _selection.Right - ActionBar.ActualWidth;
        double top = _selection.Bottom + 8;
        if (top + ActionBar.ActualHeight > RootGrid.ActualHeight - 4)
            top = _selection.Top - ActionBar.ActualHeight - 8; // flip above the selection
        if (top < 4) top = 4;
        left = Math.Max(4, Math.Min(left, RootGrid.ActualWidth - ActionBar.ActualWidth - 4));

        Canvas.SetLeft(ActionBar, left);
        Canvas.SetTop(ActionBar, top);
    }

    // Selection is in WPF units; the bitmap is in physical pixels.
    private Int32Rect ToPixelRect(Rect rect)
    {
        // For example, a 3840-pixel bitmap over a 1920-unit grid gives a scale of 2. Math.Max
        // avoids dividing by zero if no layout has happened yet.
        double scaleX = _screen.PixelWidth / Math.Max(1, RootGrid.ActualWidth);
        double scaleY = _screen.PixelHeight / Math.Max(1, RootGrid.ActualHeight);
        int x = (int)Math.Round(rect.X * scaleX);
        int y = (int)Math.Round(rect.Y * scaleY);
        int width = (int)Math.Round(rect.Width * scaleX);
        int height = (int)Math.Round(rect.Height * scaleY);
        // The clamps keep the rectangle at least 1 × 1 and fully inside the bitmap, even at its
        // edges.
        x = Math.Clamp(x, 0, _screen.PixelWidth - 1);
        y = Math.Clamp(y, 0, _screen.PixelHeight - 1);
        width = Math.Clamp(width, 1, _screen.PixelWidth - x);
        height = Math.Clamp(height, 1, _screen.PixelHeight - y);
        return new Int32Rect(x, y, width, height);
    }

    private BitmapSource CropSelection()
    {
        var cropped = new CroppedBitmap(_screen, ToPixelRect(_selection));
        // Freezing makes the crop read-only, so the caller can hand it to other threads.
        cropped.Freeze();
        return cropped;
    }

    private void Finish(ScreenshotAction action)
    {
        _action = action;
        Close();
    }

    private void BtnEdit_Click(object sender, RoutedEventArgs e) => Finish(ScreenshotAction.Edit);
    private void BtnClipboard_Click(object sender, RoutedEventArgs e) => Finish(ScreenshotAction.Clipboard);
    private void BtnCurrentNote_Click(object sender, RoutedEventArgs e) => Finish(ScreenshotAction.CurrentNote);
    private void BtnNewNote_Click(object sender, RoutedEventArgs e) => Finish(ScreenshotAction.NewNote);
    private void BtnSaveAs_Click(object sender, RoutedEventArgs e) => Finish(ScreenshotAction.SaveAs);

    private void BtnRedo_Click(object sender, RoutedEventArgs e)
    {
        // Returns to the same state as after a discarded stray click; _action is left unchanged.
        _selection = Rect.Empty;
        HoleRect.Rect = Rect.Empty;
        SelectionBorder.Visibility = Visibility.Collapsed;
        SizeLabel.Visibility = Visibility.Collapsed;
        ActionBar.Visibility = Visibility.Collapsed;
        HintLabel.Visibility = Visibility.Visible;
    }

    private static ScreenshotAction DefaultAction
    {
        get
        {
            // The setting is matched against the Actions table; an unknown name falls back to
            // Clipboard.
            string name = AppSettings.Current.ScreenshotDefaultAction;
            foreach (var (key, action) in Actions)
                if (key == name) return action;
            return ScreenshotAction.Clipboard;
        }
    }

    /// <summary>Highlights the configured default button and puts it first, so the
    /// right-click change is visible before Enter is pressed.</summary>
    private void MarkDefaultButton()
    {
        string wanted = AppSettings.Current.ScreenshotDefaultAction;
        var buttons = new[] { BtnEdit, BtnClipboard, BtnCurrentNote, BtnNewNote, BtnSaveAs };
        // Buttons are matched by their Tag string against the stored setting.
        WpfButton? defaultButton = buttons.FirstOrDefault(b => (string?)b.Tag == wanted);

        // Move it to the front of the row.
        if (defaultButton?.Parent is Panel panel && panel.Children.IndexOf(defaultButton) > 0)
        {
            panel.Children.Remove(defaultButton);
            panel.Children.Insert(0, defaultButton);
        }

        foreach (var button in buttons)
        {
            bool isDefault = (string?)button.Tag == wanted;
            button.FontWeight = isDefault ? FontWeights.Bold : FontWeights.Normal;
            button.BorderBrush = isDefault
                ? new SolidColorBrush(Color.FromRgb(0xFF, 0xC9, 0x3C))
                : WpfBrushes.Transparent;
            button.BorderThickness = new Thickness(isDefault ? 1.5 : 0);
            button.ToolTip = isDefault
                ? "Wird mit Enter ausgeführt"
                : "Rechtsklick macht dies zur Vorgabe für Enter";
        }
    }

    private void SetDefault_Click(object sender, MouseButtonEventArgs e)
    {
        // Ignores senders that are not buttons carrying a string Tag. That Tag becomes the new
        // setting, which is saved immediately.
        if (sender is not WpfButton { Tag: string name }) return;
        AppSettings.Current.ScreenshotDefaultAction = name;
        AppSettings.Current.Save();
        MarkDefaultButton();
        // Marking the event handled stops it from bubbling further up the tree.
        e.Handled = true;
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // While dragging, the selection is not final yet.
        if (_dragging && e.Key != Key.Escape) return;
        // Escape cancels in any state. Enter uses the configured default, while N and E pick fixed
        // actions, and these three only work once a selection exists.
        switch (e.Key)
        {
            case Key.Escape:
                Finish(ScreenshotAction.Cancelled);
                break;
            case Key.Enter:
                if (!_selection.IsEmpty) Finish(DefaultAction);
                break;
            case Key.N:
                if (!_selection.IsEmpty) Finish(ScreenshotAction.NewNote);
                break;
            case Key.E:
                if (!_selection.IsEmpty) Finish(ScreenshotAction.Edit);
                break;
        }
    }
}
