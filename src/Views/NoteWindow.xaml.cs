/*
 * Backs a single note window: it loads one note's stored content into a rich text editor and
 * writes it back to the database as a XAML package. Saving happens through a 700 ms debounce
 * timer, and also immediately on deactivation, closing and most explicit actions. Around the
 * editor it manages attachment and paste-source chips reloaded from the database. It also handles
 * clickable "macro" pills (styled runs for dates and attachment names), task checkboxes,
 * markdown-like list shortcuts, table and image context menus, file drag and drop, export and
 * keyboard shortcuts. Shared state ties these together: _loaded keeps every save path idle until
 * loading has finished, _macroRange carries the pill being edited from the click into the date
 * picker's commit, and _skipOpenFlagUpdate tells Closing that a caller has already settled the
 * note's open flag.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Notizi.Models;
using Notizi.Services;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Cursor = System.Windows.Input.Cursor;
using Cursors = System.Windows.Input.Cursors;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using FontFamily = System.Windows.Media.FontFamily;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Orientation = System.Windows.Controls.Orientation;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Point = System.Windows.Point;
using RichTextBox = System.Windows.Controls.RichTextBox;
using TableCell = System.Windows.Documents.TableCell;
using TableRow = System.Windows.Documents.TableRow;

namespace Notizi.Views;

public partial class NoteWindow
{
    /// <summary>
    /// Native call used only by ApplyRoundedCorners; with PreserveSig the native result comes back
    /// as the int return value, and the caller ignores it.
    /// </summary>
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(
        nint window, int attribute, ref int value, int size);

    /// <summary>
    /// The note this window edits; SaveNow copies text, title, geometry and the topmost flag into
    /// it before handing it to the database, so while the window is open it is the in-memory copy
    /// that gets written.
    /// </summary>
    private readonly Note _note;
    /// <summary>
    /// Debounce timer: every ScheduleSave restarts the 700 ms interval, so a burst of typing ends
    /// in one save 700 ms after the last change; the tick handler stops the timer first so it fires
    /// once per burst.
    /// </summary>
    private readonly DispatcherTimer _saveTimer;
    /// <summary>
    /// False until NoteWindow_Loaded has filled the editor; TextChanged, ScheduleSave and SaveNow
    /// return early while it is false, so building the document during loading neither retitles the
    /// header nor writes anything back.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Set by the archive, delete and CloseWithoutFlaggingClosed paths just before Close(); the
    /// Closing handler then skips its own IsOpen write, so the value those paths chose is the one
    /// that stays.
    /// </summary>
    private bool _skipOpenFlagUpdate;

    /// <summary>
    /// Each swatch is 24 px wide plus a 3 px margin on both sides, i.e. 30 px, so a WrapPanel 6 ×
    /// 30 = 180 px wide wraps after six tiles; the optional "A" tile counts as one of those six.
    /// </summary>
    private const int SwatchesPerRow = 6;

    /// <summary>
    /// Range of an existing date pill that was clicked; Commit passes it to InsertMacro, which then
    /// rewrites that pill instead of inserting at the caret. It is null for a fresh "//" insertion.
    /// </summary>
    private TextRange? _macroRange;
    /// <summary>
    /// At most one image carries a resize adorner at a time; SelectImage and ClearImageSelection
    /// always set or clear this field and _imageAdorner together.
    /// </summary>
    private Image? _selectedImage;
    private ImageResizeAdorner? _imageAdorner;
    /// <summary>
    /// Date the calendar shows and selects when it opens; kept in a field because OpenDatePicker
    /// applies it inside a deferred dispatcher callback.
    /// </summary>
    private DateTime _pickerPreset = DateTime.Today;

    /// <summary>
    /// Note header palette as hex value plus tooltip name; "#FFC700", the first entry, is also what
    /// ApplyAppearance falls back to when the stored note color cannot be parsed.
    /// </summary>
    private static readonly (string Hex, string Name)[] NoteColors =
    {
        ("#FFC700", "Gelb"), ("#FFA000", "Bernstein"), ("#FF7043", "Koralle"),
        ("#FF5C6C", "Rot"), ("#EC407A", "Pink"), ("#C77DFF", "Violett"),
        ("#9575CD", "Lavendel"), ("#7986CB", "Indigo"), ("#4DA3FF", "Blau"),
        ("#29B6F6", "Himmelblau"), ("#26C6DA", "Türkis"), ("#3DC97A", "Grün"),
        ("#8BC34A", "Limette"), ("#A1887F", "Braun"), ("#9AA5B1", "Grau"),
        ("#5A6572", "Schiefer")
    };

    /// <summary>
    /// Text color palette for the text-color button; no entry has all three channels below 64 or
    /// above 200, so NormalizeAutoColors never clears a color picked from this list.
    /// </summary>
    private static readonly (string Hex, string Name)[] TextColors =
    {
        ("#E5484D", "Rot"), ("#FF7A45", "Orange"), ("#F2A93B", "Bernstein"),
        ("#D4B106", "Senf"), ("#7CB305", "Limette"), ("#3DA35D", "Grün"),
        ("#13A8A8", "Petrol"), ("#2D9CDB", "Blau"), ("#4C6FFF", "Indigo"),
        ("#8E6FE0", "Violett"), ("#C74DC7", "Magenta"), ("#E75C9B", "Pink"),
        ("#A0714F", "Braun"), ("#6E8B99", "Blaugrau"), ("#9AA5B1", "Hellgrau"),
        ("#5C6B7A", "Schiefer")
    };

    /// <summary>
    /// Builds a wrap panel of clickable 24 px tiles, one per palette entry, each calling onPick
    /// with its hex string on left-button release. With onAuto, an extra "A" tile comes first; with
    /// no colors given, NoteColors is used. The panel knows nothing about menus, so callers close
    /// their own menu from the callbacks.
    /// </summary>
    private static WrapPanel ColorSwatches(Action<string> onPick, Action? onAuto = null,
        (string Hex, string Name)[]? colors = null)
    {
        var colorList = colors ?? NoteColors;
        var panel = new WrapPanel
        {
            Width = SwatchesPerRow * 30,
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(2)
        };

        if (onAuto is not null)
        {
            // The auto tile takes the current theme's body and text brushes at build time, so it
            // previews how text without an explicit color looks in the active theme.
            var auto = new Border
            {
                Width = 24, Height = 24, Margin = new Thickness(3),
                CornerRadius = new CornerRadius(4),
                Background = Theme.Current.Body,
                BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                ToolTip = "Automatisch (folgt Hell/Dunkel)",
                Child = new TextBlock
                {
                    Text = "A", FontSize = 12,
                    Foreground = Theme.Current.Text,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                }
            };
            auto.MouseLeftButtonUp += (_, _) => onAuto();
            panel.Children.Add(auto);
        }

        // Every palette entry is parsed with ColorConverter here; an entry that is not a valid
        // color string would throw while the panel is being built.
        foreach (var (hex, name) in colorList)
        {
            var swatch = new Border
            {
                Width = 24, Height = 24, Margin = new Thickness(3),
                CornerRadius = new CornerRadius(4),
                Background = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString(hex)),
                BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand, ToolTip = name + "  ·  " + hex
            };
            // foreach gives each iteration its own hex variable, so each tile's handler reports
            // its own color rather than the last one in the list.
            swatch.MouseLeftButtonUp += (_, _) => onPick(hex);
            panel.Children.Add(swatch);
        }

        return panel;
    }

    /// <summary>
    /// Shows the swatch panel as the single item of a context menu that opens below the anchor. The
    /// pick and auto callbacks are wrapped so the menu closes after the caller's action has run.
    /// </summary>
    private static void ShowColorMenu(UIElement anchor,
        (string Hex, string Name)[] colors, Action<string> onPick,
        Action? onAuto = null)
    {
        var menu = new ContextMenu { Padding = new Thickness(6) };
        var panel = ColorSwatches((hex) =>
        {
            onPick(hex);
            menu.IsOpen = false;
        }, onAuto is null
               ? null
               : () =>
               {
                   onAuto();
                   menu.IsOpen = false;
               }, colors);
        // StaysOpenOnClick stops the menu from closing on the menu item click itself; the wrapped
        // callbacks close it only when a tile was actually picked.
        menu.Items.Add(new MenuItem { Header = panel, StaysOpenOnClick = true });
        menu.PlacementTarget = anchor;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Bound to the attachment and source chip lists in the constructor; the reload methods clear
    /// and refill these collections in place so the bindings stay connected, and UpdateHeader reads
    /// their counts.
    /// </summary>
    private readonly ObservableCollection<Attachment> _attachments = new();
    private readonly ObservableCollection<NoteSource> _sources = new();

    // Title and color last reported to the other windows; only changes of
    // these are announced.
    private string _lastNotifiedTitle = string.Empty;
    private string _lastNotifiedColor = string.Empty;

    /// <summary>
    /// NoteId and NoteColor expose the edited note's key and current header color to code outside
    /// the window.
    /// </summary>
    public long NoteId => _note.Id;
    public string NoteColor => _note.Color;

    /// <summary>
    /// The constructor only wires bindings and event handlers; the window's size, position, content
    /// and colors are applied later in NoteWindow_Loaded.
    /// </summary>
    public NoteWindow(Note note)
    {
        InitializeComponent();
        // Rounded corners need the native window handle, which exists from SourceInitialized
        // onwards.
        SourceInitialized += (_, _) => ApplyRoundedCorners();

        _note = note;

        // Each tick stops the timer before saving, so one scheduled save runs exactly once.
        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        _saveTimer.Tick += (_, _) =>
        {
            _saveTimer.Stop();
            SaveNow();
        };

        // The chip lists show these collections directly, so later Clear/Add calls update the
        // chips without re-binding.
        AttachmentList.ItemsSource = _attachments;
        SourceList.ItemsSource = _sources;

        // Paste that comes with its source hint keeps the hint with the note.
        DataObject.AddPastingHandler(Editor, OnPasting);

        // The preview mouse handlers run before the editor's own handling, which lets them
        // intercept clicks on task boxes, macro pills, images and table cells.
        Editor.PreviewMouseLeftButtonDown += Editor_PreviewMouseLeftButtonDown;
        Editor.PreviewTextInput += Editor_PreviewTextInput;
        Editor.PreviewMouseMove += Editor_PreviewMouseMove;
        Editor.PreviewMouseLeftButtonUp += Editor_PreviewMouseLeftButtonUp;
        Editor.PreviewMouseRightButtonDown += Editor_PreviewMouseRightButtonDown;
        // Every activation records this window as the last active one in NoteWindowManager.
        Activated += (_, _) => NoteWindowManager.LastActive = this;
        Loaded += NoteWindow_Loaded;
        Closing += NoteWindow_Closing;
        // Moving and resizing only schedule a save; SaveNow reads the current Left, Top, Width and
        // Height when it actually runs.
        LocationChanged += (_, _) => ScheduleSave();
        SizeChanged += (_, _) => ScheduleSave();
        // Leaving the window saves at once, so a pending debounced save is not left waiting.
        Deactivated += (_, _) => SaveNow();

        // Window-level drag handlers show the drop overlay for file drags anywhere on the window;
        // the editor's preview handlers below take over while the pointer is over the text.
        DragEnter += NoteWindow_DragEnter;
        DragOver += NoteWindow_DragOver;
        DragLeave += (_, _) => DropOverlay.Visibility = Visibility.Collapsed;
        Drop += NoteWindow_Drop;

        // Dropping a file directly onto the text also attaches it.
        Editor.AllowDrop = true;
        // Enter and Over share one handler, which keeps the drop caret following the pointer for
        // the whole drag.
        Editor.PreviewDragEnter += Editor_PreviewDragOver;
        Editor.PreviewDragOver += Editor_PreviewDragOver;
        Editor.PreviewDragLeave += (_, _) =>
        {
            DropOverlay.Visibility = Visibility.Collapsed;
            HideDropCaret();
        };
        Editor.PreviewDrop += Editor_PreviewDrop;

        // The window-level handler catches the Ctrl shortcuts before the editor sees them; the
        // editor-level handler deals with unmodified Space and Enter for lists and tasks.
        PreviewKeyDown += NoteWindow_PreviewKeyDown;
        Editor.PreviewKeyDown += Editor_PreviewKeyDown;
    }

    /// <summary>
    /// Order matters here. Size is set before position because EnsureOnScreen uses Width and
    /// Height. LoadContent runs before NormalizeAutoColors and EnsureEditableEdges, which both work
    /// on the loaded document. _loaded is set last so the TextChanged events raised during loading
    /// neither retitle the header nor schedule saves.
    /// </summary>
    private void NoteWindow_Loaded(object? sender, RoutedEventArgs e)
    {
        // A stored size below the window minimum (for example 0 on a fresh note) is raised to
        // MinWidth/MinHeight.
        Width = Math.Max(MinWidth, _note.Width);
        Height = Math.Max(MinHeight, _note.Height);

        // NaN in either coordinate means no stored position yet, and the window is centered
        // instead of restored.
        if (!double.IsNaN(_note.PosX) && !double.IsNaN(_note.PosY))
        {
            Left = _note.PosX;
            Top = _note.PosY;
            EnsureOnScreen();
        }
        else
        {
            // Centering inside the work area: with a work area 1920 px wide and a 300 px window,
            // Left = (1920 − 300) / 2 = 810.
            Left = (SystemParameters.WorkArea.Width - Width) / 2;
            Top = (SystemParameters.WorkArea.Height - Height) / 2;
        }

        Topmost = _note.AlwaysOnTop;

        // The editor's default font comes from the app settings; runs with their own font size
        // stored in the content keep it.
        Editor.FontFamily = new FontFamily(AppSettings.Current.EditorFontFamily);
        Editor.FontSize = AppSettings.Current.EditorFontSize;

        // Removes the FlowDocument's default page padding, so only the editor control's own
        // spacing surrounds the text.
        Editor.Document.PagePadding = new Thickness(0);
        
        // Appearance first, then content: ApplyAppearance sets the editor's theme foreground,
        // which NormalizeAutoColors relies on once it has removed near-black and near-white run
        // colors.
        ApplyAppearance();
        LoadContent();
        NormalizeAutoColors();
        EnsureEditableEdges();
        ReloadAttachments();
        ReloadSources();
        UpdateHeader();
        UpdatePinButton();
        UpdatePlaceholder();

        // Starting from the loaded values means the first save announces nothing unless title or
        // color really changed afterwards.
        _lastNotifiedTitle = _note.Title;
        _lastNotifiedColor = _note.Color;
        _loaded = true;
        Editor.Focus();
    }

    /// <summary>
    /// Pulls the window back when too little of it overlaps the virtual screen spanning all
    /// monitors: less than 60 px horizontally or 40 px vertically. Example: a virtual screen from 0
    /// to 3840 and Left = 3800 gives 3800 &gt; 3840 − 60, so the window moves to 120/120 from the
    /// virtual origin.
    /// </summary>
    private void EnsureOnScreen()
    {
        double virtualWidth = SystemParameters.VirtualScreenWidth;
        double virtualHeight = SystemParameters.VirtualScreenHeight;
        double originX = SystemParameters.VirtualScreenLeft;
        double originY = SystemParameters.VirtualScreenTop;

        // Each test checks one edge: the window's right or bottom edge lies too close to the
        // screen's left or top, or its left or top edge lies too close to the screen's right or
        // bottom.
        bool offscreen = Left + Width < originX + 60 ||
                         Left > originX + virtualWidth - 60 ||
                         Top + Height < originY + 40 ||
                         Top > originY + virtualHeight - 40;
        if (offscreen)
        {
            Left = originX + 120;
            Top = originY + 120;
        }
    }

    /// <summary>
    /// Tries the stored forms in order: XAML package first, then RTF, then plain text. An
    /// unreadable XAML package falls through to RTF, an empty RTF goes straight to plain text, and
    /// RTF that fails to load also ends in plain text.
    /// </summary>
    private void LoadContent()
    {
        var range = new TextRange(Editor.Document.ContentStart, Editor.Document.ContentEnd);

        // Preferred: finished XAML, loaded in a single pass.
        if (_note.Xaml is { Length: > 0 })
        {
            // range.Load replaces the whole document with the package; any exception lets the next
            // stored format take over.
            try
            {
                using var stream = new MemoryStream(_note.Xaml);
                range.Load(stream, DataFormats.XamlPackage);
                return;
            }
            catch
            {
                // continue with the next format
            }
        }

        // Notes saved by SaveNow have Rtf cleared, so this RTF path only runs when no XAML package
        // could be loaded.
        if (string.IsNullOrWhiteSpace(_note.Rtf))
        {
            range.Text = _note.Plain ?? string.Empty;
            return;
        }

        // The RTF string is encoded as UTF-8 bytes so the RTF loader can read it from a stream.
        try
        {
            using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(_note.Rtf));
            range.Load(stream, DataFormats.Rtf);
        }
        catch
        {
            range.Text = _note.Plain ?? string.Empty;
        }
    }

    /// <summary>
    /// Runs for every document change. The image selection is dropped because the adorned image may
    /// have moved or been deleted, and the placeholder is updated even during loading.
    /// </summary>
    private void Editor_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Everything after the _loaded check affects only edits made by the user, not the content
        // set up while loading.
        ClearImageSelection();
        UpdatePlaceholder();
        if (!_loaded) return;

        // For auto titles, the header previews the first-line title right away, before the
        // debounced save stores it.
        if (!_note.HasCustomTitle)
        {
            var text = new TextRange(Editor.Document.ContentStart,
                Editor.Document.ContentEnd).Text;
            var title = ExtractTitle(text);
            HeaderLabel.Text = title.Length > 0 ? title : "Neue Notiz";
            Title = HeaderLabel.Text + "  –  notizi";
        }

        // Each edit restarts the 700 ms timer.
        ScheduleSave();
    }

    /// <summary>
    /// The placeholder shows while the document holds nothing but whitespace, which includes a
    /// fresh document whose only content is an empty paragraph.
    /// </summary>
    private void UpdatePlaceholder()
    {
        var text = new TextRange(Editor.Document.ContentStart,
            Editor.Document.ContentEnd).Text;
        Placeholder.Visibility = string.IsNullOrWhiteSpace(text)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Restarting the timer means only the last call in a burst leads to a save; before loading
    /// finishes, calls are ignored.
    /// </summary>
    private void ScheduleSave()
    {
        if (!_loaded) return;
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    /// <summary>
    /// Writes the window's full state into _note and then into the database. Serialization runs
    /// first, and if it fails the method leaves _note untouched and shows the error in the status
    /// line. Geometry is copied only while the window is in its normal state, so minimized or
    /// maximized bounds never replace the restored size.
    /// </summary>
    public void SaveNow()
    {
        if (!_loaded) return;
        _saveTimer.Stop();

        // Text colors without any character format are normalized every
        // time — colors that don't quite match the light/dark theme (from
        // DOCX content, for example) disappear.
        NormalizeAutoColors();

        // One range over the whole document serves both the XAML package and the plain text taken
        // from it.
        var range = new TextRange(Editor.Document.ContentStart, Editor.Document.ContentEnd);

        // Save as XAML package — preserves everything, no RTF round trip.
        byte[] xaml;
        // A serialization failure returns before anything is assigned, so the database keeps the
        // last content that could be saved.
        try
        {
            using var stream = new MemoryStream();
            range.Save(stream, DataFormats.XamlPackage);
            xaml = stream.ToArray();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Inhalt nicht speicherbar: " + ex.Message;
            StatusText.Visibility = Visibility.Visible;
            return;
        }

        // The XAML package becomes the stored content, Rtf is emptied so the next LoadContent
        // takes the package, and Plain keeps a text copy of the same content.
        _note.Xaml = xaml;
        _note.Rtf = string.Empty;
        _note.Plain = range.Text ?? string.Empty;
        // A custom title is stored trimmed; otherwise the title is derived again from the current
        // first line on every save.
        _note.Title = _note.HasCustomTitle
            ? _note.CustomTitle.Trim()
            : ExtractTitle(_note.Plain);

        // Only the normal state has meaningful restore bounds; a minimized window would store
        // coordinates that are useless for reopening.
        if (WindowState == WindowState.Normal)
        {
            _note.PosX = Left;
            _note.PosY = Top;
            _note.Width = Width;
            _note.Height = Height;
        }

        _note.AlwaysOnTop = Topmost;

        // A database error shows in the status line while _note keeps the new values, so the next
        // save writes them again.
        try
        {
            DatabaseManager.Current.UpdateNote(_note);
            StatusText.Visibility = Visibility.Collapsed;
            UpdateHeader();
            // Only tell others when something relevant has changed —
            // text changes don't matter for the overview.
            if (_note.Title != _lastNotifiedTitle || _note.Color != _lastNotifiedColor)
            {
                _lastNotifiedTitle = _note.Title;
                _lastNotifiedColor = _note.Color;
                NoteWindowManager.NotifyNoteChanged(_note.Id);
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = "Nicht gespeichert: " + ex.Message;
            StatusText.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Takes the first line that is non-empty after TitleText.Clean and shortens it to 60
    /// characters with TitleText.Shorten; if every line cleans to nothing, Shorten receives an
    /// empty string.
    /// </summary>
    private static string ExtractTitle(string plain)
    {
        var firstLine = (plain ?? string.Empty)
            .Split('\n')
            .Select(l => TitleText.Clean(l))
            .FirstOrDefault(l => l.Length > 0) ?? string.Empty;
        return TitleText.Shorten(firstLine, 60);
    }

    /// <summary>
    /// Header text, style, window title, date line and tooltip are all derived from _note and the
    /// two chip collections. "(leere Notiz)" as DisplayTitle is shown as "Neue Notiz", italics mark
    /// a title derived from the first line, and the tooltip adds the active database profile plus
    /// attachment and source counts with singular or plural wording.
    /// </summary>
    private void UpdateHeader()
    {
        // The window title in the taskbar always repeats the header text with the app suffix.
        HeaderLabel.Text = _note.DisplayTitle == "(leere Notiz)" ? "Neue Notiz" : _note.DisplayTitle;
        HeaderLabel.FontStyle = _note.HasCustomTitle ? FontStyles.Normal : FontStyles.Italic;
        Title = HeaderLabel.Text + "  –  notizi";
        HeaderDates.Text = FormatTimestamps();

        var tip = new System.Text.StringBuilder();
        tip.Append("Erstellt:  ").Append(_note.CreatedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
        tip.Append("\nGeändert:  ").Append(_note.ModifiedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
        tip.Append("\nTitel:     ").Append(_note.HasCustomTitle ? "selbst vergeben (Doppelklick zum Ändern)" : "aus der ersten Zeile (Doppelklick zum Ändern)");
        tip.Append("\nDatenbank: ").Append(DatabaseManager.ActiveProfile.Name);
        // Counts appear only when non-zero; a single attachment reads "1 Anhang", two read "2
        // Anhänge".
        if (_attachments.Count > 0)
        {
            tip.Append("\n").Append(_attachments.Count)
               .Append(_attachments.Count == 1 ? " Anhang" : " Anhänge");
        }
        if (_sources.Count > 0)
        {
            tip.Append("\n").Append(_sources.Count)
               .Append(_sources.Count == 1 ? " Quelle" : " Quellen");
        }
        HeaderBar.ToolTip = tip.ToString();
    }

    /// <summary>Creation and change date, compact so they fit the header line.</summary>
    private string FormatTimestamps()
    {
        // Both timestamps are shown in local time. Within one minute only the creation time is
        // shown; on the same day the change adds only its time, e.g. "09:15 → 14:40" after the
        // date; on different days both carry a full date.
        var created = _note.CreatedUtc.ToLocalTime();
        var modified = _note.ModifiedUtc.ToLocalTime();

        // Changes less than a minute after creation count as unchanged, so a fresh note shows a
        // single timestamp.
        if (Math.Abs((modified - created).TotalMinutes) < 1)
            return created.ToString("dd.MM.yy HH:mm");

        if (created.Date == modified.Date)
            return $"{created:dd.MM.yy HH:mm}  →  {modified:HH:mm}";

        return $"{created:dd.MM.yy HH:mm}  →  {modified:dd.MM.yy HH:mm}";
    }

    /// <summary>
    /// Saves first, then writes the open flag unless a caller has already settled it. Closing a
    /// single note clears the flag, while closing all windows during app shutdown keeps it true so
    /// the notes reopen on the next launch.
    /// </summary>
    private void NoteWindow_Closing(object? sender, CancelEventArgs e)
    {
        ClearImageSelection();
        SaveNow();
        // Archive, delete and CloseWithoutFlaggingClosed have already decided IsOpen and set
        // _skipOpenFlagUpdate.
        if (_skipOpenFlagUpdate) return;

        // When the app is shutting down, keep the IsOpen flag so the
        // notes reopen on the next launch.
        _note.IsOpen = NoteWindowManager.AppClosing;
        // Only the open flag is written here; the rest of the note went through SaveNow above.
        try
        {
            DatabaseManager.Current.SetOpen(_note.Id, _note.IsOpen);
        }
        catch
        {
            // At app shutdown, the database may already be disposed.
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Lets a caller choose the open flag: it is set on _note and saved, and the skip flag is set
    /// before Close() so the Closing handler leaves it alone.
    /// </summary>
    public void CloseWithoutFlaggingClosed(bool keepOpenFlag)
    {
        _note.IsOpen = keepOpenFlag;
        SaveNow();
        _skipOpenFlagUpdate = true;
        Close();
    }

    /// <summary>
    /// Ignores presses while the title editor is showing. A double click starts title editing; a
    /// single press drags the window, and DragMove returns only once the button is released, so the
    /// following save captures the new position.
    /// </summary>
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (TitleEditor.Visibility == Visibility.Visible) return;

        if (e.ClickCount == 2)
        {
            BeginTitleEdit();
            e.Handled = true;
            return;
        }

        // DragMove throws when the left button is no longer down; that exception is swallowed
        // here.
        try
        {
            DragMove();
        }
        catch
        {
            // Happens at the same time as releasing the mouse at the window
            // edge — not relevant.
        }
        ScheduleSave();
    }

    private void BtnNew_Click(object sender, RoutedEventArgs e)
        => NoteWindowManager.CreateNote(null, this);

    // ---- Title editing -------------------------------------------------------

    private void BeginTitleEdit()
    {
        // The text box starts with the custom title if there is one, otherwise with the derived
        // title, fully selected so typing replaces it.
        TitleEditor.Text = _note.HasCustomTitle ? _note.CustomTitle : _note.Title;
        TitleEditor.Visibility = Visibility.Visible;
        HeaderLabel.Visibility = Visibility.Collapsed;
        TitleEditor.Focus();
        TitleEditor.SelectAll();
    }

    /// <summary>
    /// Hides the text box and shows the label again; with keep, the typed text becomes the custom
    /// title. The visibility guard matters because Enter calls this method and then focuses the
    /// editor, which fires LostFocus and calls it a second time.
    /// </summary>
    private void EndTitleEdit(bool keep)
    {
        if (TitleEditor.Visibility != Visibility.Visible) return;
        TitleEditor.Visibility = Visibility.Collapsed;
        HeaderLabel.Visibility = Visibility.Visible;

        if (!keep) return;

        var typed = TitleEditor.Text.Trim();
        // Empty input clears the custom title. So does input equal to the derived title while no
        // custom title exists, so confirming the prefilled text unchanged keeps the title
        // automatic and italic.
        _note.CustomTitle = typed.Length == 0 || (!_note.HasCustomTitle && typed == _note.Title) ? null : typed;
        SaveNow();
        UpdateHeader();
    }

    /// <summary>
    /// Enter keeps and Escape discards the edit; both return focus to the editor and mark the key
    /// handled so it doesn't reach the text.
    /// </summary>
    private void TitleEditor_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            EndTitleEdit(true);
            Editor.Focus();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            EndTitleEdit(false);
            Editor.Focus();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Clicking elsewhere counts as confirming the typed title.
    /// </summary>
    private void TitleEditor_LostFocus(object sender, RoutedEventArgs e)
        => EndTitleEdit(true);

    // ---- Window controls -----------------------------------------------------

    private void BtnMinimize_Click(object sender, RoutedEventArgs e)
    {
        // Saves while still in the normal state, because SaveNow stores geometry only then.
        SaveNow();
        WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// The new Topmost value goes into _note right away; the debounced save persists it.
    /// </summary>
    private void BtnPin_Click(object sender, RoutedEventArgs e)
    {
        Topmost = !Topmost;
        _note.AlwaysOnTop = Topmost;
        UpdatePinButton();
        ScheduleSave();
    }

    /// <summary>
    /// Full opacity while pinned, dimmed to 0.6 while not, with matching icon and tooltip.
    /// </summary>
    private void UpdatePinButton()
    {
        BtnPin.Content = Topmost ? "\uE77A" : "\uE718";
        BtnPin.Opacity = Topmost ? 1.0 : 0.6;
        BtnPin.ToolTip = Topmost ? "Nicht mehr im Vordergrund halten" : "Immer im Vordergrund";
    }

    /// <summary>
    /// Builds the main menu anew on every click, so the check marks under "Darstellung" always
    /// reflect the current setting. Items cover the overview, attachments, export, font size,
    /// theme, archive, delete and the note color swatches.
    /// </summary>
    private void BtnMenu_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu();

        var overview = new MenuItem { Header = "Alle Notizen…" };
        overview.Click += (_, _) => TrayIconService.Instance?.ShowOverview();
        menu.Items.Add(overview);

        var attach = new MenuItem { Header = "Anhang einfügen…          Strg  M" };
        attach.Click += (_, _) => InsertAttachmentReference();
        menu.Items.Add(attach);

        var attachFile = new MenuItem { Header = "Datei anhängen…" };
        attachFile.Click += (_, _) => PickAndAttachFiles();
        menu.Items.Add(attachFile);

        var export = new MenuItem { Header = "Exportieren" };
        // Each export item captures its own format string, which Export maps to a file filter and
        // extension.
        foreach (var (label, format) in new[]
        {
            ("Word-Dokument (.docx)…", "docx"),
            ("Rich Text (.rtf)…", "rtf"),
            ("Nur Text (.txt)…", "txt")
        })
        {
            var item = new MenuItem { Header = label };
            item.Click += (_, _) => Export(format);
            export.Items.Add(item);
        }

        menu.Items.Add(export);
        menu.Items.Add(new Separator());

        var font = new MenuItem { Header = "Schriftgröße" };
        var fontBigger = new MenuItem { Header = "Größer          Strg  +" };
        // Steps of 2 points; SetFontSize clamps the result to 8–72.
        fontBigger.Click += (_, _) => ChangeFontSize(+2);
        var fontSmaller = new MenuItem { Header = "Kleiner          Strg  −" };
        fontSmaller.Click += (_, _) => ChangeFontSize(-2);
        var fontReset = new MenuItem { Header = "Zurücksetzen auf Standard" };
        // Resetting applies the configured editor default size to the selection or, without a
        // selection, to the whole note.
        fontReset.Click += (_, _) => SetFontSize(AppSettings.Current.EditorFontSize);
        font.Items.Add(fontBigger);
        font.Items.Add(fontSmaller);
        font.Items.Add(new Separator());
        font.Items.Add(fontReset);
        menu.Items.Add(font);

        var theme = new MenuItem { Header = "Darstellung" };
        // The theme is an app-wide setting; it is saved and every open note window re-renders, not
        // only this one.
        foreach (var (label, mode) in new (string, ThemeMode)[]
                 { ("Wie Windows", ThemeMode.System), ("Hell", ThemeMode.Light), ("Dunkel", ThemeMode.Dark) })
        {
            var item = new MenuItem
            {
                Header = label,
                IsChecked = AppSettings.Current.Theme == mode
            };
            item.Click += (_, _) =>
            {
                AppSettings.Current.Theme = mode;
                AppSettings.Current.Save();
                foreach (var w in NoteWindowManager.OpenWindows)
                    w.RefreshAppearance();
            };
            theme.Items.Add(item);
        }
        menu.Items.Add(theme);

        menu.Items.Add(new Separator());

        var archive = new MenuItem { Header = "Notiz archivieren" };
        // Confirmation depends on the ConfirmBeforeArchive setting. The note is saved before it is
        // marked archived, other windows are notified, and IsOpen plus the skip flag are set so
        // Closing does not write the open flag again.
        archive.Click += (_, _) =>
        {
            if (AppSettings.Current.ConfirmBeforeArchive &&
                MessageBox.Show("Diese Notiz archivieren?\n\nSie bleibt unter „Archiv“ erreichbar.",
                    "Archivieren", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            SaveNow();
            DatabaseManager.Current.SetArchived(_note.Id, true);
            NoteWindowManager.NotifyNoteChanged(_note.Id);
            _note.IsOpen = false;
            _skipOpenFlagUpdate = true;
            Close();
        };
        menu.Items.Add(archive);

        menu.Items.Add(new Separator());

        var del = new MenuItem { Header = "Notiz löschen" };
        del.Click += (_, _) => DeleteNote();
        menu.Items.Add(del);

        menu.Items.Add(new Separator());

        // The note color has no auto option, so the swatches are built without onAuto. A pick
        // recolors the header and saves at once; SaveNow notifies other windows because the color
        // differs from the last announced one.
        var swatch = ColorSwatches(hex =>
        {
            _note.Color = hex;
            ApplyAppearance();
            SaveNow();
            menu.IsOpen = false;
        });
        menu.Items.Add(new MenuItem { Header = swatch, StaysOpenOnClick = true });

        menu.PlacementTarget = (UIElement)sender;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Moves the note to the trash after an optional confirmation, following the same order as
    /// archiving: save, change state in the database, notify, settle the open flag, close.
    /// </summary>
    private void DeleteNote()
    {
        if (AppSettings.Current.ConfirmBeforeDelete &&
            MessageBox.Show("Diese Notiz in den Papierkorb verschieben?\n\nSie lässt sich in der Übersicht wiederherstellen.",
                "Notiz löschen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        SaveNow();
        DatabaseManager.Current.SoftDelete(_note.Id);
        NoteWindowManager.NotifyNoteChanged(_note.Id);
        _note.IsOpen = false;
        _skipOpenFlagUpdate = true;
        Close();
    }

    // ---- Export --------------------------------------------------------------

    private void Export(string format)
    {
        // Saving first also refreshes _note.Plain, which the text export writes out. Any format
        // other than "docx" or "txt" is exported as RTF.
        SaveNow();

        var (filter, ext) = format switch
        {
            "docx" => ("Word-Dokument (*.docx)|*.docx", ".docx"),
            "txt"  => ("Textdatei (*.txt)|*.txt", ".txt"),
            _      => ("Rich Text (*.rtf)|*.rtf", ".rtf")
        };

        // The suggested file name is the note title made file-system safe, or "Notiz" for a blank
        // title, plus the extension.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = filter,
            DefaultExt = ext,
            FileName = MakeSafeFileName(string.IsNullOrWhiteSpace(_note.Title)
                ? "Notiz"
                : _note.Title) + ext
        };

        // A cancelled dialog leaves the file system untouched.
        if (dialog.ShowDialog() != true) return;

        try
        {
            switch (format)
            {
                case "docx":
                    DocxWriter.Save(Editor.Document, dialog.FileName);
                    break;
                case "txt":
                    // Plain text comes from the stored copy made by the SaveNow call above, not
                    // from the editor.
                    File.WriteAllText(dialog.FileName, _note.Plain, System.Text.Encoding.UTF8);
                    break;
                default:
                    // RTF is written straight from the live document; File.Create overwrites an
                    // existing file.
                    var range = new TextRange(Editor.Document.ContentStart,
                        Editor.Document.ContentEnd);
                    using (var stream = File.Create(dialog.FileName))
                        range.Save(stream, DataFormats.Rtf);
                    break;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Export fehlgeschlagen:\n" + ex.Message, "Exportieren",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Replaces each character that is invalid in file names with '_' and then trims, e.g. "A/B: x"
    /// becomes "A_B_ x".
    /// </summary>
    private static string MakeSafeFileName(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return name.Trim();
    }

    // ---- Editor formatting ---------------------------------------------------

    private void ChangeFontSize(double delta)
    {
        // Works on the selection, or the whole note when nothing is selected. A selection with
        // mixed sizes doesn't yield a single double, so the editor's default size is the base:
        // mixed 12 and 20 with an editor size of 14 and +2 sets everything to 16.
        var range = CurrentFormattingRange();

        double baseSize = range.GetPropertyValue(TextElement.FontSizeProperty) is double current && current > 0
            ? current
            : Editor.FontSize;
        SetFontSize(baseSize + delta, range);
    }

    /// <summary>
    /// Applies a size clamped to 8–72 points (e.g. 71 + 2 becomes 72) to the given range or the
    /// current formatting range, then saves and gives focus back to the editor.
    /// </summary>
    private void SetFontSize(double size, TextRange? range = null)
    {
        range ??= CurrentFormattingRange();
        double clamped = Math.Clamp(size, 8, 72);
        range.ApplyPropertyValue(TextElement.FontSizeProperty, clamped);

        // No selection → it becomes the default size for new input — the
        // formatting code searches the empty selection back into a word,
        // which then wins.
        if (Editor.Selection.IsEmpty)
            Editor.FontSize = clamped;

        SaveNow();
        Editor.Focus();
    }

    /// <summary>
    /// Selection, or the whole note with an empty selection — otherwise the
    /// formatting code expands an empty selection into the word around it
    /// and insists on its formatting.
    /// </summary>
    private TextRange CurrentFormattingRange()
    {
        // The whole-document range stands in for an empty selection; an explicit range is built
        // from the selection's start and end.
        return Editor.Selection.IsEmpty
            ? new TextRange(Editor.Document.ContentStart, Editor.Document.ContentEnd)
            : new TextRange(Editor.Selection.Start, Editor.Selection.End);
    }

    /// <summary>
    /// Toggles strikethrough on the selection. A mixed selection doesn't read back as a
    /// TextDecorationCollection, counts as not struck, and gets strikethrough applied.
    /// </summary>
    private void BtnStrike_Click(object sender, RoutedEventArgs e)
    {
        // The decoration counts as present when any entry in the collection is a strikethrough,
        // even if other decorations are set alongside it.
        var current = Editor.Selection.GetPropertyValue(Inline.TextDecorationsProperty) as TextDecorationCollection;
        bool isApplied = current is not null && current.Any(td => td.Location == TextDecorationLocation.Strikethrough);
        Editor.Selection.ApplyPropertyValue(Inline.TextDecorationsProperty,
            isApplied ? null : TextDecorations.Strikethrough);
        ScheduleSave();
    }

    /// <summary>
    /// Picks from the text palette; the "A" tile calls ResetTextColor so the selected text follows
    /// the theme again.
    /// </summary>
    private void BtnTextColor_Click(object sender, RoutedEventArgs e)
        => ShowColorMenu((UIElement)sender, TextColors, hex =>
        {
            Editor.Selection.ApplyPropertyValue(TextElement.ForegroundProperty,
                new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)));
            ScheduleSave();
        }, ResetTextColor);

    /// <summary>
    /// Applies pure white in a dark theme or pure black in a light one, both inside the bands
    /// NormalizeAutoColors clears, so the normalization right after removes the local color and the
    /// selection inherits the theme color.
    /// </summary>
    private void ResetTextColor()
    {
        Color target = Theme.Current.IsDark ? Colors.White : Colors.Black;
        Editor.Selection.ApplyPropertyValue(TextElement.ForegroundProperty, new SolidColorBrush(target));
        NormalizeAutoColors();
        ScheduleSave();
    }

    /// <summary>
    /// Near-black and near-white text colors are cleared so the text follows
    /// the light/dark theme again — such colors come in with DOCX content or
    /// from resetting the text color. Macros keep their colors.
    /// </summary>
    private void NormalizeAutoColors()
    {
        // The walk is materialized first because ClearValue changes the document while the lazy
        // text-pointer walk would still be running.
        foreach (var element in Descendants(Editor.Document).ToList())
        {
            // Macro pills set their own foreground, which has to survive even when it falls in one
            // of the bands below.
            if (IsMacroStyled(element)) continue;

            var foreground = element.ReadLocalValue(TextElement.ForegroundProperty) as SolidColorBrush;
            if (foreground is null) continue;

            var c = foreground.Color;
            // Every channel must be in the band: #333333 (51) counts as near-black and is cleared,
            // #404040 (64) stays; #C9C9C9 (201) counts as near-white and is cleared, #C8C8C8 (200)
            // stays.
            bool nearBlack = c.R < 64 && c.G < 64 && c.B < 64;
            bool nearWhite = c.R > 200 && c.G > 200 && c.B > 200;

            if (nearBlack || nearWhite)
                element.ClearValue(TextElement.ForegroundProperty);
        }
    }

    /// <summary>
    /// Steps through every context position in the document and yields each element where its start
    /// tag appears, so elements come in document order with parents before their children.
    /// </summary>
    private static IEnumerable<TextElement> Descendants(FlowDocument doc)
    {
        // Ends at ContentEnd, or when there is no next context position.
        for (var p = doc.ContentStart; p is not null && p.CompareTo(doc.ContentEnd) < 0;
             p = p.GetNextContextPosition(LogicalDirection.Forward))
        {
            if (p.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.ElementStart
                && p.GetAdjacentElement(LogicalDirection.Forward) is TextElement element)
            {
                yield return element;
            }
        }
    }

    /// <summary>
    /// An element counts as a macro when its own (local) background brush has exactly the macro
    /// background color; MacroAt uses the same test on runs.
    /// </summary>
    private static bool IsMacroStyled(TextElement element)
    {
        return element.ReadLocalValue(TextElement.BackgroundProperty) is SolidColorBrush back
               && back.Color == ((SolidColorBrush)NoteMacros.Background).Color;
    }

    /// <summary>
    /// Rounds the window corners through DWM; a missing handle means there is nothing to change
    /// yet, and any failure is swallowed so the window still opens with square corners.
    /// </summary>
    private void ApplyRoundedCorners()
    {
        try
        {
            var handle = new WindowInteropHelper(this).Handle;
            if (handle == IntPtr.Zero) return;
            int corner = 2; // DWMWCP_ROUND
            DwmSetWindowAttribute(handle, 33, ref corner, sizeof(int));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Applies the current theme's brushes to the body, the editor, placeholder, dividers and
    /// toolbar buttons, and colors the header from the note color. Button colors are set by walking
    /// the visual tree, so only buttons that already exist there are reached, which is why
    /// ReloadAttachments runs this again after layout.
    /// </summary>
    private void ApplyAppearance()
    {
        var theme = Theme.Current;
        Root.Background = theme.Body;
        Background = theme.Body;
        Editor.Foreground = theme.Text;
        Editor.CaretBrush = theme.Text;
        // The selection color differs per theme, with a slightly higher opacity on dark
        // backgrounds.
        Editor.SelectionBrush = theme.IsDark
            ? new SolidColorBrush(Color.FromRgb(77, 163, 255))
            : new SolidColorBrush(Color.FromRgb(45, 125, 210));
        Editor.SelectionOpacity = theme.IsDark ? 0.45 : 0.35;
        Placeholder.Foreground = theme.Subtle;
        ToolBarPanel.BorderBrush = theme.Divider;
        AttachmentBar.BorderBrush = theme.Divider;

        // Walks the toolbar's visual tree because the toolbar buttons are set one by one here
        // instead of through a shared style.
        foreach (var button in FindVisualChildren<Button>(ToolBarPanel))
            button.Foreground = theme.Text;

        // Chip labels in the attachment bar follow the theme's text color.
        TextElement.SetForeground(AttachmentBar, theme.Text);

        // A stored color that ColorConverter cannot parse falls back to the first note palette
        // color.
        Color headerColor;
        try
        {
            headerColor = (Color)ColorConverter.ConvertFromString(_note.Color);
        }
        catch
        {
            headerColor = (Color)ColorConverter.ConvertFromString("#FFC700");
        }

        HeaderBar.Background = new SolidColorBrush(headerColor);
        // Header text and buttons take a brush chosen by Theme.ContrastTo for the header color, so
        // they stay readable on both light and dark note colors.
        var headerText = Theme.ContrastTo(headerColor);
        HeaderLabel.Foreground = headerText;
        HeaderDates.Foreground = headerText;

        foreach (var button in FindVisualChildren<Button>(HeaderBar))
            button.Foreground = headerText;
    }

    /// <summary>
    /// Depth-first, parent before children. After yielding a match it still descends into that
    /// match, so controls nested inside a matching element are found too.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent)
        where T : DependencyObject
    {
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match) yield return match;

            foreach (var found in FindVisualChildren<T>(child))
                yield return found;
        }
    }

    // ---- Attachments ---------------------------------------------------------

    private void ReloadAttachments()
    {
        // Reloads this note's attachments from the database into the bound collection, then
        // updates the chip bar and header. During initial loading no change notification goes out
        // and no appearance pass is queued, since Loaded applies the appearance itself.
        _attachments.Clear();
        foreach (var att in DatabaseManager.Current.GetAttachments(_note.Id))
            _attachments.Add(att);

        UpdateChipBar();
        UpdateHeader();
        // Other windows are told after the window has loaded, since the attachment count appears
        // in their views.
        if (_loaded) NoteWindowManager.NotifyNoteChanged(_note.Id);

        // ItemsControl renders on the next layout pass. ApplyAppearance must run
        // after the ItemsControl is laid out, otherwise the chips keep their old foreground.
        if (_loaded)
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(ApplyAppearance));
    }

    /// <summary>
    /// The bar under the text holds attachments and sources; it shows
    /// whenever either of them has entries.
    /// </summary>
    private void UpdateChipBar()
    {
        // One bar holds both chip lists, so it stays visible as long as either list has at least
        // one entry.
        AttachmentBar.Visibility = _attachments.Count > 0 || _sources.Count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>Sources display: where the pasted content came from.</summary>
    private void ReloadSources()
    {
        // Refills the bound source list from the database and notifies other windows once loading
        // is done.
        _sources.Clear();
        foreach (var source in DatabaseManager.Current.GetSources(_note.Id))
            _sources.Add(source);

        UpdateChipBar();
        if (_loaded) NoteWindowManager.NotifyNoteChanged(_note.Id);
    }

    /// <summary>
    /// Pasted content keeps a small reference to its origin — application
    /// and link when the source clearly provides one.
    /// </summary>
    private void OnPasting(object sender, DataObjectPastingEventArgs e)
    {
        // With tracking turned off, pasting behaves exactly as it would without this handler.
        if (!AppSettings.Current.TrackPasteSources) return;

        // Detection reads the data object synchronously while the paste is still running; only
        // storing the result waits.
        var detected = PasteSourceDetector.Detect(e.DataObject);
        if (detected is null || !detected.HasContent) return;

        // Only process once the paste is fully in place — at this point all
        // formatted content has already arrived in the note.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                if (DatabaseManager.Current.AddSource(_note.Id,
                        detected.Url, detected.Title, detected.Application))
                    ReloadSources();
            }
            catch
            {
                // A source hint must not interrupt the paste.
            }
        }), DispatcherPriority.Background);
    }

    /// <summary>
    /// Chip clicks carry the source as the sender's DataContext; context menu items fall back to
    /// the data of the element the menu was opened on.
    /// </summary>
    private static NoteSource? SourceFrom(object sender)
        => (sender as FrameworkElement)?.DataContext as NoteSource
        ?? MenuTargetOf<NoteSource>(sender);

    /// <summary>
    /// Both a click on a source chip and its "open" menu item end in OpenSource, which does nothing
    /// when the source has no OpenTarget.
    /// </summary>
    private void Source_Click(object sender, MouseButtonEventArgs e)
        => OpenSource(SourceFrom(sender));

    private void SourceOpen_Click(object sender, RoutedEventArgs e)
        => OpenSource(SourceFrom(sender));

    private void SourceCopy_Click(object sender, RoutedEventArgs e)
    {
        var source = SourceFrom(sender);
        // The URL is copied when present, otherwise the title; when both are empty nothing is
        // copied.
        var text = source?.Url ?? source?.Title;
        if (string.IsNullOrWhiteSpace(text)) return;

        try
        {
            Clipboard.SetText(text);
        }
        catch
        {
            // No clipboard access at this moment — skip silently.
        }
    }

    /// <summary>
    /// Deletes the source row by id and reloads the list; a menu click without a resolvable source
    /// does nothing.
    /// </summary>
    private void SourceDelete_Click(object sender, RoutedEventArgs e)
    {
        var source = SourceFrom(sender);
        if (source is null) return;

        DatabaseManager.Current.DeleteSource(source.Id);
        ReloadSources();
    }

    /// <summary>
    /// Hands the target to the shell, which opens it with its associated handler; a failure is
    /// shown in a message box.
    /// </summary>
    private void OpenSource(NoteSource? source)
    {
        var target = source?.OpenTarget;
        if (target is null) return;

        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show("Quelle konnte nicht geöffnet werden:\n" + ex.Message,
                "Quelle", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnTaskList_Click(object sender, RoutedEventArgs e) => ToggleTaskList();

    /// <summary>Toggles the task list entry with the given index.</summary>
    /// <returns>Whether the checkbox was found and toggled.</returns>
    public bool ToggleTask(int index)
    {
        // The index counts task paragraphs only, as NoteTasks.ToggleInDocument expects; the note
        // is saved only when a checkbox was actually toggled.
        if (!NoteTasks.ToggleInDocument(Editor.Document, index)) return false;
        SaveNow();
        return true;
    }

    /// <summary>
    /// Turns the selected paragraphs into tasks or back into plain paragraphs. The caret is
    /// recorded as a paragraph index plus an offset before anything changes, because adding or
    /// removing the prefix and wrapping in a list changes the text positions, and it is restored
    /// from those numbers afterwards.
    /// </summary>
    private void ToggleTaskList()
    {
        // ParagraphsInSelection falls back to the caret's paragraph, so this early return only
        // triggers when even that doesn't exist.
        var paragraphs = ParagraphsInSelection();
        if (paragraphs.Count == 0) return;

        // An offset of 0 is used when the caret is not inside a paragraph.
        var caret = Editor.CaretPosition;
        int caretParagraph = IndexOfParagraph(caret.Paragraph);
        int caretOffset = caret.Paragraph is not null
            ? caret.Paragraph.ContentStart.GetOffsetToPosition(caret)
            : 0;

        // As soon as one paragraph is not a task yet, all of them become tasks;
        // otherwise all of them turn back into normal paragraphs.
        bool makeTask = paragraphs.Any(p => !NoteTasks.IsTask(p));

        // Example: three selected paragraphs with two already tasks make all three tasks; if all
        // three were tasks, all three become plain.
        foreach (var paragraph in paragraphs)
        {
            NoteTasks.SetTask(paragraph, makeTask);

            // Task lines go into a list without markers — the checkbox is
            // enough on its own.
            if (makeTask && paragraph.Parent is not ListItem)
            {
                // ToggleBullets acts on the editor's current selection, not on this paragraph
                // variable; afterwards the enclosing list's marker is hidden when the paragraph
                // ended up in a ListItem.
                EditingCommands.ToggleBullets.Execute(null, Editor);

                if (paragraph.Parent is ListItem { Parent: System.Windows.Documents.List list })
                    list.MarkerStyle = TextMarkerStyle.None;
            }
        }

        // The caret should stay in its text, not after the newly set prefix.
        int shift = makeTask ? NoteTasks.OpenPrefix.Length : -NoteTasks.OpenPrefix.Length;
        // Example: with the caret 5 characters into the paragraph, making it a task restores it at
        // 5 + prefix length, so it stays in front of the same letter; RestoreCaret clamps the
        // result to the paragraph.
        RestoreCaret(caretParagraph, caretOffset + shift);

        SaveNow();
        Editor.Focus();
    }

    /// <summary>
    /// Position of the paragraph in NoteTasks.Paragraphs order, compared by reference; -1 when the
    /// paragraph is null or not found.
    /// </summary>
    private int IndexOfParagraph(Paragraph? paragraph)
    {
        if (paragraph is null) return -1;
        int index = 0;
        foreach (var p in NoteTasks.Paragraphs(Editor.Document))
        {
            if (ReferenceEquals(p, paragraph)) return index;
            index++;
        }
        return -1;
    }

    /// <summary>
    /// Counterpart to IndexOfParagraph: finds the paragraph by index and places the caret there. A
    /// negative index, or one past the last paragraph, leaves the caret where it is.
    /// </summary>
    private void RestoreCaret(int paragraphIndex, int offset)
    {
        if (paragraphIndex < 0) return;

        int index = 0;
        foreach (var paragraph in NoteTasks.Paragraphs(Editor.Document))
        {
            if (index++ != paragraphIndex) continue;

            // Clamping keeps an offset that the prefix shift pushed below 0 or beyond the
            // paragraph's end inside the paragraph.
            int length = paragraph.ContentStart.GetOffsetToPosition(paragraph.ContentEnd);
            var position = paragraph.ContentStart.GetPositionAtOffset(
                Math.Clamp(offset, 0, length));
            if (position is not null) Editor.CaretPosition = position;
            return;
        }
    }

    /// <summary>
    /// Collects every paragraph that overlaps the selection, using inclusive bounds: a paragraph
    /// whose end lies exactly at the selection start still counts.
    /// </summary>
    private List<Paragraph> ParagraphsInSelection()
    {
        var result = new List<Paragraph>();
        var selection = Editor.Selection;

        foreach (var paragraph in NoteTasks.Paragraphs(Editor.Document))
        {
            // A paragraph is skipped only if it ends before the selection starts or starts after
            // the selection ends.
            if (paragraph.ContentEnd.CompareTo(selection.Start) < 0) continue;
            if (paragraph.ContentStart.CompareTo(selection.End) > 0) continue;
            result.Add(paragraph);
        }

        // Nothing found in the selection → the paragraph at the caret counts.
        if (result.Count == 0 && Editor.CaretPosition.Paragraph is { } current)
            result.Add(current);

        return result;
    }

    private void BtnTable_Click(object sender, RoutedEventArgs e) => InsertTable();

    /// <summary>
    /// Empty paragraph at the document start and at the end, so the caret can
    /// be everywhere again — a table that reaches the document edge is a
    /// dead end that can't even receive a click.
    /// </summary>
    private void EnsureEditableEdges()
    {
        // Adds an empty paragraph before a table that is the first block and after one that is the
        // last; called after loading, after inserting a table and after every table menu action.
        var blocks = Editor.Document.Blocks;

        // Only the outermost blocks are checked; tables elsewhere already have paragraphs around
        // them.
        if (blocks.FirstBlock is Table first)
            blocks.InsertBefore(first, new Paragraph());

        if (blocks.LastBlock is Table last)
            blocks.InsertAfter(last, new Paragraph());
    }

    /// <summary>
    /// Asks for the size in a modal dialog and inserts the table after the caret's paragraph, then
    /// moves the caret into the first cell.
    /// </summary>
    private void InsertTable()
    {
        var dialog = new TableSizeWindow(this);
        // A confirmed dialog with zero rows is treated like a cancel.
        if (dialog.ShowDialog() != true || dialog.Rows == 0) return;

        var table = TableTools.Create(dialog.Rows, dialog.Columns, dialog.HeaderRow);

        // At the caret position when the caret is in a block, otherwise at
        // the end of the document.
        var paragraph = Editor.CaretPosition.Paragraph;
        // Only a paragraph directly under the FlowDocument can take the table as its next sibling;
        // a caret inside a list or table cell makes the table go to the end of the document.
        if (paragraph is { Parent: FlowDocument document })
            document.Blocks.InsertAfter(paragraph, table);
        else
            Editor.Document.Blocks.Add(table);

        // The new table may now be the last block, which would leave no place after it for the
        // caret.
        EnsureEditableEdges();

        // Caret into the first cell, to type away.
        if (table.RowGroups.FirstOrDefault()?.Rows.FirstOrDefault()?.Cells.FirstOrDefault()
            is { } firstCell)
            Editor.CaretPosition = firstCell.ContentStart;

        SaveNow();
        Editor.Focus();
    }

    /// <summary>
    /// Right click menu for row and column operations — the caret is already
    /// in the clicked cell, so every operation works on the right position.
    /// </summary>
    private void ShowTableMenu(TableTools.Position at)
    {
        // Menu for the table cell under the caret; the position `at` was located before the menu
        // opened, so every item works on that cell.
        var menu = new ContextMenu();

        // Wraps every action so that after it the document edges get paragraphs again, the note is
        // saved and the editor regains focus; deleting the first row or the whole table thus never
        // leaves the caret stuck.
        void Item(string header, Action action)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) =>
            {
                action();
                EnsureEditableEdges();
                SaveNow();
                Editor.Focus();
            };
            menu.Items.Add(item);
        }

        Item("Zeile darüber einfügen", () => TableTools.InsertRow(at, false));
        Item("Zeile darunter einfügen", () => TableTools.InsertRow(at, true));
        Item("Zeile löschen", () => TableTools.DeleteRow(at));
        menu.Items.Add(new Separator());
        Item("Spalte links einfügen", () => TableTools.InsertColumn(at, false));
        Item("Spalte rechts einfügen", () => TableTools.InsertColumn(at, true));
        Item("Spalte löschen", () => TableTools.DeleteColumn(at));
        menu.Items.Add(new Separator());
        Item("Spaltenbreite automatisch", () => TableTools.AutoWidth(at.Table));
        Item("Spalten gleich breit", () => TableTools.DistributeEvenly(at.Table));
        Item("Breite dieser Spalte…", () => AskColumnWidth(at));
        menu.Items.Add(new Separator());
        Item("Tabelle löschen", () => TableTools.DeleteTable(at));

        menu.PlacementTarget = Editor;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Asks for a width in pixels for the clicked column and applies it while the other columns
    /// keep their measured widths.
    /// </summary>
    private void AskColumnWidth(TableTools.Position at)
    {
        var current = TableTools.MeasureColumns(at.Table);
        // Prefilled with the measured width rounded to a whole pixel, or 120 when the measured
        // list has no entry for this column index.
        double value = at.CellIndex < current.Count
            ? Math.Round(current[at.CellIndex].Width) : 120;

        var input = PromptWindow.Ask(this, "Spaltenbreite",
            $"Breite der Spalte {at.CellIndex + 1} in Pixeln:", ((int)value).ToString());
        if (input is null) return;

        // Cancelling the prompt returns null and ends the method earlier; input that isn't an
        // integer, or is below 24 (e.g. "20" or "abc"), shows a hint and leaves the table
        // unchanged.
        if (!int.TryParse(input, out var pixels) || pixels < 24)
        {
            MessageBox.Show("Bitte eine Zahl ab 24 eingeben.", "Spaltenbreite",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // This column gets the new width — the others keep their measured width.
        TableTools.SetColumnWidth(at.Table, at.CellIndex, pixels,
            current.Select(m => m.Width).ToList());
    }

    // ---- Images --------------------------------------------------------------

    /// <summary>Image container under the mouse position, if any.</summary>
    private Image? ImageAt(Point position)
    {
        // Hit-tests the editor and walks up visual parents until an Image or the top of the tree
        // is reached, so a hit on any part drawn inside the image still finds it.
        var hit = VisualTreeHelper.HitTest(Editor, position)?.VisualHit;
        while (hit is not null and not Image)
            hit = VisualTreeHelper.GetParent(hit);
        return hit as Image;
    }

    /// <summary>
    /// An image click selects the image for resizing, and the press still goes on to the editor.
    /// Any other click clears the image selection, toggles a task when it lands on the checkbox, or
    /// remembers a macro pill so that the release opens it.
    /// </summary>
    private void Editor_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var image = ImageAt(e.GetPosition(Editor));
        if (image is null)
        {
            ClearImageSelection();

            // With snapping off, a click outside any text yields null and falls through to normal
            // editor handling.
            var spot = Editor.GetPositionFromPoint(e.GetPosition(Editor), false);
            if (spot is null) return;

            // A toggled checkbox consumes the press, so the caret doesn't move into the prefix.
            if (TryToggleTaskAt(spot))
            {
                e.Handled = true;
                return;
            }

            // The macro opens on release, as long as the mouse hasn't moved.
            var macro = MacroAt(spot);
            // The pill is selected right away as feedback; whether it opens is decided on release,
            // depending on how far the mouse moved.
            if (macro is not null)
            {
                _pendingMacro = macro;
                _pendingMacroPoint = e.GetPosition(this);
                Editor.Selection.Select(macro.Range.Start, macro.Range.End);
            }
            return;
        }

        SelectImage(image);
    }

    /// <summary>
    /// Outside an image, the caret first moves to the nearest text position so a table menu works
    /// on the cell that was right-clicked; outside a table the editor's normal context menu is left
    /// alone. On an image, the image's container is selected and the image menu replaces the
    /// standard one.
    /// </summary>
    private void Editor_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        var image = ImageAt(e.GetPosition(Editor));
        if (image is null)
        {
            // Snapping on: a click beside the text still puts the caret at the nearest position.
            var spot = Editor.GetPositionFromPoint(e.GetPosition(Editor), true);
            if (spot is not null) Editor.CaretPosition = spot;

            var cell = TableTools.Locate(Editor.CaretPosition);
            if (cell is not null)
            {
                ShowTableMenu(cell);
                e.Handled = true;
            }
            return;
        }

        // Selecting the InlineUIContainer makes the selection cover exactly the image.
        SelectImage(image);
        if (image.Parent is InlineUIContainer container)
            Editor.Selection.Select(container.ElementStart, container.ElementEnd);
        ShowImageMenu(image);
        e.Handled = true;
    }

    /// <summary>
    /// Puts a resize adorner on the image. Selecting the same image again is a no-op so the current
    /// adorner keeps its state, and without an adorner layer nothing is recorded as selected.
    /// </summary>
    private void SelectImage(Image image)
    {
        if (ReferenceEquals(_selectedImage, image)) return;

        ClearImageSelection();
        var layer = AdornerLayer.GetAdornerLayer(Editor);
        if (layer is null) return;

        _selectedImage = image;
        _imageAdorner = new ImageResizeAdorner(Editor, image);
        // Finishing a resize saves the new size; losing the target image clears the selection.
        _imageAdorner.ResizeCompleted += SaveNow;
        _imageAdorner.TargetLost += ClearImageSelection;
        layer.Add(_imageAdorner);
    }

    /// <summary>
    /// Asks the adorner to detach and removes it from the layer; both fields are reset even when
    /// nothing was selected.
    /// </summary>
    private void ClearImageSelection()
    {
        if (_imageAdorner is not null)
        {
            _imageAdorner.Detach();
            AdornerLayer.GetAdornerLayer(Editor)?.Remove(_imageAdorner);
        }

        _imageAdorner = null;
        _selectedImage = null;
    }

    // ---- Pasted and typed macros ---------------------------------------------

    private static readonly System.Text.RegularExpressions.Regex NumberedStart =
        new(@"^(\d{1,3})[.)]$");

    // Attachment name or date exactly where the click lands.
    private sealed record MacroSpot(Run Run, TextRange Range, INoteMacro Macro, object Value);

    /// <summary>
    /// Macro remembered on mouse down, plus the press point in window coordinates, used to tell a
    /// click from a drag.
    /// </summary>
    private MacroSpot? _pendingMacro;
    private Point _pendingMacroPoint;

    /// <summary>
    /// Opens the pill remembered on press if the pointer moved at most 3 px on each axis. An
    /// attachment pill opens the attachment; a date pill opens the calendar with the pill's date
    /// and keeps its range for replacement.
    /// </summary>
    private void Editor_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        var pending = _pendingMacro;
        _pendingMacro = null;
        if (pending is null) return;

        // Example: moving 5 px to the right between press and release counts as a drag-selection,
        // so nothing opens and the release stays with the editor.
        var moved = e.GetPosition(this) - _pendingMacroPoint;
        if (Math.Abs(moved.X) > 3 || Math.Abs(moved.Y) > 3) return;

        if (ReferenceEquals(pending.Macro, NoteMacros.Attachment))
        {
            OpenAttachmentByName(pending.Value as string);
        }
        else
        {
            _macroRange = pending.Range;
            // A date pill whose value is not a DateTime opens the calendar on today.
            OpenDatePicker(pending.Value is DateTime d ? d : DateTime.Today);
        }
        e.Handled = true;
    }

    /// <summary>Macros are plain styled text, the pointer shows what's under it.</summary>
    private void Editor_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        // Shows the hand pointer over task boxes and macro pills; null resets the editor to its
        // default cursor.
        var position = Editor.GetPositionFromPoint(e.GetPosition(Editor), false);
        Cursor cursor = position is not null && (IsOnTaskBox(position) || IsOnMacro(position))
            ? Cursors.Hand
            : null!;
        // The cursor is only assigned when it changes, not on every mouse move.
        if (!Equals(Editor.Cursor, cursor)) Editor.Cursor = cursor;
    }

    /// <summary>
    /// The checkbox is two placeholders at the start of the paragraph — a
    /// click on them toggles it, a click anywhere else keeps placing the
    /// caret undisturbed.
    /// </summary>
    private static bool IsOnTaskBox(TextPointer spot)
    {
        // A point counts as on the box when it lies within the prefix length from the paragraph
        // start, the same rule TryToggleTaskAt uses for the click itself.
        var paragraph = spot.Paragraph;
        if (!NoteTasks.IsTask(paragraph)) return false;
        // A click only counts exactly on the box — the hand pointer shows
        // that before the click happens.
        return paragraph.ContentStart.GetOffsetToPosition(spot)
               <= NoteTasks.OpenPrefix.Length; // the Run's start tag counts as one symbol
    }

    private static bool IsOnMacro(TextPointer? spot) => MacroAt(spot) is not null;

    /// <summary>
    /// Converts the clicked task paragraph into its index among task paragraphs only, because
    /// ToggleInDocument counts tasks, not all paragraphs. Example: plain, task, plain, task
    /// (clicked) gives index 1.
    /// </summary>
    private bool TryToggleTaskAt(TextPointer spot)
    {
        var paragraph = spot.Paragraph;
        if (!NoteTasks.IsTask(paragraph)) return false;

        // A click past the prefix lands in the task's text and is left to normal caret placement.
        if (paragraph.ContentStart.GetOffsetToPosition(spot) > NoteTasks.OpenPrefix.Length)
            return false;

        var document = Editor.Document;
        int index = 0;
        foreach (var p in NoteTasks.Paragraphs(document))
        {
            if (NoteTasks.IsTask(p))
            {
                if (ReferenceEquals(p, paragraph)) break;
                index++;
            }
        }

        // The save happens only after a successful toggle; otherwise the click goes on to the
        // editor.
        if (!NoteTasks.ToggleInDocument(document, index)) return false;
        SaveNow();
        return true;
    }

    /// <summary>
    /// "//" anywhere in the text opens the calendar overlay. Macros are
    /// ordinary styled text, there can be any number of them in a note.
    /// </summary>
    private void Editor_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Only a second "/" typed right after a "/" in the same run triggers the calendar; any
        // other input passes through unchanged.
        if (e.Text != "/") return;

        var caret = Editor.CaretPosition;
        // GetTextInRun(Backward) is the run's text before the caret, so a "/" that stands at the
        // end of a different run doesn't count.
        if (!caret.GetTextInRun(LogicalDirection.Backward).EndsWith("/")) return;

        // The "/" marks the macro, it doesn't belong into the text.
        var before = caret.GetPositionAtOffset(-1, LogicalDirection.Backward);
        if (before is not null) new TextRange(before, caret).Text = string.Empty;

        // The second "/" is swallowed as well, so the text ends up with no slash at all. Example:
        // "siehe /" followed by "/" leaves "siehe " and opens the calendar at the caret.
        e.Handled = true;
        _macroRange = null;
        OpenDatePicker(DateTime.Today);
    }

    /// <summary>
    /// Only unmodified keys are handled: Space may start a list or task, Enter may continue a task;
    /// every other key goes to the editor untouched.
    /// </summary>
    private void Editor_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Shift+Space or Ctrl+Enter therefore never start lists or continue tasks.
        if (Keyboard.Modifiers != ModifierKeys.None) return;

        if (e.Key == Key.Space)
        {
            if (TryAutoList()) e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter && TryContinueTask()) e.Handled = true;
    }

    /// <summary>
    /// Enter in an empty task paragraph turns the checkbox back into a normal
    /// line; in a filled one a new task opens right below and the caret jumps
    /// past the box.
    /// </summary>
    private bool TryContinueTask()
    {
        // Runs only inside task paragraphs; a false return lets Enter split the paragraph as
        // usual.
        var paragraph = Editor.CaretPosition.Paragraph;
        if (!NoteTasks.IsTask(paragraph)) return false;

        // The task text without leading whitespace and without the checkbox prefix; a paragraph
        // that holds only the prefix gives an empty string.
        string text = new TextRange(paragraph.ContentStart, paragraph.ContentEnd).Text.TrimStart(' ', '\t');
        string content = text.Length > NoteTasks.OpenPrefix.Length
            ? text[NoteTasks.OpenPrefix.Length..].Trim()
            : string.Empty;

        // Enter in an empty task turns the checkbox off and is consumed, so no extra empty line
        // appears.
        if (content.Length == 0)
        {
            NoteTasks.SetTask(paragraph, false);
            SaveNow();
            return true;
        }

        // The split is done by the editor command, and the caret ends in the new paragraph, which
        // is then turned into a task.
        EditingCommands.EnterParagraphBreak.Execute(null, Editor);

        // The caret lands after the prefix; the extra 1 skips the run's start tag, as the inline
        // note says.
        var created = Editor.CaretPosition.Paragraph;
        if (created is not null)
        {
            NoteTasks.SetTask(created, true);
            var position = created.ContentStart.GetPositionAtOffset(NoteTasks.OpenPrefix.Length + 1); // + the Run's start tag
            if (position is not null) Editor.CaretPosition = position;
        }

        SaveNow();
        return true;
    }

    /// <summary>
    /// Markdown-style shortcuts: "- ", "* " or "+ " starts a bulleted list,
    /// "1. " starts a numbered one and "[] " a checkbox. Anywhere else the
    /// space behaves completely normal.
    /// </summary>
    private bool TryAutoList()
    {
        // Handles the markers only in top-level paragraphs that are not yet tasks. Returning true
        // marks the space key as handled, so the space itself is not inserted.
        var caret = Editor.CaretPosition;
        var paragraph = caret.Paragraph;
        if (paragraph is null) return false;

        // Deeper list levels already have their own routine.
        if (paragraph.Parent is ListItem) return false;

        // In a paragraph that is already a task, a typed "[]" stays ordinary text.
        if (NoteTasks.IsTask(paragraph)) return false;

        // Text from paragraph start to caret, leading whitespace trimmed; a marker followed by
        // more text before the caret is not recognized.
        string typed = new TextRange(paragraph.ContentStart, caret).Text.TrimStart();
        // Anything longer than four characters is rejected early: "12." (3) and "[ ]" (3) pass
        // this check, "1000." (5) does not.
        if (typed.Length is 0 or > 4) return false;

        bool bullet = typed is "-" or "*" or "+";
        bool task = typed is "[]" or "[ ]" or "[x]" or "[X]";
        // NumberedStart accepts one to three digits followed by "." or ")" as the whole text:
        // "12." and "3)" match, "1234." and "a." do not.
        var numbered = NumberedStart.Match(typed);
        if (!bullet && !task && !numbered.Success) return false;

        // Remove the typed marker, the formatting replaces it.
        new TextRange(paragraph.ContentStart, caret).Text = string.Empty;

        if (task)
        {
            NoteTasks.SetTask(paragraph, true);
            var position = paragraph.ContentStart.GetPositionAtOffset(NoteTasks.OpenPrefix.Length + 1); // + the Run's start tag
            if (position is not null) Editor.CaretPosition = position;
        }
        else if (bullet)
        {
            EditingCommands.ToggleBullets.Execute(null, Editor);
        }
        else
        {
            // Numbering starts at 1 by default, so StartIndex is set only for larger numbers; "0."
            // or "1." give a list starting at 1.
            EditingCommands.ToggleNumbering.Execute(null, Editor);

            // "3." keeps its number instead of counting from one.
            if (Editor.CaretPosition.Paragraph?.Parent is ListItem { Parent: System.Windows.Documents.List list }
                && int.TryParse(numbered.Groups[1].Value, out var start) && start > 1)
            {
                list.StartIndex = start;
            }
        }

        SaveNow();
        return true;
    }

    /// <summary>Attachment indicator or date, as Run of the note's editor.</summary>
    private static MacroSpot? MacroAt(TextPointer? spot)
    {
        // Only a position inside a Run can be a macro; positions between elements or in other
        // inline types return null.
        if (spot?.Parent is not Run run) return null;

        // Only styled pills are macros — ordinary text with the same wording is not.
        if (run.ReadLocalValue(TextElement.BackgroundProperty) is not SolidColorBrush back
            || back.Color != ((SolidColorBrush)NoteMacros.Background).Color)
            return null;

        // The whole run is the pill; its padding is removed before the text is interpreted.
        var range = new TextRange(run.ContentStart, run.ContentEnd);
        // A pill whose text is empty once unpadded is not a macro.
        string inner = NoteMacros.Unpad(range.Text);
        if (inner.Length == 0) return null;

        // The date pattern must cover the entire inner text; a partial match makes the pill an
        // attachment pill whose file name is the whole text.
        var dateMatch = NoteMacros.Date.Pattern.Match(inner);
        if (dateMatch.Success && dateMatch.Length == inner.Length)
            return new MacroSpot(run, range, NoteMacros.Date, NoteMacros.Date.Read(dateMatch));

        // Every other styled pill is an attachment indicator, even if the
        // attachment it names has meanwhile been removed from the note.
        return new MacroSpot(run, range, NoteMacros.Attachment, inner);
    }

    /// <summary>
    /// The calendar opens where the caret is — it stays loose as a popup, the
    /// editor keeps receiving input and arrow keys.
    /// </summary>
    private void OpenDatePicker(DateTime preset)
    {
        // Positions the calendar popup just below the caret, 4 px lower, using screen coordinates
        // from the caret's character rectangle. Opening and focusing are deferred at Input
        // priority so the key event that triggered the picker has finished first.
        _pickerPreset = preset;

        // Right under the caret, not under the arrow pointer.
        var rect = Editor.CaretPosition.GetCharacterRect(LogicalDirection.Forward);
        // The rectangle is taken at the caret's forward side and converted from editor to screen
        // coordinates.
        var origin = Editor.PointToScreen(new Point(rect.Left, rect.Bottom));
        DatePopup.HorizontalOffset = origin.X;
        DatePopup.VerticalOffset = origin.Y + 4;

        // The calendar is filled and opened in the deferred callback, and focus is requested in a
        // second, later callback once the popup is open.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            DateCalendar.DisplayDate = _pickerPreset;
            DateCalendar.SelectedDate = _pickerPreset;
            DatePopup.IsOpen = true;
            // Once open the calendar gets real focus — it receives the arrow
            // keys and the keyboard navigation.
            Dispatcher.BeginInvoke(new Action(() => DateCalendar.Focus()),
                DispatcherPriority.Input);
        }), DispatcherPriority.Input);
    }

    /// <summary>
    /// Closing without a date also drops the pending range, so the clicked pill stays as it was.
    /// </summary>
    private void CloseDatePicker()
    {
        DatePopup.IsOpen = false;
        _macroRange = null;
    }

    /// <summary>
    /// Walks up the visual parents from the clicked element; only a CalendarDayButton carrying a
    /// DateTime commits, so clicks on the month header or navigation arrows keep their normal
    /// behavior.
    /// </summary>
    private void DateCalendar_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Reading the day off the clicked visual by hand — a DayButton's click goes missing
        // when the calendar was focused later through a key.
        var hit = e.OriginalSource as DependencyObject;
        while (hit is not null and not CalendarDayButton)
            hit = VisualTreeHelper.GetParent(hit);

        if (hit is not CalendarDayButton { DataContext: DateTime date }) return;
        e.Handled = true;
        Commit(date);
    }

    /// <summary>
    /// Enter takes the selected date, or the displayed month's date when nothing is selected;
    /// Escape closes without a change and gives focus back to the editor.
    /// </summary>
    private void DateCalendar_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            Commit(DateCalendar.SelectedDate ?? DateCalendar.DisplayDate);
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            CloseDatePicker();
            Editor.Focus();
        }
    }

    /// <summary>
    /// Reads the pending range before clearing it, closes the popup and inserts the date, replacing
    /// the clicked pill when there was one.
    /// </summary>
    private void Commit(DateTime date)
    {
        var replaced = _macroRange;
        DatePopup.IsOpen = false;
        _macroRange = null;
        InsertDateMacro(date, replaced);
    }

    /// <summary>
    /// Turns the text range into a macro; without a range the macro is
    /// inserted at the given position (or the caret), followed by an
    /// unstyled space so subsequent typing is not styled.
    /// </summary>
    private void InsertMacro(string text, TextRange? replace, TextPointer? at = null)
    {
        // Without a range to replace, an empty range at `at`, or at the caret when `at` is null,
        // is where the macro text goes.
        var range = replace ?? new TextRange(at ?? Editor.CaretPosition, at ?? Editor.CaretPosition);

        // Setting Text replaces the range's content with the padded macro text; the formatting
        // calls then style exactly that text.
        range.Text = NoteMacros.Pad(text);
        // Explicit swatch colors — no resource, they must not react to themes.
        range.ApplyPropertyValue(TextElement.BackgroundProperty, NoteMacros.Background);
        range.ApplyPropertyValue(TextElement.ForegroundProperty, NoteMacros.Foreground);
        range.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Normal);

        // New typing outside the macro, not styled as part of the date.
        var caret = range.End;
        // Only a new insertion gets the trailing space; when a pill is replaced, the text after it
        // is left as it was and the caret goes to the pill's end.
        if (replace is null)
        {
            // The space explicitly drops the pill background and takes the theme text color, so
            // characters typed after it don't continue the pill style.
            var after = new TextRange(range.End, range.End) { Text = " " };
            after.ApplyPropertyValue(TextElement.BackgroundProperty, null);
            after.ApplyPropertyValue(TextElement.ForegroundProperty, Theme.Current.Text);
            after.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Normal);
            caret = after.End;
        }
        // Caret and selection collapse to the same point, so the next keystroke doesn't overwrite
        // the pill.
        Editor.CaretPosition = caret;
        Editor.Selection.Select(caret, caret);

        SaveNow();
        Editor.Focus();
    }

    /// <summary>
    /// Writes the date in the macro format and inserts or replaces the pill.
    /// </summary>
    private void InsertDateMacro(DateTime date, TextRange? replace)
    {
        InsertMacro(NoteMacros.Date.Write(date), replace);
        _macroRange = null;
    }

    /// <summary>
    /// Inserts the bitmap at the caret, no wider than the editor minus 12 px (at least 160 px),
    /// keeping the aspect ratio. Example: a 2000×1000 image in a 512 px editor becomes 500×250,
    /// while a 100×50 image keeps its size; Math.Max(1, …) keeps a zero-width bitmap from dividing
    /// by zero.
    /// </summary>
    public void InsertImage(BitmapSource bitmap)
    {
        double maxWidth = Math.Max(160, Editor.ActualWidth - 12);
        double width = Math.Min(bitmap.PixelWidth, maxWidth);
        double height = width * bitmap.PixelHeight / Math.Max(1, bitmap.PixelWidth);

        var image = new Image
        {
            Source = bitmap,
            Width = width,
            Height = height,
            Stretch = Stretch.Uniform
        };

        // This constructor places the container at the caret; moving the caret past it keeps
        // further typing behind the image.
        var container = new InlineUIContainer(image, Editor.CaretPosition);
        Editor.CaretPosition = container.ElementEnd;

        SaveNow();
        FocusEditor();
    }

    /// <summary>
    /// Builds the image menu: scaling presets, fit to width, custom width, OCR, save, copy and
    /// remove.
    /// </summary>
    private void ShowImageMenu(Image image)
    {
        // The source is null when the image doesn't hold a BitmapSource; the size, save and copy
        // items then do nothing, and OCR isn't offered.
        var source = image.Source as BitmapSource;

        var menu = new ContextMenu();

        var size = new MenuItem { Header = "Größe" };
        // Percentages refer to the bitmap's pixel size, not to the current display size.
        foreach (int percent in new[] { 25, 50, 75, 100 })
        {
            var item = new MenuItem { Header = $"{percent} % der Originalgröße" };
            item.Click += (_, _) => ScaleImage(image, source, percent / 100.0);
            size.Items.Add(item);
        }
        size.Items.Add(new Separator());

        // Fit width uses the editor width minus 12 px, but at least 60 px, with height from the
        // pixel aspect ratio.
        var toWidth = new MenuItem { Header = "An Notizbreite anpassen" };
        toWidth.Click += (_, _) =>
        {
            if (source is null) return;
            double width = Math.Max(60, Editor.ActualWidth - 12);
            ApplySize(image, width, width * source.PixelHeight / Math.Max(1, source.PixelWidth));
        };
        size.Items.Add(toWidth);

        var custom = new MenuItem { Header = "Breite eingeben…" };
        custom.Click += (_, _) => AskForWidth(image, source);
        size.Items.Add(custom);

        menu.Items.Add(size);
        menu.Items.Add(new Separator());

        // OCR is offered only when OcrService reports it as available.
        if (OcrService.IsAvailable && source is not null)
        {
            var ocr = new MenuItem { Header = "Text erkennen (OCR)…" };
            ocr.Click += (_, _) => RunOcr(source);
            menu.Items.Add(ocr);
        }

        var save = new MenuItem { Header = "Bild speichern unter…" };
        save.Click += (_, _) => SaveImage(source);
        menu.Items.Add(save);

        var copy = new MenuItem { Header = "Bild kopieren" };
        copy.Click += (_, _) =>
        {
            if (source is null) return;
            try
            {
                Clipboard.SetImage(source);
            }
            catch
            {
                // No clipboard access at this moment.
            }
        };
        menu.Items.Add(copy);

        menu.Items.Add(new Separator());
        var remove = new MenuItem { Header = "Bild entfernen" };
        remove.Click += (_, _) => RemoveImage(image);
        menu.Items.Add(remove);

        menu.PlacementTarget = Editor;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Deletes the image by emptying its container's range. The adorner is cleared first because
    /// its image is about to leave the document.
    /// </summary>
    private void RemoveImage(Image image)
    {
        ClearImageSelection();

        if (image.Parent is InlineUIContainer container)
        {
            new TextRange(container.ElementStart, container.ElementEnd).Text = string.Empty;
        }

        SaveNow();
        Editor.Focus();
    }

    /// <summary>
    /// The factor multiplies the bitmap's pixel size: 0.5 on a 800×600 image gives 400×300.
    /// </summary>
    private void ScaleImage(Image image, BitmapSource? source, double factor)
    {
        if (source is null) return;
        ApplySize(image, source.PixelWidth * factor, source.PixelHeight * factor);
    }

    /// <summary>
    /// Each side is raised to at least 40 px on its own: 25 % of a 120×80 image gives 30×20 and
    /// becomes 40×40.
    /// </summary>
    private void ApplySize(Image image, double width, double height)
    {
        image.Width = Math.Max(40, width);
        image.Height = Math.Max(40, height);
        SaveNow();
    }

    /// <summary>
    /// Prefills the prompt with the explicit Width, or with the rendered width when no explicit
    /// width is set; accepts integers from 40 up. Height follows the bitmap's pixel ratio, or the
    /// rendered ratio when there is no bitmap source.
    /// </summary>
    private void AskForWidth(Image image, BitmapSource? source)
    {
        var currentWidth = (int)Math.Round(image.Width > 0 ? image.Width : image.ActualWidth);
        var input = PromptWindow.Ask(this, "Bildbreite",
            $"Breite in Pixeln (Original: {source?.PixelWidth ?? 0} px):", currentWidth.ToString());
        if (input is null) return;

        if (!int.TryParse(input, out var width) || width < 40)
        {
            MessageBox.Show("Bitte eine Zahl ab 40 eingeben.", "Bildbreite",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Example: a 1600×900 source and an input of 400 give 400 × 900/1600 = 225 px height.
        double aspect = source is not null && source.PixelWidth > 0
            ? (double)source.PixelHeight / source.PixelWidth
            : image.ActualHeight / Math.Max(1, image.ActualWidth);

        ApplySize(image, width, width * aspect);
    }

    /// <summary>
    /// Writes the bitmap as PNG; the suggested name carries the current local time down to the
    /// second.
    /// </summary>
    private void SaveImage(BitmapSource? source)
    {
        if (source is null) return;

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "PNG-Bild (*.png)|*.png",
            FileName = "Bild_" + DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + ".png"
        };

        if (dialog.ShowDialog() != true) return;

        File.WriteAllBytes(dialog.FileName, ScreenCapture.ToPngBytes(source));
    }

    /// <summary>
    /// Recognized text goes to the end of the note — nothing is written
    /// without being reviewed first.
    /// </summary>
    private void RunOcr(BitmapSource source)
    {
        // The recognized text is shown in a modal dialog first; only accepted, non-blank text is
        // inserted.
        var dialog = new OcrResultWindow(source, this);
        if (dialog.ShowDialog() != true) return;
        if (string.IsNullOrWhiteSpace(dialog.AcceptedText)) return;

        // The text goes to the end of the document on a new line; InsertText only schedules a
        // save, so the note is saved at once afterwards.
        Editor.CaretPosition = Editor.Document.ContentEnd;
        InsertText(Environment.NewLine + dialog.AcceptedText);
        SaveNow();
    }

    private void BtnAttach_Click(object sender, RoutedEventArgs e) => PickAndAttachFiles();

    /// <summary>
    /// Several files can be chosen; they all go through AttachFiles.
    /// </summary>
    private void PickAndAttachFiles()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Dateien anhängen",
            Multiselect = true
        };

        if (dialog.ShowDialog() != true) return;
        AttachFiles(dialog.FileNames);
    }

    /// <summary>
    /// The new attachments come back, so the caller can turn them into
    /// inserted references right away.
    /// </summary>
    private List<Attachment> AttachFiles(string[] paths)
    {
        // The warning threshold is converted from megabytes to bytes as a long: 25 becomes
        // 26,214,400. Each path is handled on its own: folders are refused with a message, missing
        // paths are skipped silently, large files need confirmation and a failure is reported for
        // that file only. The list reloads once at the end.
        long warnBytes = AppSettings.Current.AttachmentWarnMegabytes * 1024L * 1024L;
        var added = new List<Attachment>();

        foreach (var path in paths)
        {
            try
            {
                // Directories are checked first, since File.Exists returns false for them and they
                // would otherwise be skipped without a message.
                if (Directory.Exists(path))
                {
                    MessageBox.Show("Ordner können nicht angehängt werden:\n" + path,
                        "Anhang", MessageBoxButton.OK, MessageBoxImage.Information);
                    continue;
                }

                if (!File.Exists(path)) continue;
                var file = new FileInfo(path);

                // The size in the prompt uses integer division, so a 26.5 MB file reads "26 MB".
                if (file.Length > warnBytes &&
                    MessageBox.Show($"„{file.Name}“ ist {file.Length / 1024 / 1024} MB groß.\n\n" +
                                    "Große Anhänge lassen die Datenbankdatei stark wachsen. Trotzdem anhängen?",
                        "Großer Anhang", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    continue;

                // A null result from AddAttachment is simply not counted among the new
                // attachments.
                var saved = DatabaseManager.Current.AddAttachment(_note.Id, path);
                if (saved is not null) added.Add(saved);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"„{Path.GetFileName(path)}“ konnte nicht angehängt werden:\n" + ex.Message,
                    "Anhang", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Reloading happens even when nothing was added, which refreshes header and chips once for
        // the whole batch.
        ReloadAttachments();
        return added;
    }

    /// <summary>
    /// Chip clicks carry the attachment as the sender's DataContext; menu handlers fall back to
    /// MenuTarget when that is missing.
    /// </summary>
    private static Attachment? AttachmentFrom(object sender)
        => (sender as FrameworkElement)?.DataContext as Attachment;

    private void Attachment_Click(object sender, MouseButtonEventArgs e)
    {
        // While a drag started from a chip is running, the click does not open the attachment.
        if (_dragging) return;
        OpenAttachment(AttachmentFrom(sender));
    }

    private void AttachmentOpen_Click(object sender, RoutedEventArgs e)
        => OpenAttachment(AttachmentFrom(sender) ?? MenuTarget(sender));

    /// <summary>
    /// Reads the stored bytes as a bitmap and runs OCR on it; attachments that can't be decoded as
    /// an image end in an error message.
    /// </summary>
    private void AttachmentOcr_Click(object sender, RoutedEventArgs e)
    {
        var attachment = AttachmentFrom(sender) ?? MenuTarget(sender);
        if (attachment is null) return;

        // Without an installed recognizer the user gets a hint and no bytes are read.
        if (!OcrService.IsAvailable)
        {
            MessageBox.Show("Auf diesem System ist kein OCR-Sprachpaket installiert.",
                "Texterkennung", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // OnLoad caching reads the whole stream during EndInit, so the bitmap stays usable
            // after the stream is disposed at the end of the block, and Freeze makes it read-only.
            var data = DatabaseManager.Current.GetAttachmentData(attachment.Id);
            using var stream = new MemoryStream(data);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();

            RunOcr(bitmap);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Der Anhang konnte nicht als Bild gelesen werden:\n" + ex.Message,
                "Texterkennung", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Writes the stored bytes under a name chosen in the dialog, prefilled with the attachment's
    /// file name.
    /// </summary>
    private void AttachmentSaveAs_Click(object sender, RoutedEventArgs e)
    {
        var attachment = AttachmentFrom(sender) ?? MenuTarget(sender);
        if (attachment is null) return;

        var dialog = new Microsoft.Win32.SaveFileDialog { FileName = attachment.FileName };
        if (dialog.ShowDialog() != true) return;

        File.WriteAllBytes(dialog.FileName,
            DatabaseManager.Current.GetAttachmentData(attachment.Id));
    }

    /// <summary>
    /// Finds the text references before asking, so the confirmation can say how many will go. After
    /// confirmation the pills are removed and the note saved, then the attachment row is deleted
    /// and the chips reload.
    /// </summary>
    private void AttachmentDelete_Click(object sender, RoutedEventArgs e)
    {
        var attachment = AttachmentFrom(sender) ?? MenuTarget(sender);
        if (attachment is null) return;

        // Macros referencing the attachment are taken out along with it — a
        // reference to a missing attachment is dead weight in the text.
        var macros = FindMacroRuns(attachment.FileName);

        // One reference and several references get different wording, with the count stated in the
        // second case.
        string text = $"Anhang „{attachment.FileName}“ endgültig entfernen?";
        if (macros.Count > 0)
            text += macros.Count == 1
                ? "\n\nEr wird im Text an einer Stelle verwendet. Der Verweis wird mit entfernt."
                : $"\n\nEr wird im Text an {macros.Count} Stellen verwendet. Die Verweise werden mit entfernt.";

        if (MessageBox.Show(this, text, "Anhang entfernen",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // Without references the text stays untouched and no extra save happens.
        if (macros.Count > 0)
        {
            foreach (var run in macros)
            {
                // One space after, if present — otherwise the text sticks together.
                var end = run.ContentEnd;
                // Example: a pill followed by " weiter" loses the pill and that one space, so the
                // text after it closes up cleanly.
                var next = end.GetNextInsertionPosition(LogicalDirection.Forward);
                if (next is not null && new TextRange(end, next).Text == " ") end = next;
                new TextRange(run.ContentStart, end).Text = string.Empty;
            }
            SaveNow();
        }

        // The database row goes only after the text has been saved without its references.
        DatabaseManager.Current.DeleteAttachment(attachment.Id);
        ReloadAttachments();
    }

    // ---- Attachment via drag & drop ------------------------------------------

    private bool _dragging;

    /// <summary>
    /// Starts a drag from a chip while the left button is pressed, carrying only the attachment id
    /// under the app's own format. DoDragDrop returns when the drag ends, and _dragging is reset in
    /// finally even when the drag fails.
    /// </summary>
    private void Attachment_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed) return;
        if (sender is not FrameworkElement element || element.DataContext is not Attachment att) return;

        // The id is stored as a long; Editor_PreviewDrop reads it back with the same type.
        var data = new DataObject(AttachmentDragFormat, att.Id);
        _dragging = true;
        try
        {
            DragDrop.DoDragDrop(element, data, DragDropEffects.Copy);
        }
        finally
        {
            _dragging = false;
        }
    }

    /// <summary>
    /// Private data format shared by the drag source and the editor's drop handler; other
    /// applications ignore it.
    /// </summary>
    private const string AttachmentDragFormat = "notizi/attachment-id";

    // ---- Macros ---------------------------------------------------------------

    /// <summary>
    /// Lets the user pick an existing attachment or new files to attach;
    /// each one is inserted as a macro.
    /// </summary>
    private void InsertAttachmentReference()
    {
        // The list can change while the dialog is open (attaching new
        // files, removing a chip) — the insertion point stays wherever the
        // caret was before anything else could have happened.
        var insertAt = Editor.CaretPosition;

        // The picker gets the live attachment list and either returns files to attach or one
        // existing attachment. New files are attached first and only those that succeeded become
        // pills; the insertion point is the caret position taken before the dialog opened.
        var picker = new AttachmentPickerWindow(this, _attachments);
        if (picker.ShowDialog() != true) return;

        // Newly picked files take precedence; when files were chosen, any chosen existing
        // attachment is ignored.
        if (picker.FilesToAttach is { Length: > 0 } files)
        {
            var added = AttachFiles(files);
            if (added.Count > 0)
                InsertAttachmentMacros(added, insertAt);
            return;
        }

        if (picker.Chosen is not null)
            InsertAttachmentMacros(new List<Attachment> { picker.Chosen }, insertAt);
    }

    /// <summary>Every macro run of this attachment in the text.</summary>
    private List<Run> FindMacroRuns(string fileName)
    {
        // Scans the runs directly inside each paragraph listed by NoteTasks.Paragraphs and
        // collects every attachment pill naming this file, comparing names case-insensitively.
        var result = new List<Run>();

        // The inline list is copied first, so the runs collected here can later be removed from
        // the paragraphs.
        foreach (var paragraph in NoteTasks.Paragraphs(Editor.Document))
        foreach (var inline in paragraph.Inlines.ToList())
        {
            if (inline is not Run run) continue;

            // Offset 1 moves the pointer into the run's text, so the pointer's parent is the run
            // itself and MacroAt can examine it.
            var spot = MacroAt(run.ContentStart.GetPositionAtOffset(1) ?? run.ContentStart);
            if (ReferenceEquals(spot?.Macro, NoteMacros.Attachment)
                && string.Equals(spot.Value as string, fileName, StringComparison.OrdinalIgnoreCase))
                result.Add(run);
        }

        return result;
    }

    /// <summary>
    /// Attachment variant of MenuTargetOf, used by the attachment menu handlers.
    /// </summary>
    private static Attachment? MenuTarget(object sender)
        => MenuTargetOf<Attachment>(sender);

    /// <summary>Data item of the context menu invocation, if this was issued from there.</summary>
    private static T? MenuTargetOf<T>(object sender) where T : class
    {
        // Matches only a MenuItem sitting directly in a ContextMenu whose placement target is a
        // FrameworkElement, and returns that element's DataContext if it has the requested type.
        return sender is MenuItem { Parent: ContextMenu { PlacementTarget: FrameworkElement fe } }
            ? fe.DataContext as T
            : null;
    }

    /// <summary>Opens the current attachment with the given name — fresh, not stale.</summary>
    private void OpenAttachmentByName(string? fileName)
    {
        // Looks the name up in the current attachment list, so a pill whose attachment has been
        // removed gives a hint instead of an error; with duplicate names the first match opens.
        if (string.IsNullOrWhiteSpace(fileName)) return;

        var attachment = _attachments.FirstOrDefault(a =>
            string.Equals(a.FileName, fileName, StringComparison.OrdinalIgnoreCase));

        if (attachment is null)
        {
            MessageBox.Show(this, "Zu „" + fileName + "“ gibt es in dieser Notiz keinen Anhang mehr.\n\n" +
                                  "Vermutlich wurde er entfernt. Der Verweis im Text kann gelöscht werden.",
                "Anhang", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        OpenAttachment(attachment);
    }

    /// <summary>
    /// Writes the stored bytes to a temp subfolder and opens the file through the shell. The id
    /// prefix keeps attachments with the same file name apart, and each open rewrites the file.
    /// </summary>
    private void OpenAttachment(Attachment? att)
    {
        if (att is null) return;

        try
        {
            var dir = Path.Combine(Path.GetTempPath(), "notiziAttachments");
            Directory.CreateDirectory(dir);
            // Example: attachment 42 named "Bericht?.pdf" becomes "42_Bericht_.pdf".
            var path = Path.Combine(dir, att.Id + "_" + MakeSafeFileName(att.FileName));
            File.WriteAllBytes(path, DatabaseManager.Current.GetAttachmentData(att.Id));

            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show("Anhang konnte nicht geöffnet werden:\n" + ex.Message,
                "Anhang", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ---- Drag & drop ---------------------------------------------------------

    private void NoteWindow_DragEnter(object sender, System.Windows.DragEventArgs e)
    {
        // The overlay appears only for file drags; internal chip drags show just the drop caret
        // inside the editor.
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
            DropOverlay.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Marking the event handled lets the window itself accept files; any other data is refused.
    /// </summary>
    private void NoteWindow_DragOver(object sender, System.Windows.DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Takes over from the editor's own drag handling for files and chip drags, hides the window
    /// overlay and shows the drop caret instead; other data keeps the editor's normal behavior.
    /// </summary>
    private void Editor_PreviewDragOver(object sender, System.Windows.DragEventArgs e)
    {
        bool isFileDrop = e.Data.GetDataPresent(DataFormats.FileDrop);
        bool isAttachment = e.Data.GetDataPresent(AttachmentDragFormat);
        if (!isFileDrop && !isAttachment) return;

        DropOverlay.Visibility = Visibility.Collapsed;

        // The caret follows the pointer — it shows exactly where the
        // attachment ends up. Whether the drag really works is decided by
        // the drop itself.
        ShowDropCaret(e.GetPosition(Editor));

        e.Effects = DragDropEffects.Copy;
        e.Handled = true;
    }

    /// <summary>
    /// Draws a thin marker at the text position nearest the pointer; when there is no position or
    /// no character rectangle, the marker is hidden.
    /// </summary>
    private void ShowDropCaret(Point position)
    {
        var spot = Editor.GetPositionFromPoint(position, true);
        if (spot is null)
        {
            DropCaret.Visibility = Visibility.Collapsed;
            return;
        }

        var character = spot.GetCharacterRect(LogicalDirection.Forward);
        if (character.IsEmpty)
        {
            DropCaret.Visibility = Visibility.Collapsed;
            return;
        }

        Canvas.SetLeft(DropCaret, character.Left);
        Canvas.SetTop(DropCaret, character.Top);
        // Very small rectangles, 4 px or less, fall back to an 18 px high marker.
        DropCaret.Height = character.Height > 4 ? character.Height : 18;
        DropCaret.Visibility = Visibility.Visible;
    }

    private void HideDropCaret() => DropCaret.Visibility = Visibility.Collapsed;

    /// <summary>A file dropped on the text attaches it — right where it was dropped.</summary>
    private void Editor_PreviewDrop(object sender, System.Windows.DragEventArgs e)
    {
        // Inserts at the drop point, or at the caret when the point doesn't map to text. A chip
        // drag inserts a pill for that existing attachment; a file drop attaches the files first
        // and then inserts pills for those that succeeded.
        DropOverlay.Visibility = Visibility.Collapsed;
        HideDropCaret();

        var at = Editor.GetPositionFromPoint(e.GetPosition(Editor), true) ?? Editor.CaretPosition;

        // The chip drag is checked first; an id no longer in the list consumes the drop without
        // inserting anything.
        if (e.Data.GetData(AttachmentDragFormat) is long attachmentId)
        {
            e.Handled = true;
            var att = _attachments.FirstOrDefault(a => a.Id == attachmentId);
            if (att is not null) InsertAttachmentMacros(new List<Attachment> { att }, at);
            return;
        }

        // Any other data is not handled here and goes on to the editor's normal drop.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0)
            return;

        e.Handled = true;
        var added = AttachFiles(paths);
        if (added.Count > 0)
            InsertAttachmentMacros(added, at);
    }

    /// <summary>
    /// Drops outside the editor only attach the files; no pills are inserted.
    /// </summary>
    private void NoteWindow_Drop(object sender, System.Windows.DragEventArgs e)
    {
        DropOverlay.Visibility = Visibility.Collapsed;
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return;
        AttachFiles(paths);
        e.Handled = true;
    }

    // ---- Inserting references ------------------------------------------------

    /// <summary>
    /// Inserts one macro per attachment, one after the other.
    ///
    /// <paramref name="at"/> is where the reference belongs when the dialog
    /// has taken focus away from the editor in the meantime.
    /// </summary>
    private void InsertAttachmentMacros(List<Attachment> attachments, TextPointer? at)
    {
        // `at` is used only when it still belongs to this editor's document, otherwise the current
        // caret takes its place.
        var caret = at is not null && at.IsInSameDocument(Editor.Document.ContentStart)
            ? at
            : Editor.CaretPosition;

        // Each InsertMacro leaves the caret after its trailing space, so the next pill goes right
        // behind the previous one in the given order.
        foreach (var attachment in attachments)
        {
            InsertMacro(NoteMacros.Attachment.Write(attachment.FileName), null, caret);
            caret = Editor.CaretPosition;
        }
    }

    // ---- Shortcuts -----------------------------------------------------------

    private void NoteWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Window-wide shortcuts checked in this order: Ctrl+N new note, Ctrl+Shift+F overview,
        // Ctrl+S save, Ctrl+D delete, Ctrl+T pin, Ctrl +/− font size, Ctrl+Shift+A task list,
        // Ctrl+M attachment reference, and Escape closes an open date picker. Checks that test
        // only ctrl also fire with Shift held, e.g. Ctrl+Shift+S saves as well; Ctrl+Shift+M is
        // the exception.
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;

        // Marking a shortcut handled in this tunnelling handler keeps it from reaching the editor.
        if (ctrl && e.Key == Key.N)
        {
            NoteWindowManager.CreateNote(null, this);
            e.Handled = true;
        }
        else if (ctrl && shift && e.Key == Key.F)
        {
            TrayIconService.Instance?.ShowOverview();
            e.Handled = true;
        }
        else if (ctrl && e.Key == Key.S)
        {
            // Saving here skips the debounce wait.
            SaveNow();
            e.Handled = true;
        }
        else if (ctrl && e.Key == Key.D)
        {
            DeleteNote();
            e.Handled = true;
        }
        else if (ctrl && e.Key == Key.T)
        {
            BtnPin_Click(this, new RoutedEventArgs());
            e.Handled = true;
        }
        else if (ctrl && (e.Key == Key.OemPlus || e.Key == Key.Add))
        {
            ChangeFontSize(+2);
            e.Handled = true;
        }
        else if (ctrl && (e.Key == Key.OemMinus || e.Key == Key.Subtract))
        {
            ChangeFontSize(-2);
            e.Handled = true;
        }
        else if (ctrl && shift && e.Key == Key.A)
        {
            ToggleTaskList();
            e.Handled = true;
        }
        else if (ctrl && !shift && e.Key == Key.M)
        {
            InsertAttachmentReference();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && DatePopup.IsOpen)
        {
            CloseDatePicker();
            Editor.Focus();
            e.Handled = true;
        }
    }

    // ---- Public helpers for other windows and services ------------------------

    /// <summary>
    /// Inserts plain text at the caret, with line breaks normalized.
    /// </summary>
    public void InsertText(string text)
    {
        // Null or empty text changes nothing and schedules no save.
        if (string.IsNullOrEmpty(text)) return;

        // Line breaks are unified to CRLF: "a\rb\nc" becomes "a\r\nb\r\nc", which turns each break
        // into a paragraph break in the editor.
        var normalized = text.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\r\n");
        var range = new TextRange(Editor.CaretPosition, Editor.CaretPosition) { Text = normalized };
        Editor.CaretPosition = range.End;

        ScheduleSave();
    }

    /// <summary>Theme or palette settings changed — renders the note newly.</summary>
    public void RefreshAppearance()
    {
        // Re-applies the theme colors and clears run colors that turned near-black or near-white,
        // so such text follows the new theme.
        ApplyAppearance();
        NormalizeAutoColors();
    }

    /// <summary>
    /// Brings the window to the front and puts the keyboard focus into the text.
    /// </summary>
    public void FocusEditor()
    {
        Activate();
        Editor.Focus();
    }

    /// <summary>
    /// Reload head state after an overview button (color, archive, delete)
    /// changed it without the window being re-created.
    /// </summary>
    public void ReloadFromDatabase()
    {
        // A note that can no longer be loaded closes this window. Otherwise only the color,
        // attachments and sources come from the database, while the text stays as it is in the
        // editor.
        var fresh = DatabaseManager.Current.GetNote(_note.Id);
        if (fresh is null)
        {
            Close();
            return;
        }

        // Only the color is copied from the fresh record; title, text and geometry stay as they
        // are in _note.
        _note.Color = fresh.Color;
        ApplyAppearance();
        ReloadAttachments();
        ReloadSources();
    }
}
