/*
 * Drives the overview window over the active database. It queries notes for the selected view
 * through DatabaseManager.Search into _allNotes, then filters and sorts that cached list in
 * memory, either into the note list or, in task mode, into a list of tasks extracted from the note
 * text. Changes made elsewhere arrive through NoteWindowManager.NoteChanged and are debounced
 * before the list is reloaded with its selection and scroll position kept. Buttons, context menu
 * and shortcuts act on the selected notes, and the state-changing actions reload the list
 * afterwards. The selection handlers are gated by _filtersReady, so filling or resetting combo
 * boxes does not run intermediate filter passes.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Notizi.Models;
using Notizi.Services;

namespace Notizi.Views;

/// <summary>
/// Übersicht & Verwaltung der Dokumente der aktiven Datenbank:
/// Suche, Filter, Archivieren, Wiederherstellen, endgültiges Löschen,
/// Papierkorb leeren sowie das Umschalten zwischen mehreren Datenbanken.
/// </summary>
public partial class OverviewWindow : Window
{
    /// <summary>
    /// Debounces the search box: each keystroke restarts the 220 ms interval, so the database is
    /// queried only once typing pauses.
    /// </summary>
    private readonly DispatcherTimer _searchTimer;
    /// <summary>
    /// Collects NoteChanged notifications so a burst of edits leads to one RefreshKeepingSelection
    /// 250 ms after the last notification.
    /// </summary>
    private readonly DispatcherTimer _refreshTimer;
    /// <summary>
    /// Set while the database selector is rebound, so DbSelector_SelectionChanged ignores the
    /// selection changes this causes instead of switching databases.
    /// </summary>
    private bool _suppressDbEvent;
    /// <summary>
    /// False until InitializeFilterBoxes has filled every selector, and briefly false while filters
    /// are reset or the sort list is rebuilt; the selection handlers return early while it is
    /// false.
    /// </summary>
    private bool _filtersReady;
    /// <summary>
    /// Status-line text built by the last filter pass; UpdateStatusText prefixes it with the
    /// selection count when several notes are marked.
    /// </summary>
    private string _listSummary = string.Empty;
    /// <summary>
    /// Maps each loaded note id to the view it was loaded from, so tasks extracted in the combined
    /// view know whether their note is active, archived or in the trash.
    /// </summary>
    private readonly Dictionary<long, NoteView> _noteOrigin = new();

    /// <summary>
    /// Unfiltered result of the last database search; the in-memory filters, the color chips and
    /// the task extraction all work from this list without querying again.
    /// </summary>
    private List<Note> _allNotes = new();
    /// <summary>
    /// Normalized colors the user has toggled on, combined as an OR filter; an empty set means no
    /// color filtering.
    /// </summary>
    private readonly HashSet<string> _activeColors = new();
    /// <summary>
    /// Color list the chip panel was last built from; RebuildColorFilter skips rebuilding when it
    /// is unchanged, so assigning an empty list forces a redraw.
    /// </summary>
    private List<string> _shownColors = new();

    /// <summary>
    /// Tasks extracted in the last task-mode pass, before the time filter; the open, done and
    /// overdue counts are taken from it.
    /// </summary>
    private readonly List<NoteTask> _tasks = new();

    public OverviewWindow()
    {
        InitializeComponent();
        Icon = IconFactory.AppIconSource;

        _searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
        // Stopping first makes each pause produce exactly one reload instead of one per interval.
        _searchTimer.Tick += (_, _) => { _searchTimer.Stop(); ReloadList(); };

        // Änderungen am Inhalt erst bündeln: Bildlaufleiste und Auswahl
        // bleiben stehen, statt bei jedem Zeichen an den Anfang zu springen.
        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _refreshTimer.Tick += (_, _) => { _refreshTimer.Stop(); RefreshKeepingSelection(); };

        // The event is static, so the Closed handler below unsubscribes; otherwise the closed
        // window would keep receiving change notifications.
        NoteWindowManager.NoteChanged += OnNoteChanged;
        Closed += (_, _) =>
        {
            NoteWindowManager.NoteChanged -= OnNoteChanged;
            NoteWindowManager.CheckAutoExit();
        };

        // Filters are filled before ApplyMode because ApplyMode reads the mode selector and
        // rebuilds the sort box; the first ReloadList then runs with every filter in place.
        Loaded += (_, _) =>
        {
            InitializeFilterBoxes();
            ApplyMode();
            ReloadEverything();
            SearchBox.Focus();
        };

        PreviewKeyDown += OverviewWindow_PreviewKeyDown;
    }

    private void OnNoteChanged(long noteId)
    {
        // Notifications before loading are ignored; the Loaded handler loads everything anyway.
        if (!IsLoaded) return;
        // Stop then Start restarts the 250 ms interval, so every further change postpones the
        // refresh.
        _refreshTimer.Stop();
        _refreshTimer.Start();
    }

    /// <summary>Lädt die Liste neu, behält aber die Auswahl und die Scroll-Stellung.</summary>
    private void RefreshKeepingSelection()
    {
        // The task list keeps no selection, so only its scroll offset is restored after reloading.
        if (TaskMode)
        {
            // Aufgabenliste hat keine Auswahl – nur die Bildlaufleiste merken.
            var taskScroll = FindScrollViewer(TaskList);
            var taskOffset = taskScroll?.VerticalOffset ?? 0;
            ReloadList();
            taskScroll?.ScrollToVerticalOffset(taskOffset);
            return;
        }

        // Ids are remembered rather than Note objects because the reload rebinds the list to a
        // newly queried collection; new items are matched back by Id.
        var selectedIds = NoteList.SelectedItems.OfType<Note>().Select(n => n.Id).ToHashSet();
        var scroll = FindScrollViewer(NoteList);
        var scrollOffset = scroll?.VerticalOffset ?? 0;

        ReloadList();

        // Adding to SelectedItems re-marks each note that is still present after the reload; notes
        // that vanished or were filtered out are simply not selected.
        if (selectedIds.Count > 0)
            foreach (var n in NoteList.Items.OfType<Note>())
                if (selectedIds.Contains(n.Id))
                    NoteList.SelectedItems.Add(n);

        // The offset is read before ReloadList and reapplied afterwards, so the view stays where
        // the user was rather than jumping to the top.
        scroll?.ScrollToVerticalOffset(scrollOffset);
    }

    /// <summary>
    /// Depth-first search of the visual tree, starting with the element itself, for the first
    /// ScrollViewer; returns null when none is found, for example before the template has been
    /// applied.
    /// </summary>
    private static ScrollViewer? FindScrollViewer(DependencyObject root)
    {
        if (root is ScrollViewer sv) return sv;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var found = FindScrollViewer(VisualTreeHelper.GetChild(root, i));
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Reloads both the profile selector with the database info line and the note list; used after
    /// anything that can switch or alter the database.
    /// </summary>
    public void ReloadEverything()
    {
        ReloadDatabaseSelector();
        ReloadList();
    }

    private void ReloadDatabaseSelector()
    {
        // Rebinding fires SelectionChanged on the selector; the flag keeps that from being taken
        // as a user's request to switch databases.
        _suppressDbEvent = true;
        // Clearing ItemsSource first makes the combo box re-read the profile list even when the
        // same collection instance is assigned again.
        DbSelector.ItemsSource = null;
        DbSelector.ItemsSource = AppSettings.Current.Profiles;
        DbSelector.SelectedItem = AppSettings.Current.ActiveProfile;
        _suppressDbEvent = false;

        var path = DatabaseManager.Current.DatabasePath;
        // A database file that does not exist is shown as 0 B instead of making FileInfo throw.
        var size = File.Exists(path) ? new FileInfo(path).Length : 0L;
        DbInfo.Text = $"{path}  ·  {FormatSize(size)}";
        DbInfo.ToolTip = path;
    }

    private void ReloadList()
    {
        // Queries the database for the current search text and view, then hands the result to the
        // in-memory filters. On a query error the message goes to the status line and the
        // previously shown list stays as it was.
        var view = CurrentView;

        try
        {
            // The combined view runs three searches, active, archived and trash, concatenates them
            // and records each note's origin.
            if (AllViews)
            {
                _allNotes = new List<Note>();
                foreach (var v in new[] { NoteView.Active, NoteView.Archived, NoteView.Trash })
                {
                    var part = DatabaseManager.Current.Search(SearchBox.Text, v);
                    foreach (var n in part) _noteOrigin[n.Id] = v;
                    _allNotes.AddRange(part);
                }
            }
            else
            {
                _allNotes = DatabaseManager.Current.Search(SearchBox.Text, view);
                _noteOrigin.Clear();
                foreach (var n in _allNotes) _noteOrigin[n.Id] = view;
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = "Fehler beim Laden: " + ex.Message;
            return;
        }

        // Chips are rebuilt before filtering so that selected colors which no longer occur are
        // dropped before they can filter the list.
        RebuildColorFilter();
        ApplyFiltersAndSort();
        if (TaskMode) return;   // In der Aufgabenliste bleiben die Notiz-Knöpfe verborgen (ApplyMode).

        bool inTrash = view == NoteView.Trash;
        bool inArchive = view == NoteView.Archived;
        // In the combined view CurrentView reports Active, so the buttons are set up as for active
        // notes.
        BtnRestore.Visibility = inTrash || inArchive ? Visibility.Visible : Visibility.Collapsed;
        BtnRestore.Content = inArchive ? "Aus Archiv holen" : "Wiederherstellen";
        BtnEmptyTrash.Visibility = inTrash ? Visibility.Visible : Visibility.Collapsed;
        BtnOpen.Visibility = inTrash ? Visibility.Collapsed : Visibility.Visible;
        BtnArchive.Visibility = view == NoteView.Active ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Wendet Suche, Filter und Sortierung an – ohne die Datenbank neu abzufragen.</summary>
    private void ApplyFiltersAndSort()
    {
        if (TaskMode)
        {
            ApplyTaskFilters();
            return;
        }

        // Each filter only wraps the sequence in a lazy Where; nothing is evaluated until the
        // sorted list is materialized below.
        IEnumerable<Note> filtered = _allNotes;

        // Farbe (beliebig viele, als Oder-Verknüpfung)
        if (_activeColors.Count > 0)
            filtered = filtered.Where(n => _activeColors.Contains(NormalizeColor(n.Color)));

        // Anhänge
        filtered = AttachmentFilter.SelectedIndex switch
        {
            1 => filtered.Where(n => n.AttachmentCount > 0),
            2 => filtered.Where(n => n.AttachmentCount == 0),
            _ => filtered
        };

        // Quelle
        filtered = SourceFilter.SelectedIndex switch
        {
            1 => filtered.Where(n => n.SourceCount > 0),
            2 => filtered.Where(n => n.SourceCount == 0),
            _ => filtered
        };

        // Zeitraum: zuletzt geändert
        DateTime? cutoff = TimeFilter.SelectedIndex switch
        {
            1 => DateTime.Today.ToUniversalTime(),
            2 => DateTime.UtcNow.AddDays(-7),
            3 => DateTime.UtcNow.AddDays(-30),
            4 => DateTime.UtcNow.AddMonths(-12),
            _ => null
        };
        // TimeFilter index 1 uses local midnight today converted to UTC, 2 and 3 go 7 and 30 days
        // back from now, 4 twelve months; notes modified at or after the cutoff remain. Example:
        // index 2 at 10:00 UTC keeps notes changed since 10:00 UTC seven days earlier.
        if (cutoff.HasValue)
            filtered = filtered.Where(n => n.ModifiedUtc >= cutoff.Value);

        // Sortierung
        IOrderedEnumerable<Note> sorted = SortBox.SelectedIndex switch
        {
            1 => filtered.OrderBy(n => n.ModifiedUtc),
            2 => filtered.OrderByDescending(n => n.CreatedUtc),
            3 => filtered.OrderBy(n => n.CreatedUtc),
            4 => filtered.OrderBy(n => n.DisplayTitle, StringComparer.CurrentCultureIgnoreCase),
            5 => filtered.OrderByDescending(n => n.DisplayTitle, StringComparer.CurrentCultureIgnoreCase),
            6 => filtered.OrderByDescending(n => n.AttachmentCount).ThenByDescending(n => n.ModifiedUtc),
            7 => filtered.OrderByDescending(n => n.Plain.Length),
            _ => filtered.OrderByDescending(n => n.ModifiedUtc),
        };

        // Sort index 0, the default, is newest modification first; indexes 1 to 7 follow the entry
        // order of SortBox. The list is materialized once so the binding and the counts use the
        // same result.
        var shown = sorted.ToList();
        NoteList.ItemsSource = shown;

        EmptyHint.Visibility = shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The hint distinguishes an empty view from a view whose notes were all filtered out: with
        // _allNotes empty it names the view, otherwise it points to the filters.
        EmptyHint.Text = _allNotes.Count > 0
            ? "Kein Treffer für diese Filter."
            : CurrentView switch
            {
                NoteView.Archived => "Das Archiv ist leer.",
                NoteView.Trash => "Der Papierkorb ist leer.",
                _ => "Keine Notizen gefunden."
            };

        // The statistics cover the whole database, independent of the current view and filters;
        // the last tuple element is not used here.
        var (active, archived, trash, attachments, attachmentBytes, _) = DatabaseManager.Current.GetStatistics();
        // Example: 12 of 40 loaded notes pass the filters, giving "12 von 40 angezeigt"; when
        // nothing is filtered out the "von" part is left out.
        var filteredInfo = shown.Count != _allNotes.Count ? $" von {_allNotes.Count}" : string.Empty;
        _listSummary = $"{shown.Count}{filteredInfo} angezeigt  ·  {active} aktiv  ·  {archived} archiviert  ·  Papierkorb: {trash}  ·  {attachments} Anhänge ({FormatSize(attachmentBytes)})";

        UpdateStatusText();
        UpdateButtons();
        UpdateResetState();
    }

    private void UpdateResetState()
    {
        // The reset button is enabled when any setting differs from what BtnResetFilters_Click
        // restores; the status filter only counts in task mode, where its default is "offen" at
        // index 1. A saved non-zero sort index also counts as non-default.
        bool nonDefault = _activeColors.Count > 0
            || (TaskMode && StatusFilter.SelectedIndex != 1)
            || AttachmentFilter.SelectedIndex > 0 || SourceFilter.SelectedIndex > 0
            || TimeFilter.SelectedIndex > 0 || SortBox.SelectedIndex > 0
            || SearchBox.Text.Length > 0;

        BtnResetFilters.IsEnabled = nonDefault;
        BtnResetFilters.FontWeight = nonDefault ? FontWeights.SemiBold : FontWeights.Normal;
    }

    // ------------------------------------------------------------------
    // Aufgabenübersicht
    // ------------------------------------------------------------------

    private void ApplyTaskFilters()
    {
        // Die Aufgaben liegen im Text der Notizen, nicht als Spalte in der
        // Datenbank – sie werden aus den geladenen Notizen herausgelesen.
        _tasks.Clear();

        foreach (var note in _allNotes)
        {
            // Notes without a recorded origin fall back to the current view.
            var origin = _noteOrigin.GetValueOrDefault(note.Id, CurrentView);
            foreach (var task in NoteTasks.Extract(note, origin))
            {
                // The color filter is checked per task against the color of the task's note.
                if (_activeColors.Count > 0 && !_activeColors.Contains(NormalizeColor(note.Color))) continue;
                // Status index 1 keeps only open tasks, index 2 only done tasks, index 0 keeps
                // all.
                if (StatusFilter.SelectedIndex == 1 && task.Done) continue;
                if (StatusFilter.SelectedIndex == 2 && !task.Done) continue;
                _tasks.Add(task);
            }
        }

        // Unlike the note filter, this cutoff is a local calendar date compared with each task's
        // due date, not the note's modification time.
        DateTime? cutoff = TimeFilter.SelectedIndex switch
        {
            1 => DateTime.Today,
            2 => DateTime.Today.AddDays(-7),
            3 => DateTime.Today.AddDays(-30),
            4 => DateTime.Today.AddMonths(-12),
            _ => null
        };

        IEnumerable<NoteTask> filtered = _tasks;
        // Tasks without a due date always pass the time filter. Example: index 2 on a Friday keeps
        // tasks due on or after the previous Friday plus every undated task.
        if (cutoff.HasValue)
            filtered = filtered.Where(t => t.Due == null || t.Due.Value.Date >= cutoff.Value);

        // Default order: open before done, since false sorts first, then tasks with a due date
        // before undated ones, earliest due first, then by note title. Index 2 looks up each
        // task's note in _allNotes to order by its modification time; Index keeps the order within
        // a note.
        IOrderedEnumerable<NoteTask> sorted = SortBox.SelectedIndex switch
        {
            1 => filtered.OrderBy(t => t.NoteTitle, StringComparer.CurrentCultureIgnoreCase).ThenBy(t => t.Index),
            2 => filtered.OrderByDescending(t => _allNotes.First(n => n.Id == t.NoteId).ModifiedUtc).ThenBy(t => t.Index),
            _ => filtered.OrderBy(t => t.Done)
                         .ThenBy(t => t.Due == null ? 1 : 0)
                         .ThenBy(t => t.Due ?? DateTime.MaxValue)
                         .ThenBy(t => t.NoteTitle, StringComparer.CurrentCultureIgnoreCase),
        };

        var shown = sorted.ToList();
        TaskList.ItemsSource = shown;

        EmptyHint.Visibility = shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyHint.Text = _tasks.Count > 0
            ? "Kein Treffer für diese Filter."
            : "Keine Aufgaben gefunden.\n\nEine Aufgabe entsteht in einer Notiz über den Kästchen-Knopf in der Formatierleiste.";

        // Open, done and overdue counts come from _tasks, i.e. before the time filter, while the
        // "angezeigt" count is taken after it.
        int open = _tasks.Count(t => !t.Done);
        int overdue = _tasks.Count(t => t.IsOverdue);
        _listSummary = $"{shown.Count} angezeigt  ·  {open} offen  ·  {_tasks.Count - open} erledigt"
            + (overdue > 0 ? $"  ·  {overdue} überfällig" : string.Empty);

        UpdateStatusText();
        UpdateResetState();
    }

    /// <summary>
    /// Vereinheitlicht einen Farbwert für den Vergleich: ohne Leerraum am Rand, in Großbuchstaben.
    /// </summary>
    private static string NormalizeColor(string color)
        => (color ?? string.Empty).Trim().ToUpperInvariant();

    // ------------------------------------------------------------------
    // Farbfilter – dynamisch aufgebaut, mit Mehrfachauswahl
    // ------------------------------------------------------------------

    private void RebuildColorFilter()
    {
        // Nur Farben, die tatsächlich im Bestand vorkommen, alphabetisch.
        var colors = _allNotes.Select(n => NormalizeColor(n.Color))
                              .Where(c => c.Length > 0)
                              .Distinct()
                              .OrderBy(c => c)
                              .ToList();

        // Steht die Liste nach einer Aktualisierung noch genauso da, bleibt sie unverändert.
        if (colors.SequenceEqual(_shownColors)) return;
        // When the set of colors is unchanged the existing chips stay, so background refreshes do
        // not redraw the panel.
        _shownColors = colors;

        // Selections for colors no longer present are dropped, so a filter on a vanished color
        // cannot hide every note while no chip remains to switch it off.
        _activeColors.RemoveWhere(c => !colors.Contains(c)); // inzwischen veraltete Auswahl
        ColorFilterPanel.Children.Clear();

        foreach (var color in colors)
        {
            // Counts the notes of this color for the tooltip, scanning _allNotes once per color.
            int count = _allNotes.Count(n => NormalizeColor(n.Color) == color);
            bool active = _activeColors.Contains(color);

            // Selected chips get a thicker, dark border; unselected ones a thin grey border.
            var border = new Border
            {
                Width = 16,
                Height = 16,
                CornerRadius = new CornerRadius(3),
                Margin = new Thickness(0, 0, 4, 0),
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(active ? 2.5 : 1.0),
                BorderBrush = active
                    ? new SolidColorBrush(Color.FromRgb(0x22, 0x22, 0x22))
                    : new SolidColorBrush(Color.FromRgb(0xC0, 0xC0, 0xC0)),
                ToolTip = $"{color}  ·  {count} {(count == 1 ? "Notiz" : "Notizen")}"
            };

            // A color string that ColorConverter cannot parse still gets a chip, drawn
            // transparent, so notes with it remain filterable.
            try { border.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)); }
            catch { border.Background = Brushes.Transparent; }

            border.MouseLeftButtonUp += (_, _) =>
            {
                // HashSet.Add returns false when the color was already selected; it is then
                // removed, so each click toggles the color.
                if (!_activeColors.Add(color))
                    _activeColors.Remove(color);
                // Emptying _shownColors defeats the unchanged-list check so the chips are redrawn
                // with the new border states.
                _shownColors = new List<string>();
                RebuildColorFilter();
                ApplyFiltersAndSort();
            };

            ColorFilterPanel.Children.Add(border);
        }
    }

    // ------------------------------------------------------------------
    // Ereignisse
    // ------------------------------------------------------------------

    private void Filter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignored while the selectors are being filled or reset, so only the final state is
        // filtered.
        if (!_filtersReady) return;
        // The sort choice is saved only in note mode, because the task sort box has different
        // entries, and only when it changed, so other filter changes do not write the settings.
        if (!TaskMode && AppSettings.Current.OverviewSortIndex != SortBox.SelectedIndex)
        {
            AppSettings.Current.OverviewSortIndex = SortBox.SelectedIndex;
            AppSettings.Current.Save();
        }
        ApplyFiltersAndSort();
    }

    /// <summary>Setzt sämtliche Filter auf den Ausgangszustand zurück.</summary>
    private void BtnResetFilters_Click(object sender, RoutedEventArgs e)
    {
        // Filtering is disabled while each box is reset, so the individual SelectionChanged events
        // do not each run a pass; clearing SearchBox.Text still restarts the search timer, which
        // reloads from the database shortly afterwards.
        _filtersReady = false;
        SearchBox.Text = string.Empty;
        AttachmentFilter.SelectedIndex = 0;
        SourceFilter.SelectedIndex = 0;
        // Task mode defaults to open tasks (index 1), note mode to all (index 0).
        StatusFilter.SelectedIndex = TaskMode ? 1 : 0;   // Aufgaben: offen, Rest: alle
        TimeFilter.SelectedIndex = 0;
        SortBox.SelectedIndex = 0;
        _activeColors.Clear();
        _shownColors = new List<string>();
        // After re-enabling, a single chip rebuild and filter pass applies the reset state.
        _filtersReady = true;
        RebuildColorFilter();
        ApplyFiltersAndSort();
    }

    private void InitializeFilterBoxes()
    {
        // The entry order of every selector defines the indexes that the switch expressions in the
        // filter methods rely on, so reordering entries changes what each filter means.
        ModeSelector.Items.Add("Notizen");
        ModeSelector.Items.Add("Aufgaben");
        ModeSelector.SelectedIndex = 0;

        ViewSelector.Items.Add("Aktiv");
        ViewSelector.Items.Add("Archiv");
        ViewSelector.Items.Add("Papierkorb");
        ViewSelector.Items.Add("Alle");
        ViewSelector.SelectedIndex = 0;

        StatusFilter.Items.Add("alle");
        StatusFilter.Items.Add("offen");
        StatusFilter.Items.Add("erledigt");
        // Open tasks are shown by default.
        StatusFilter.SelectedIndex = 1;

        SortBox.Items.Add("Geändert – neueste zuerst");
        SortBox.Items.Add("Geändert – älteste zuerst");
        SortBox.Items.Add("Erstellt – neueste zuerst");
        SortBox.Items.Add("Erstellt – älteste zuerst");
        SortBox.Items.Add("Titel A → Z");
        SortBox.Items.Add("Titel Z → A");
        SortBox.Items.Add("Meiste Anhänge");
        SortBox.Items.Add("Längster Inhalt");
        // The saved sort index is clamped to the list, so an out-of-range value like -1 or 9
        // becomes 0 or 7.
        SortBox.SelectedIndex = Math.Clamp(AppSettings.Current.OverviewSortIndex, 0, SortBox.Items.Count - 1);

        AttachmentFilter.Items.Add("alle");
        AttachmentFilter.Items.Add("mit Anhang");
        AttachmentFilter.Items.Add("ohne Anhang");
        AttachmentFilter.SelectedIndex = 0;

        SourceFilter.Items.Add("alle");
        SourceFilter.Items.Add("mit Quelle");
        SourceFilter.Items.Add("ohne Quelle");
        SourceFilter.SelectedIndex = 0;

        TimeFilter.Items.Add("jederzeit");
        TimeFilter.Items.Add("heute");
        TimeFilter.Items.Add("letzte 7 Tage");
        TimeFilter.Items.Add("letzte 30 Tage");
        TimeFilter.Items.Add("letzte 12 Monate");
        TimeFilter.SelectedIndex = 0;

        // Only now may the selection handlers run filter passes.
        _filtersReady = true;
    }

    private static string FormatSize(long bytes)
    {
        // Divides by 1024 until the value is below 1024 or the unit is GB; bytes are shown without
        // decimals, larger units with at most one decimal in the current culture's format.
        // Example: 1536 gives 1.5 KB, 0 gives 0 B.
        double value = bytes;
        string[] units = { "B", "KB", "MB", "GB" };
        int i = 0;
        while (value >= 1024 && i < units.Length - 1) { value /= 1024; i++; }
        return (i == 0 ? value.ToString("0") : value.ToString("0.#")) + " " + units[i];
    }

    /// <summary>
    /// The clamped index 0 to 2 is cast to NoteView, so the selector's entry order has to match
    /// NoteView's numeric values; the combined view (index 3) reports Active.
    /// </summary>
    private NoteView CurrentView => AllViews ? NoteView.Active : (NoteView)Math.Clamp(ViewSelector.SelectedIndex, 0, 2);
    private bool AllViews => ViewSelector.SelectedIndex == 3;
    private bool TaskMode => ModeSelector.SelectedIndex == 1;

    private void UpdateStatusText()
    {
        // The marked count is shown only when more than one note is selected.
        int selected = NoteList.SelectedItems.Count;
        StatusText.Text = selected > 1
            ? $"{selected} markiert  ·  {_listSummary}"
            : _listSummary;
    }

    private Note? Selected => NoteList.SelectedItem as Note;
    private List<Note> SelectedNotes => NoteList.SelectedItems.OfType<Note>().ToList();

    private void UpdateButtons()
    {
        // In task mode ApplyMode hides these buttons, so their state is left alone.
        if (TaskMode) return;

        int count = NoteList.SelectedItems.Count;
        bool any = count > 0;

        BtnOpen.IsEnabled = any;
        BtnDelete.IsEnabled = any;
        BtnRestore.IsEnabled = any;
        BtnArchive.IsEnabled = any;

        // Die Knöpfe benennen sich mit der Anzahl – unmissverständlich, um was es geht.
        bool trash = CurrentView == NoteView.Trash;
        // The count is appended only for several notes, e.g. "Löschen (3)"; a single note keeps
        // the plain label.
        string suffix = count > 1 ? $" ({count})" : string.Empty;
        BtnArchive.Content = "Archivieren" + suffix;
        BtnDelete.Content = (trash ? "Endgültig löschen" : "Löschen") + suffix;
        BtnOpen.Content = "Öffnen" + suffix;
        BtnRestore.Content = "Wiederherstellen" + suffix;
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The placeholder shows only while the box is empty; the reload itself waits for the
        // search timer.
        SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        _searchTimer.Stop();
        _searchTimer.Start();
    }

    private void ViewSelector_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The view change needs a new database query, not only a filter pass.
        if (!_filtersReady) return;
        ReloadList();
    }

    private void ModeSelector_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_filtersReady) return;
        // ApplyMode runs first because the reload's filter pass reads SortBox, whose entries
        // depend on the mode.
        ApplyMode();
        ReloadList();
    }

    /// <summary>Zeigt je nach Modus die Notizliste oder die Aufgabenliste.</summary>
    private void ApplyMode()
    {
        // Switches visible list, filter groups and buttons between note and task mode.
        bool tasks = TaskMode;

        NoteList.Visibility = tasks ? Visibility.Collapsed : Visibility.Visible;
        TaskList.Visibility = tasks ? Visibility.Visible : Visibility.Collapsed;

        GroupStatus.Visibility = tasks ? Visibility.Visible : Visibility.Collapsed;
        GroupAttachments.Visibility = tasks ? Visibility.Collapsed : Visibility.Visible;
        GroupSource.Visibility = tasks ? Visibility.Collapsed : Visibility.Visible;

        // In task mode every note action button is hidden; in note mode ReloadList decides which
        // of the others appear.
        if (tasks)
            foreach (var button in new[] { BtnOpen, BtnArchive, BtnDelete, BtnRestore, BtnEmptyTrash })
                button.Visibility = Visibility.Collapsed;
        else
            // In der Notizansicht gelten die Knöpfe der aktiven Dokumentart.
            BtnDelete.Visibility = Visibility.Visible;

        // Sortierung passt sich der Art an; Aufgaben beginnen mit der ersten, Notizen mit der gespeicherten.
        bool previous = _filtersReady;
        // The sort box is refilled with filtering off, so clearing it and setting its index
        // neither saves the task index as the note sort nor filters in between; the previous flag
        // value is restored rather than forced to true.
        _filtersReady = false;
        SortBox.Items.Clear();
        if (tasks)
        {
            SortBox.Items.Add("Fälligkeit zuerst");
            SortBox.Items.Add("Notiz");
            SortBox.Items.Add("Zuletzt geändert");
        }
        else
        {
            SortBox.Items.Add("Geändert – neueste zuerst");
            SortBox.Items.Add("Geändert – älteste zuerst");
            SortBox.Items.Add("Erstellt – neueste zuerst");
            SortBox.Items.Add("Erstellt – älteste zuerst");
            SortBox.Items.Add("Titel A → Z");
            SortBox.Items.Add("Titel Z → A");
            SortBox.Items.Add("Meiste Anhänge");
            SortBox.Items.Add("Längster Inhalt");
        }
        // Tasks start at the first sort entry; notes get the saved index, clamped to the list.
        SortBox.SelectedIndex = tasks ? 0 : Math.Clamp(AppSettings.Current.OverviewSortIndex, 0, SortBox.Items.Count - 1);
        _filtersReady = previous;
    }

    private void BtnSettings_Click(object sender, RoutedEventArgs e)
    {
        new SettingsWindow(this).ShowDialog();
        // After the modal dialog closes, selector and list are reloaded so they reflect whatever
        // the dialog changed.
        ReloadEverything();
    }

    private void BtnArchive_Click(object sender, RoutedEventArgs e)
    {
        var notes = SelectedNotes;
        if (notes.Count == 0) return;

        // Asks only when the setting requires it; a single note is named by title, several by
        // count.
        if (AppSettings.Current.ConfirmBeforeArchive)
        {
            var text = notes.Count == 1
                ? $"„{notes[0].DisplayTitle}“ archivieren?"
                : $"{notes.Count} Notizen archivieren?";
            if (MessageBox.Show($"{text}\n\nSie bleiben unter „Archiv“ erreichbar.", "Archivieren",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        }

        foreach (var note in notes)
        {
            // Any open window of the note is closed before the note is flagged as archived.
            NoteWindowManager.CloseNoteWindow(note.Id);
            DatabaseManager.Current.SetArchived(note.Id, true);
        }
        ReloadList();
        // Set after ReloadList because its filter pass overwrites the status line.
        StatusText.Text = (notes.Count == 1 ? "1 Notiz" : $"{notes.Count} Notizen") + " archiviert – zu finden unter „Archiv“.";
    }

    private void NoteList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateButtons();
        UpdateStatusText();
    }

    private void NoteList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Notes in the trash cannot be opened, matching the hidden open button there.
        if (CurrentView == NoteView.Trash) return;
        OpenSelected();
    }

    private void OpenSelected()
    {
        var notes = SelectedNotes;
        if (notes.Count == 0) return;

        // Opening more than eight windows at once needs confirmation.
        if (notes.Count > 8 && MessageBox.Show(
                $"{notes.Count} Notizfenster gleichzeitig öffnen?", "Öffnen",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        foreach (var note in notes) NoteWindowManager.ShowById(note.Id);
    }

    private void BtnOpen_Click(object sender, RoutedEventArgs e) => OpenSelected();

    private void BtnNew_Click(object sender, RoutedEventArgs e)
    {
        // Bewusst ohne Owner: sonst holt sich die Übersicht den Fokus zurück und
        // die neue, leere Notiz geht unter.
        NoteWindowManager.CreateNote(null, null);
        // Reloads so the newly created note appears in the list.
        ReloadList();
    }

    private void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
        var notes = SelectedNotes;
        if (notes.Count == 0) return;

        // In the trash deletion is permanent; elsewhere notes only move to the trash.
        bool trash = CurrentView == NoteView.Trash;

        // Outside the trash with confirmation switched off, notes are moved to the trash at once;
        // in the trash a confirmation is always asked.
        if (!trash && !AppSettings.Current.ConfirmBeforeDelete)
        {
            DeleteNotes(notes, permanent: false);
            return;
        }

        string message;
        if (notes.Count == 1)
            message = trash
                ? $"„{notes[0].DisplayTitle}“ endgültig löschen?\n\nAnhänge werden mit entfernt."
                : $"„{notes[0].DisplayTitle}“ in den Papierkorb verschieben?";
        else
        {
            // Lists at most six titles; example: nine notes give six bullets followed by "… und 3
            // weitere".
            var sample = string.Join("\n", notes.Take(6).Select(n => "  • " + n.DisplayTitle));
            if (notes.Count > 6) sample += $"\n  … und {notes.Count - 6} weitere";
            message = trash
                ? $"{notes.Count} Notizen endgültig löschen?\n\n{sample}\n\nAnhänge werden mit entfernt."
                : $"{notes.Count} Notizen in den Papierkorb verschieben?\n\n{sample}";
        }

        if (MessageBox.Show(message, "Löschen",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        // Passing the trash flag as permanent makes the trash view hard-delete and every other
        // view soft-delete.
        DeleteNotes(notes, trash);
    }

    /// <summary>
    /// Closes each note's window before deleting it, then reloads once after all notes are
    /// processed.
    /// </summary>
    private void DeleteNotes(List<Note> notes, bool permanent)
    {
        foreach (var note in notes)
        {
            NoteWindowManager.CloseNoteWindow(note.Id);
            if (permanent) DatabaseManager.Current.HardDelete(note.Id);
            else DatabaseManager.Current.SoftDelete(note.Id);
        }
        ReloadList();
    }

    // ------------------------------------------------------------------
    // Aufgaben
    // ------------------------------------------------------------------

    /// <summary>
    /// Schaltet das angeklickte Kästchen um. Liegt die Notiz gerade offen,
    /// geschieht das im offenen Fenster (das speichert selbst) – sonst wird
    /// der Inhalt der Notiz unmittelbar in der Datenbank geändert.
    /// </summary>
    private void TaskCheck_Click(object sender, RoutedEventArgs e)
    {
        // The clicked checkbox carries its task as DataContext; any other sender is ignored.
        if (sender is not FrameworkElement { DataContext: NoteTask task }) return;

        // When the note is open, its window toggles the task in its own content; otherwise the
        // stored note is loaded and toggled directly in the database.
        var openWindow = NoteWindowManager.OpenWindows.FirstOrDefault(w => w.NoteId == task.NoteId);
        bool ok = openWindow != null
            ? openWindow.ToggleTask(task.Index)
            : (DatabaseManager.Current.GetNote(task.NoteId) is { } note
                && NoteTasks.Toggle(note, task.Index, DatabaseManager.Current));

        // A false result covers a note that could not be loaded as well as a toggle that did not
        // succeed.
        if (!ok)
            MessageBox.Show(this,
                "Diese Aufgabe ließ sich nicht umschalten. Vermutlich hat sich der Inhalt " +
                "der Notiz zwischenzeitlich geändert.\n\nDie Liste wird neu geladen.",
                "Aufgabe", MessageBoxButton.OK, MessageBoxImage.Information);

        // The list is always refreshed, so the checkbox shows the state actually stored, even
        // after a failed toggle.
        RefreshKeepingSelection();
    }

    private void TaskList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (TaskList.SelectedItem is not NoteTask task) return;
        // Opens the note that contains the double-clicked task.
        NoteWindowManager.ShowById(task.NoteId);
    }

    private void BtnImportFiles_Click(object sender, RoutedEventArgs e)
    {
        // The list is reloaded only when the import reports true.
        if (ImportCommands.ImportFiles(this)) ReloadList();
    }

    private void BtnImportOneNote_Click(object sender, RoutedEventArgs e)
    {
        if (ImportCommands.ImportOneNote(this)) ReloadList();
    }

    private void NoteList_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Without a selection the menu is suppressed entirely by marking the event handled.
        if (NoteList.SelectedItems.Count == 0)
        {
            e.Handled = true;
            return;
        }

        var view = CurrentView;
        int count = NoteList.SelectedItems.Count;
        string suffix = count > 1 ? $" ({count})" : string.Empty;

        MenuOpen.Visibility = view == NoteView.Trash ? Visibility.Collapsed : Visibility.Visible;
        MenuOpen.Header = "Öffnen" + suffix;

        MenuArchive.Visibility = view == NoteView.Active ? Visibility.Visible : Visibility.Collapsed;
        MenuArchive.Header = "Archivieren" + suffix;

        // Restore appears in the archive and the trash, with a label matching the view.
        MenuRestore.Visibility = view == NoteView.Active ? Visibility.Collapsed : Visibility.Visible;
        MenuRestore.Header = (view == NoteView.Archived ? "Aus Archiv holen" : "Wiederherstellen") + suffix;

        MenuDelete.Header = (view == NoteView.Trash ? "Endgültig löschen" : "Löschen") + suffix;
    }

    /// <summary>Exportiert die markierten Notizen: eine → Dateidialog, mehrere → Ordner.</summary>
    private void MenuExport_Click(object sender, RoutedEventArgs e)
    {
        // The export format comes from the menu item's Tag; tags other than "docx" and "txt" are
        // exported as RTF.
        if (sender is not MenuItem { Tag: string format }) return;

        var notes = SelectedNotes;
        if (notes.Count == 0) return;

        string extension = format switch { "docx" => ".docx", "txt" => ".txt", _ => ".rtf" };

        string? fileTarget = null;
        string? folderTarget = null;

        // One note is saved through a file dialog; several go into a chosen folder, each under a
        // free file name.
        if (notes.Count == 1)
        {
            var dlg = new SaveFileDialog
            {
                Filter = format switch
                {
                    "docx" => "Word-Dokument (*.docx)|*.docx",
                    "txt" => "Textdatei (*.txt)|*.txt",
                    _ => "Rich Text (*.rtf)|*.rtf"
                },
                FileName = SafeName(notes[0].DisplayTitle) + extension,
                DefaultExt = extension
            };
            if (dlg.ShowDialog() != true) return;
            fileTarget = dlg.FileName;
        }
        else
        {
            var folder = new OpenFolderDialog { Title = $"Ordner für {notes.Count} Dateien wählen" };
            if (folder.ShowDialog() != true) return;
            folderTarget = folder.FolderName;
        }

        int exported = 0;
        var problems = new List<string>();

        // The wait cursor is reset in finally, even if the loop throws.
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            foreach (var note in notes)
            {
                // With one note the dialog's file name is used as is; otherwise UniquePath picks a
                // name in the folder that does not yet exist.
                var target = fileTarget
                    ?? UniquePath(folderTarget!, SafeName(note.DisplayTitle), extension);
                // Errors are collected per note, so one failing export does not stop the rest.
                try
                {
                    ExportNote(note, format, target);
                    exported++;
                }
                catch (Exception ex)
                {
                    problems.Add($"{note.DisplayTitle}: {ex.Message}");
                }
            }
        }
        finally { Mouse.OverrideCursor = null; }

        string message = exported == 1 ? "1 Notiz exportiert." : $"{exported} Notizen exportiert.";
        if (folderTarget != null) message += $"\n\nOrdner: {folderTarget}";
        // At most six problems are listed in the message box.
        if (problems.Count > 0)
            message += $"\n\nProbleme:\n{string.Join("\n", problems.Take(6))}";

        MessageBox.Show(this, message, "Exportieren",
            MessageBoxButton.OK, problems.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
    }

    /// <summary>Schreibt eine Notiz in das gewünschte Format – XAML-exakt, nicht nur Klartext.</summary>
    private static void ExportNote(Note note, string format, string path)
    {
        // Text export writes the note's plain text as UTF-8 and needs no FlowDocument.
        if (format == "txt")
        {
            File.WriteAllText(path, note.Plain, Encoding.UTF8);
            return;
        }

        // Rich formats first load the note into a FlowDocument: the XamlPackage bytes if present,
        // otherwise the RTF string, otherwise the plain text.
        var document = new FlowDocument();
        var range = new TextRange(document.ContentStart, document.ContentEnd);

        if (note.Xaml is { Length: > 0 } xaml)
        {
            using var stream = new MemoryStream(xaml);
            range.Load(stream, DataFormats.XamlPackage);
        }
        else if (!string.IsNullOrWhiteSpace(note.Rtf))
        {
            // TextRange.Load reads a stream, so the RTF string is turned into UTF-8 bytes first.
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(note.Rtf));
            range.Load(stream, DataFormats.Rtf);
        }
        else
        {
            range.Text = note.Plain;
        }

        // DOCX is written by DocxWriter from the loaded document.
        if (format == "docx")
        {
            DocxWriter.Save(document, path);
            return;
        }

        // Any remaining format saves the loaded range as RTF.
        using var output = File.Create(path);
        range.Save(output, DataFormats.Rtf);
    }

    private static string SafeName(string name)
    {
        // Replaces every character that is invalid in file names with an underscore; example:
        // "Plan: A/B" becomes "Plan_ A_B". A name that is empty after trimming becomes "Notiz".
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        name = name.Trim();
        return name.Length == 0 ? "Notiz" : name;
    }

    /// <summary>Dateipfad im Zielordner, der noch nicht belegt ist.</summary>
    private static string UniquePath(string folder, string name, string extension)
    {
        // Counts upward from 2 until the path is free; example: with "Plan.rtf" taken the result
        // is "Plan (2).rtf", then "Plan (3).rtf".
        var path = Path.Combine(folder, name + extension);
        int counter = 2;
        while (File.Exists(path)) path = Path.Combine(folder, $"{name} ({counter++}){extension}");
        return path;
    }

    private void BtnRestore_Click(object sender, RoutedEventArgs e)
    {
        var notes = SelectedNotes;
        if (notes.Count == 0) return;

        // In the archive view notes are unarchived; in every other view Restore is used.
        bool fromArchive = CurrentView == NoteView.Archived;
        foreach (var note in notes)
        {
            if (fromArchive) DatabaseManager.Current.SetArchived(note.Id, false);
            else DatabaseManager.Current.Restore(note.Id);
        }

        ReloadList();
    }

    private void BtnEmptyTrash_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("Alle Notizen im Papierkorb endgültig löschen?",
                "Papierkorb leeren", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // After purging the trash the database is compacted, then the list is reloaded.
        DatabaseManager.Current.EmptyTrash();
        DatabaseManager.Current.Compact();
        ReloadList();
    }

    // ------------------------------------------------------------------
    // Mehrere Datenbanken
    // ------------------------------------------------------------------

    private void DbSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores changes caused by rebinding, items that are not profiles and reselecting the
        // profile already active.
        if (_suppressDbEvent) return;
        if (DbSelector.SelectedItem is not DatabaseProfile profile) return;
        if (profile.Id == AppSettings.Current.ActiveProfileId) return;

        // After switching, the tray menu and this window are reloaded for the new database.
        DatabaseManager.SwitchTo(profile);
        TrayIconService.Instance?.RefreshMenu();
        ReloadEverything();
    }

    private void BtnManageDb_Click(object sender, RoutedEventArgs e)
    {
        // Modal with this window as owner; afterwards tray menu and window are reloaded.
        var dlg = new DatabasesWindow { Owner = this };
        dlg.ShowDialog();
        TrayIconService.Instance?.RefreshMenu();
        ReloadEverything();
    }

    private void OverviewWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // PreviewKeyDown on the window sees keys before the focused control handles them, so every
        // handled key is marked to stop it reaching that control.
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;

        // Entf: Markierte löschen (in den Papierkorb oder endgültig – je nach Ansicht).
        if (e.Key == Key.Delete && !TaskMode && NoteList.SelectedItems.Count > 0 && !SearchBox.IsKeyboardFocusWithin)
        {
            // Delete acts on notes only outside task mode, with a selection and while the search
            // box lacks focus, so Delete still edits the search text.
            BtnDelete_Click(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }

        // Strg+A: alle Notizen markieren (nicht, während in der Suchbox getippt wird).
        if (ctrl && e.Key == Key.A && !SearchBox.IsKeyboardFocusWithin)
        {
            // Ctrl+A selects all notes unless the search box has focus, where it keeps selecting
            // text.
            NoteList.SelectAll();
            e.Handled = true;
            return;
        }

        // Escape: Fenster schließen.
        if (e.Key == Key.Escape)
        {
            // Escape closes the window from anywhere in it.
            Close();
            e.Handled = true;
            return;
        }

        // F5: Liste neu laden.
        if (e.Key == Key.F5)
        {
            // F5 reloads both the database selector and the list.
            ReloadEverything();
            e.Handled = true;
            return;
        }

        // Eingabe: Notiz öffnen (sofern die Liste den Fokus hat).
        if (e.Key == Key.Enter && NoteList.IsKeyboardFocusWithin)
        {
            // Enter opens the selection only while the note list has keyboard focus.
            OpenSelected();
            e.Handled = true;
            return;
        }

        // Strg+N: Neue Notiz
        if (ctrl && e.Key == Key.N)
        {
            // Ctrl+N creates a new note like the New button, then reloads the list.
            NoteWindowManager.CreateNote(null, null);
            ReloadList();
            e.Handled = true;
        }
    }
}
