/*
 * Builds a settings dialog in code and fills every control from the shared AppSettings.Current
 * when it is constructed. Most values are written back only when Apply runs on "Speichern". The
 * browser-extension controls are the exception: they save the settings and restart App.Api at once
 * through ApplyApiSettings. RefreshApiState redraws the API status line and the paired-client
 * list. A one-second DispatcherTimer keeps the pairing button counting down while LocalApiServer
 * has its pairing window open.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Notizi.Services;

namespace Notizi.Views;

/// <summary>Einstellungen des Programms.</summary>
public sealed class SettingsWindow : Window
{
    /// <summary>
    /// The constructor creates these controls once from the current settings, and Apply reads them
    /// back, so each field must be assigned before Apply or RefreshApiState can run.
    /// </summary>
    private readonly ComboBox _theme, _fontFamily;
    private readonly TextBox _fontSize;
    private readonly CheckBox _restoreNotes;
    private readonly ComboBox _lastNote;
    private readonly ComboBox _shotDefault;
    private readonly CheckBox _shotCursor;
    private readonly CheckBox _autostart;
    private readonly CheckBox _trackSources;
    private readonly CheckBox _confirmDelete, _confirmArchive;
    private readonly TextBox _attachmentWarn;
    private readonly CheckBox _autoPurge;
    private readonly TextBox _retentionDays;
    private readonly CheckBox _apiEnabled;
    private readonly TextBox _apiPort;
    private readonly TextBlock _apiStatus;
    private readonly Button _pairButton;
    private readonly ListBox _pairedList;
    /// <summary>
    /// Created anew on every StartPairing and stopped by StopPairing and Apply, so at most one
    /// timer from this window is meant to tick at a time.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _pairTimer;
    private readonly TextBox _hotkeyNew, _hotkeyOverview, _hotkeyShot;
    private readonly CheckBox _hotkeysEnabled;
    private readonly TextBlock _hotkeyHint;

    /// <summary>
    /// Builds the layout top to bottom into one StackPanel. Event handlers are attached after each
    /// initial IsChecked value is set, so filling the controls does not raise Checked and does not
    /// save anything.
    /// </summary>
    public SettingsWindow(Window? owner = null)
    {
        Title = "Einstellungen";
        Width = 560; SizeToContent = SizeToContent.Height;
        MaxHeight = 780;
        ResizeMode = ResizeMode.NoResize;
        Owner = owner;
        // With an owner the dialog opens centred over it, otherwise in the middle of the screen.
        WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(0xF5, 0xF5, 0xF5));
        FontFamily = new FontFamily("Segoe UI");
        ShowInTaskbar = false;
        Icon = IconFactory.AppIconSource;

        var root = new StackPanel { Margin = new Thickness(18) };

        // Fehlt die Bilddatei, bleibt der Kopf ohne Logo.
        try
        {
            root.Children.Add(new Image
            {
                Source = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri("pack://application:,,,/logo.png")),
                Height = 54, HorizontalAlignment = HorizontalAlignment.Left,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(0, 0, 0, 6),
            });
        }
        catch { }

        root.Children.Add(Section("Darstellung"));
        _theme = new ComboBox();
        _theme.Items.Add("Wie Windows");
        _theme.Items.Add("Hell");
        _theme.Items.Add("Dunkel");
        // The item order must match the numeric values of ThemeMode, because the index is cast
        // straight from the enum here and cast back in Apply.
        _theme.SelectedIndex = (int)AppSettings.Current.Theme;
        root.Children.Add(Row("Farbschema", _theme));

        _fontFamily = new ComboBox();
        foreach (var f in new[] { "Segoe UI", "Calibri", "Arial", "Verdana", "Georgia", "Consolas", "Cascadia Mono" })
            _fontFamily.Items.Add(f);
        // The list only offers suggestions. Because the box is editable, any family name can be
        // typed, and Apply ignores an entry that is empty after trimming.
        _fontFamily.Text = AppSettings.Current.EditorFontFamily;
        _fontFamily.IsEditable = true;
        root.Children.Add(Row("Schriftart im Editor", _fontFamily));

        // "0.#" shows at most one decimal in the current culture, so 10.5 can appear as "10,5".
        // Apply therefore swaps the comma for a dot before parsing with the invariant culture.
        _fontSize = new TextBox { Text = AppSettings.Current.EditorFontSize.ToString("0.#") };
        root.Children.Add(Row("Schriftgröße", _fontSize, "Punkt"));

        root.Children.Add(Section("Verhalten"));
        _restoreNotes = new CheckBox { Content = "Offene Notizen beim Start wiederherstellen",
            IsChecked = AppSettings.Current.RestoreNotesOnStart };
        root.Children.Add(Indent(_restoreNotes));

        _lastNote = new ComboBox();
        _lastNote.Items.Add("Im Infobereich weiterlaufen");
        _lastNote.Items.Add("Programm beenden");
        // Standard: Notizi läuft im Infobereich weiter, wenn die letzte Notiz zu ist.
        _lastNote.SelectedIndex = AppSettings.Current.ExitWithLastNote ? 1 : 0;
        root.Children.Add(Row("Letzte Notiz geschlossen", _lastNote));
        root.Children.Add(Hint("Beim Beenden sind auch die Tastenkombinationen und die Anbindung der Browser-Erweiterung weg – beides braucht ein laufendes Programm. Sind Übersicht oder Einstellungen noch offen, bleibt das Programm ohnehin geöffnet."));

        // The autostart state comes from AutostartService rather than AppSettings, and Apply
        // writes it back through AutostartService.SetEnabled.
        _autostart = new CheckBox { Content = "Mit Windows starten", IsChecked = AutostartService.IsEnabled };
        root.Children.Add(Indent(_autostart));

        _confirmDelete = new CheckBox { Content = "Rückfrage vor dem Löschen",
            IsChecked = AppSettings.Current.ConfirmBeforeDelete };
        root.Children.Add(Indent(_confirmDelete));

        _confirmArchive = new CheckBox { Content = "Rückfrage vor dem Archivieren",
            IsChecked = AppSettings.Current.ConfirmBeforeArchive };
        root.Children.Add(Indent(_confirmArchive));

        root.Children.Add(Hint("Endgültiges Löschen aus dem Papierkorb fragt immer nach – das lässt sich nicht rückgängig machen."));

        _trackSources = new CheckBox
        {
            Content = "Herkunft eingefügter Inhalte als Badge merken",
            IsChecked = AppSettings.Current.TrackPasteSources,
        };
        root.Children.Add(Indent(_trackSources));
        root.Children.Add(Hint("Erkennt beim Einfügen die Webadresse (Browser), die Datei oder zumindest die Anwendung, aus der kopiert wurde."));

        _attachmentWarn = new TextBox { Text = AppSettings.Current.AttachmentWarnMegabytes.ToString() };
        root.Children.Add(Row("Rückfrage bei Anhängen ab", _attachmentWarn, "MB"));

        root.Children.Add(Section("Papierkorb"));
        _autoPurge = new CheckBox
        {
            Content = "Gelöschte Notizen automatisch endgültig entfernen",
            IsChecked = AppSettings.Current.AutoPurgeTrash,
        };
        // Das Feld für die Tage ist nur bedienbar, solange das
        // Kontrollkästchen gesetzt ist.
        _autoPurge.Checked   += (_, _) => _retentionDays.IsEnabled = true;
        _autoPurge.Unchecked += (_, _) => _retentionDays.IsEnabled = false;
        root.Children.Add(Indent(_autoPurge));
        _retentionDays = new TextBox { Text = AppSettings.Current.TrashRetentionDays.ToString() };
        // The initial IsChecked above was set before the handlers were attached, so the enabled
        // state of the days field has to be set here by hand.
        _retentionDays.IsEnabled = AppSettings.Current.AutoPurgeTrash;
        root.Children.Add(Row("Aufbewahren für", _retentionDays, "Tage"));
        root.Children.Add(Hint("Wird beim Start geprüft. Archivierte Notizen sind davon nicht betroffen – die bleiben dauerhaft erhalten."));

        root.Children.Add(Section("Screenshots"));
        _shotDefault = new ComboBox();
        foreach (var a in new[] { "Bearbeiten…", "Nur Zwischenablage", "In aktuelle Notiz", "Neue Notiz", "Speichern…" })
            _shotDefault.Items.Add(a);
        // Any unknown stored value, including "clipboard", falls to index 1. The switch in Apply
        // is the exact reverse, so both must change together if the item list changes.
        _shotDefault.SelectedIndex = AppSettings.Current.ScreenshotDefaultAction switch
        {
            "edit"        => 0,
            "currentnote" => 2,
            "newnote"     => 3,
            "saveas"      => 4,
            _             => 1,
        };
        root.Children.Add(Row("Enter im Auswahlrahmen", _shotDefault));
        root.Children.Add(Hint("Diese Aktion läuft, wenn nach dem Aufziehen eines Bereichs Enter gedrückt wird. Sie steht dort ganz links und ist hervorgehoben; ein Rechtsklick auf eine andere Schaltfläche ändert die Vorgabe auch direkt im Auswahlrahmen."));

        _shotCursor = new CheckBox { Content = "Mauszeiger mit aufnehmen",
            IsChecked = AppSettings.Current.ScreenshotIncludeCursor };
        root.Children.Add(Indent(_shotCursor));
        root.Children.Add(Hint("Der Zeiger steht an der Stelle, an der er beim Auslösen war – also dort, wo das Aufziehen begann."));

        root.Children.Add(Section("Browser-Erweiterung"));
        _apiEnabled = new CheckBox
        {
            Content = "Verbindungen von Browser-Erweiterungen annehmen",
            IsChecked = AppSettings.Current.LocalApiEnabled,
        };
        // Unlike most options, toggling this box saves the settings and restarts the API at once,
        // without waiting for "Speichern".
        _apiEnabled.Checked += (_, _) => ApplyApiSettings();
        _apiEnabled.Unchecked += (_, _) => ApplyApiSettings();
        root.Children.Add(Indent(_apiEnabled));

        root.Children.Add(Hint("Der Zugang gilt ausschließlich für 127.0.0.1 und ist von außen nicht erreichbar. Jede Erweiterung muss einmal ausdrücklich gekoppelt werden.\n\n" +
                "Die Kopplung gilt der Anwendung, nicht einer einzelnen Datenbank. Notizen aus dem Browser landen immer in der gerade aktiven " +
                "Datenbank – ein Wechsel dort ändert das Ziel, nicht die Kopplung."));

        _apiPort = new TextBox { Text = AppSettings.Current.LocalApiPort.ToString() };
        // A port typed into the box takes effect when focus leaves it, through the same immediate
        // save-and-restart path.
        _apiPort.LostFocus += (_, _) => ApplyApiSettings();
        root.Children.Add(Row("Port", _apiPort));

        _apiStatus = new TextBlock
        {
            Margin = new Thickness(4, 0, 0, 8),
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
        };
        root.Children.Add(_apiStatus);

        _pairButton = new Button
        {
            Content = "Kopplung für 2 Minuten freigeben",
            MinWidth = 240, Padding = new Thickness(12, 5, 12, 5),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(4, 0, 0, 10),
        };
        _pairButton.Click += (_, _) => StartPairing();
        root.Children.Add(_pairButton);

        root.Children.Add(new TextBlock
        {
            Text = "Gekoppelte Erweiterungen", Margin = new Thickness(4, 4, 0, 4), FontSize = 11.5,
            Foreground = new SolidColorBrush(Color.FromRgb(0x77, 0x77, 0x77)),
        });
        // Paired clients are shown by their Name. The empty-list placeholder is a TextBlock and
        // ignores this path.
        _pairedList = new ListBox { Height = 92, Margin = new Thickness(4, 0, 0, 8), DisplayMemberPath = nameof(Notizi.Models.PairedClient.Name) };
        root.Children.Add(_pairedList);
        var pairRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 0, 0, 6) };
        var copyToken = new Button { Content = "Token kopieren", MinWidth = 150, Padding = new Thickness(12, 5, 12, 5), ToolTip = "Notausgang, falls die Kopplung im Browser verlorenging" };
        copyToken.Click += (_, _) => CopyToken();
        pairRow.Children.Add(copyToken);
        var removePair = new Button { Content = "Kopplung aufheben", MinWidth = 170, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(8, 0, 0, 0) };
        removePair.Click += (_, _) => RemovePairing();
        pairRow.Children.Add(removePair);
        root.Children.Add(pairRow);

        root.Children.Add(Hint("Einrichtung in Chrome: chrome://extensions öffnen, Entwicklermodus einschalten, „Entpackte Erweiterung laden“ und den Ordner browser-extension auswählen. Danach hier freigeben und im Popup der Erweiterung auf „Koppeln“ klicken."));

        // Must come after every API control above exists, because RefreshApiState sets the state
        // of the port box, the pairing button, the status line and the list.
        RefreshApiState();

        root.Children.Add(Section("Systemweite Tastenkombinationen"));
        _hotkeysEnabled = new CheckBox { Content = "Tastenkombinationen aktiv", IsChecked = AppSettings.Current.HotkeysEnabled };
        root.Children.Add(Indent(_hotkeysEnabled));

        _hotkeyNew  = new TextBox { Text = AppSettings.Current.HotkeyNewNote };
        _hotkeyOverview = new TextBox { Text = AppSettings.Current.HotkeyOverview };
        _hotkeyShot = new TextBox { Text = AppSettings.Current.HotkeyScreenshot };
        root.Children.Add(Row("Neue Notiz", _hotkeyNew));
        root.Children.Add(Row("Alle Notizen", _hotkeyOverview));
        root.Children.Add(Row("Screenshot", _hotkeyShot));
        _hotkeyHint = new TextBlock
        {
            Text = "Schreibweise: Strg+Alt+N, Ctrl+Shift+F9, Win+Alt+K. Win+N geht nicht – das ist von Windows reserviert.",
            TextWrapping = TextWrapping.Wrap, FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromRgb(0x80, 0x80, 0x80)),
            Margin = new Thickness(4, 2, 0, 0),
        };
        root.Children.Add(_hotkeyHint);

        var bar = new StackPanel { Margin = new Thickness(0, 18, 0, 0) };
        bar.Children.Add(new Border
        {
            Height = 1, Background = new SolidColorBrush(Color.FromRgb(0xDD, 0xDD, 0xDD)),
            Margin = new Thickness(0, 0, 0, 10),
        });

        // Versionsangabe; ein Klick kopiert sie in die Zwischenablage.
        var versionText = new TextBlock
        {
            Text = "notizi " + BuildInfo.Display,
            FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88)),
            Cursor = System.Windows.Input.Cursors.Hand,
            Margin = new Thickness(2, 0, 0, 10),
            ToolTip = "Klicken, um die Versionsangabe zu kopieren",
        };
        // A click copies the version string and adds a "kopiert" note to the label. If the
        // clipboard fails, the label stays unchanged.
        versionText.MouseLeftButtonUp += (_, _) =>
        {
            try { Clipboard.SetText("notizi " + BuildInfo.Display);
                  versionText.Text = "notizi " + BuildInfo.Display + "  –  kopiert"; }
            catch { }
        };
        bar.Children.Add(versionText);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        var databases = new Button { Content = "Datenbanken…", MinWidth = 120, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 0),
                               HorizontalAlignment = HorizontalAlignment.Left };
        // Opens the database dialog modally over this window, and the settings dialog stays open
        // behind it.
        databases.Click += (_, _) => new DatabasesWindow { Owner = this }.ShowDialog();
        var ok = new Button { Content = "Speichern", MinWidth = 110, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
        // "Abbrechen" (IsCancel) closes without Apply. API changes already made through
        // ApplyApiSettings are saved by then and stay in effect.
        ok.Click += (_, _) => Apply();
        var cancel = new Button { Content = "Abbrechen", MinWidth = 100, Padding = new Thickness(12, 5, 12, 5), IsCancel = true };
        buttons.Children.Add(databases);
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        bar.Children.Add(buttons);
        root.Children.Add(bar);

        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = root };

        // Nach dem Schließen prüfen, ob das Programm sich beenden soll –
        // es soll nicht nur deshalb weiterlaufen, weil dieses Fenster
        // offen war.
        Closed += static (_, _) => NoteWindowManager.CheckAutoExit();
    }

    /// <summary>
    /// Stores the checkbox state and accepts the port only in 1025–65535. For example, "8080" is
    /// taken, while "80" or "abc" leave the previous port in place. It then saves, calls
    /// App.Api.Start and redraws the status.
    /// </summary>
    private void ApplyApiSettings()
    {
        AppSettings.Current.LocalApiEnabled = _apiEnabled.IsChecked == true;
        if (int.TryParse(_apiPort.Text, out var port) && port is > 1024 and < 65536)
            AppSettings.Current.LocalApiPort = port;
        AppSettings.Current.Save();
        App.Api.Start();
        RefreshApiState();
    }

    /// <summary>
    /// Enables the port, pairing and list controls only while the API is switched on, then shows
    /// one of three states: switched off, running with its port, or failed with App.Api.LastError.
    /// </summary>
    private void RefreshApiState()
    {
        var enabled = AppSettings.Current.LocalApiEnabled;
        _apiPort.IsEnabled = enabled;
        _pairButton.IsEnabled = enabled;
        _pairedList.IsEnabled = enabled;

        if (!enabled)
        {
            _apiStatus.Text = "Abgeschaltet.";
            _apiStatus.Foreground = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88));
        }
        else if (App.Api.IsRunning)
        {
            _apiStatus.Text = $"Aktiv auf 127.0.0.1:{AppSettings.Current.LocalApiPort}";
            _apiStatus.Foreground = new SolidColorBrush(Color.FromRgb(0x2E, 0x7D, 0x32));
        }
        else
        {
            _apiStatus.Text = $"Konnte nicht starten: {App.Api.LastError ?? "unbekannter Fehler"}  – vermutlich ist der Port belegt. Anderen Port versuchen.";
            _apiStatus.Foreground = new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28));
        }

        // The selection is kept aside because the list is rebuilt below. It can only be restored
        // when the same client object is still in the settings list.
        var selected = _pairedList.SelectedItem;
        // ItemsSource is cleared before Items.Clear because WPF does not allow the Items
        // collection to change while an ItemsSource is bound.
        _pairedList.ItemsSource = null;
        _pairedList.Items.Clear();
        // With no clients, a grey placeholder row is added. It is not a PairedClient, so CopyToken
        // and RemovePairing treat it like an empty selection.
        if (AppSettings.Current.PairedClients.Count == 0)
            _pairedList.Items.Add(new TextBlock { Text = "  noch keine Erweiterung gekoppelt",
                Foreground = new SolidColorBrush(Color.FromRgb(0x99, 0x99, 0x99)), FontStyle = FontStyles.Italic });
        else
        {
            // Rebinding the settings list itself, after the null assignment, makes the ListBox
            // read it again, so additions and removals show up.
            _pairedList.ItemsSource = AppSettings.Current.PairedClients;
            _pairedList.SelectedItem = selected;
        }
    }

    /// <summary>
    /// Toggles the time-limited pairing window. The first click applies the current API settings
    /// and opens it for two minutes, and a second click while it is open closes it.
    /// </summary>
    private void StartPairing()
    {
        // Ein zweiter Klick beendet die laufende Freigabe.
        if (LocalApiServer.PairingOpen)
        {
            StopPairing();
            return;
        }

        // Unmittelbar vor dem Freigeben übernehmen, damit ein gerade
        // geänderter Port sofort gilt.
        ApplyApiSettings();
        // If the server did not start, for example on a busy port, pairing is not opened. The
        // error text from RefreshApiState is already showing.
        if (!App.Api.IsRunning) return;
        LocalApiServer.OpenPairingWindow(TimeSpan.FromMinutes(2));

        // A timer left from an earlier run is stopped before a new one replaces it, so two timers
        // cannot update the button at once.
        _pairTimer?.Stop();
        _pairTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _pairTimer.Tick += (_, _) =>
        {
            // Once LocalApiServer reports the window closed, whether by timeout or otherwise, the
            // timer shuts itself down through StopPairing.
            if (!LocalApiServer.PairingOpen) { StopPairing(); return; }
            // The list is refreshed on every tick so that a client that pairs in the meantime
            // appears. The status text set there is then overwritten below.
            RefreshApiState();
            var left = LocalApiServer.PairingRemaining;
            // The remaining time is shown as minutes and zero-padded seconds. For example, 95
            // seconds left gives "1:35".
            _pairButton.Content = $"Warte auf Anfrage – noch {left.Minutes}:{left.Seconds:00}  ·  Abbrechen";
            _pairButton.ToolTip = "Erneut klicken beendet die Freigabe sofort.";
            _apiStatus.Text = "Jetzt im Browser auf „Koppeln“ klicken. Die Rückfrage erscheint als eigenes Fenster im Vordergrund.";
            _apiStatus.Foreground = new SolidColorBrush(Color.FromRgb(0x0B, 0x6B, 0xCB));
        };
        _pairTimer.Start();
    }

    /// <summary>
    /// Notausgang für den Fall, dass die Kopplung im Browser verlorengeht:
    /// das Token lässt sich von Hand eintragen.
    /// </summary>
    private void CopyToken()
    {
        // Both an empty selection and the placeholder row fail this type test and only get an
        // information box.
        if (_pairedList.SelectedItem is not Notizi.Models.PairedClient c)
        {
            MessageBox.Show(this, "Bitte zuerst eine Kopplung in der Liste auswählen.",
                "Token kopieren", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            // Clipboard access can throw, for example when another process holds the clipboard, so
            // the error message is shown instead of letting the exception escape.
            Clipboard.SetText(c.Token);
            MessageBox.Show(this,
                "Token in der Zwischenablage.\n\nIn der Erweiterung unter dem Zahnrad in das Feld „Token“ einfügen und speichern.",
                "Token kopieren", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Kopieren fehlgeschlagen:\n" + ex.Message,
                "Token kopieren", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Stops the countdown, closes the pairing window in LocalApiServer, restores the button
    /// caption and redraws the API state.
    /// </summary>
    private void StopPairing()
    {
        _pairTimer?.Stop();
        LocalApiServer.ClosePairingWindow();
        _pairButton.Content = "Kopplung für 2 Minuten freigeben";
        RefreshApiState();
    }

    private void RemovePairing()
    {
        // Does nothing without a real PairedClient selected, and the user must confirm with Yes
        // before anything is removed.
        if (_pairedList.SelectedItem is not Notizi.Models.PairedClient c) return;
        if (MessageBox.Show(this, $"Kopplung mit „{c.Name}“ aufheben?\n\nDie Erweiterung kann danach keine Notizen mehr anlegen.",
                "Kopplung aufheben", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // The shared list is locked while entries are removed. Every entry with the selected Id is
        // removed, then the settings are saved and the list redrawn.
        lock (AppSettings.Current.PairedClients) AppSettings.Current.PairedClients.RemoveAll(x => x.Id == c.Id);
        AppSettings.Current.Save();
        RefreshApiState();
    }

    /// <summary>
    /// Copies every control into AppSettings.Current and saves once. It then ends pairing, restarts
    /// the API, reloads the hotkeys, refreshes the tray menu and redraws every open note window.
    /// </summary>
    private void Apply()
    {
        var s = AppSettings.Current;
        // Math.Max guards against SelectedIndex -1 (nothing selected), which would otherwise cast
        // to an invalid theme value.
        s.Theme = (ThemeMode)Math.Max(0, _theme.SelectedIndex);
        var fontFamily = _fontFamily.Text.Trim();
        if (fontFamily.Length > 0) s.EditorFontFamily = fontFamily;
        // Unparsable text keeps the old size. Parsed values are limited to 8–40, so "5" becomes 8
        // and "72" becomes 40.
        if (double.TryParse(_fontSize.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var fontSize))
            s.EditorFontSize = Math.Clamp(fontSize, 8, 40);
        s.RestoreNotesOnStart  = _restoreNotes.IsChecked == true;
        s.ExitWithLastNote     = _lastNote.SelectedIndex == 1;
        s.ScreenshotIncludeCursor = _shotCursor.IsChecked == true;
        s.ScreenshotDefaultAction = _shotDefault.SelectedIndex switch
        {
            0 => "edit",
            2 => "currentnote",
            3 => "newnote",
            4 => "saveas",
            _ => "clipboard",
        };
        s.TrackPasteSources      = _trackSources.IsChecked == true;
        s.ConfirmBeforeDelete    = _confirmDelete.IsChecked == true;
        s.ConfirmBeforeArchive   = _confirmArchive.IsChecked == true;
        // An unparsable value keeps the old limit. A number outside 1–2000 MB is clamped, so "0"
        // stores 1.
        if (int.TryParse(_attachmentWarn.Text, out var warnMegabytes)) s.AttachmentWarnMegabytes = Math.Clamp(warnMegabytes, 1, 2000);
        s.AutoPurgeTrash         = _autoPurge.IsChecked == true;
        // The retention period is limited to 1–3650 days, and text that is not a number leaves the
        // old value.
        if (int.TryParse(_retentionDays.Text, out var retentionDays)) s.TrashRetentionDays = Math.Clamp(retentionDays, 1, 3650);
        s.HotkeysEnabled         = _hotkeysEnabled.IsChecked == true;
        // Hotkey strings are only trimmed here. Whether they can be registered shows up after
        // Hotkeys.Reload through the Failed list.
        s.HotkeyNewNote          = _hotkeyNew.Text.Trim();
        s.HotkeyOverview         = _hotkeyOverview.Text.Trim();
        s.HotkeyScreenshot       = _hotkeyShot.Text.Trim();
        s.LocalApiEnabled        = _apiEnabled.IsChecked == true;
        // Same port rule as ApplyApiSettings: values outside 1025–65535 or non-numbers keep the
        // stored port.
        if (int.TryParse(_apiPort.Text, out var port) && port is > 1024 and < 65536)
            s.LocalApiPort = port;
        AutostartService.SetEnabled(_autostart.IsChecked == true);
        s.Save();

        _pairTimer?.Stop();
        // Saving ends an open pairing window, even though the countdown timer has already been
        // stopped above.
        LocalApiServer.ClosePairingWindow();
        App.Api.Start();
        TrayIconService.Hotkeys?.Reload();
        TrayIconService.Instance?.RefreshMenu();
        foreach (var w in NoteWindowManager.OpenWindows) w.RefreshAppearance();

        // When no hotkey service exists, an empty list stands in, so no warning is shown.
        var failed = TrayIconService.Hotkeys?.Failed ?? new();
        if (failed.Count > 0)
            MessageBox.Show(this,
                "Diese Tastenkombinationen sind von einem anderen Programm belegt und wurden nicht übernommen:\n\n  " +
                string.Join("\n  ", failed), "Einstellungen", MessageBoxButton.OK, MessageBoxImage.Warning);

        // Setting DialogResult closes the window and reports success to the caller of ShowDialog.
        DialogResult = true;
    }

    /// <summary>
    /// Bold section heading with extra space above it, used to separate the groups of options.
    /// </summary>
    private static TextBlock Section(string caption) => new()
    {
        Text = caption, FontWeight = FontWeights.SemiBold, FontSize = 13.5,
        Margin = new Thickness(0, 16, 0, 8), Foreground = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33)),
    };

    /// <summary>
    /// Lays out a label in a fixed 210-pixel column, the control in the remaining width, and an
    /// optional unit text in an auto-sized third column.
    /// </summary>
    private static UIElement Row(string label, FrameworkElement control, string? unit = null)
    {
        var g = new Grid { Margin = new Thickness(4, 0, 0, 6) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var l = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55)) };
        Grid.SetColumn(l, 0); g.Children.Add(l);
        // Einheitliche Höhe und mittige Schrift für alle Felder.
        control.Height = 26;
        control.VerticalAlignment = VerticalAlignment.Center;
        if (control is TextBox tb) tb.VerticalContentAlignment = VerticalAlignment.Center;
        if (control is ComboBox cb) cb.VerticalContentAlignment = VerticalAlignment.Center;
        Grid.SetColumn(control, 1); g.Children.Add(control);
        if (unit is not null)
        {
            var u = new TextBlock { Text = unit, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0), Foreground = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88)) };
            Grid.SetColumn(u, 2); g.Children.Add(u);
        }
        return g;
    }

    /// <summary>
    /// Gives a standalone control the same left indent and bottom gap as the rows, and returns it
    /// so it can be added inline.
    /// </summary>
    private static UIElement Indent(FrameworkElement element)
    { element.Margin = new Thickness(4, 0, 0, 6); return element; }

    /// <summary>
    /// The negative top margin pulls the small grey hint up under the control it explains.
    /// </summary>
    private static TextBlock Hint(string text) => new()
    {
        Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 11,
        Margin = new Thickness(4, -2, 0, 8), Foreground = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88)),
    };
}
