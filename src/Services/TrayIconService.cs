/*
 * Puts the app's icon in the Windows notification area and routes its clicks and menu entries to
 * note windows, the overview, settings, imports and database switching. The constructor publishes
 * the instance through Instance, and Install must be called before RefreshMenu does anything.
 * RefreshMenu builds a new context menu each time from the current settings and profiles. It is
 * called again after profile switches and after the settings or database dialogs close. At most
 * one overview window is kept in _overview and reused while it is loaded.
 */
using System.Windows;
using Notizi.Models;
using Notizi.Views;
using WinForms = System.Windows.Forms;

namespace Notizi.Services;

/// <summary>
/// Tray icon for host process. Left click: bring all notes to front.
/// Right click: context menu. Double click: open overview window.
/// </summary>
public sealed class TrayIconService : IDisposable
{
    /// <summary>
    /// Null until Install runs and again after Dispose; every member that uses it checks for null
    /// first.
    /// </summary>
    WinForms.NotifyIcon? _icon;
    /// <summary>
    /// Set to null by the window's Closed handler, so a non-null value may still refer to a window
    /// that is not yet loaded; callers therefore also test IsLoaded.
    /// </summary>
    OverviewWindow? _overview;

    /// <summary>
    /// Set after startup to the hotkey service, so the menu can mark combinations
    /// the system refused to register.
    /// </summary>
    public static GlobalHotkeyService? Hotkeys { get; set; }

    public static TrayIconService? Instance { get; private set; }

    public TrayIconService() => Instance = this;

    public void Install()
    {
        _icon = new WinForms.NotifyIcon
        {
            Icon = IconFactory.AppIcon,
            Visible = true,
            Text = $"notizi – {DatabaseManager.ActiveProfile.Name}"
        };

        _icon.MouseClick += (_, e) =>
        {
            // Only the left button acts here; the right button opens the context menu.
            if (e.Button == WinForms.MouseButtons.Left)
                NoteWindowManager.BringAllToFront();
        };
        _icon.DoubleClick += (_, _) => ShowOverview();

        RefreshMenu();
    }

    /// <summary>Rebuilds the context menu (e.g. after changing database profile).</summary>
    public void RefreshMenu()
    {
        if (_icon is null) return;
        // Also writes the version into the tooltip, which Install set without it. Truncate caps
        // the text at 63 characters.
        _icon.Text = Truncate($"notizi {BuildInfo.Version} – {DatabaseManager.ActiveProfile.Name}", 63);

        var menu = new WinForms.ContextMenuStrip { ShowImageMargin = false };

        // Entries show their key combination; one the system refused is marked as taken.
        menu.Items.Add(WithShortcut("Neue Notiz", AppSettings.Current.HotkeyNewNote),
            null, (_, _) => NoteWindowManager.CreateNote());
        menu.Items.Add(WithShortcut("Alle Notizen…", AppSettings.Current.HotkeyOverview),
            null, (_, _) => ShowOverview());
        menu.Items.Add(WithShortcut("Screenshot aufnehmen", AppSettings.Current.HotkeyScreenshot),
            null, (_, _) => ScreenshotService.CaptureAndHandle());
        menu.Items.Add(new WinForms.ToolStripSeparator());

        var dbMenu = new WinForms.ToolStripMenuItem("Datenbank");
        // Each profile's entry is checked when it is the active one. Each click handler captures
        // its own profile, because foreach gives every pass a fresh variable.
        foreach (var profile in AppSettings.Current.Profiles)
        {
            var item = new WinForms.ToolStripMenuItem(profile.Name)
            {
                Checked = profile.Id == AppSettings.Current.ActiveProfileId,
                CheckOnClick = false,
                ToolTipText = profile.Path
            };
            item.Click += (_, _) => SwitchDatabase(profile);
            dbMenu.DropDownItems.Add(item);
        }
        dbMenu.DropDownItems.Add(new WinForms.ToolStripSeparator());
        dbMenu.DropDownItems.Add("Datenbanken verwalten…", null,
            (_, _) => ShowDatabases());
        menu.Items.Add(dbMenu);

        var import = new WinForms.ToolStripMenuItem("Importieren");
        import.DropDownItems.Add("Markdown importieren…", null,
            (_, _) => ImportCommands.ImportFiles(_overview?.IsLoaded == true ? _overview : null));
        import.DropDownItems.Add("OneNote-Datei importieren…", null,
            (_, _) => ImportCommands.ImportOneNote(_overview?.IsLoaded == true ? _overview : null));
        menu.Items.Add(import);

        menu.Items.Add("Einstellungen…", null,
            (_, _) => ShowSettings());

        var versionItem = new WinForms.ToolStripMenuItem($"Version {BuildInfo.Display}")
        {
            Enabled = true,
            ToolTipText = "Anklicken kopiert die Versionsangabe"
        };
        versionItem.Click += (_, _) =>
        {
            // Errors from the clipboard are swallowed, so the click then silently does nothing.
            try { Clipboard.SetText($"notizi {BuildInfo.Display}"); } catch { }
        };
        menu.Items.Add(versionItem);

        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add("Beenden", null, (_, _) =>
        {
            // Notes are saved before the closing flag is set and shutdown starts.
            NoteWindowManager.SaveAll();
            NoteWindowManager.AppClosing = true;
            System.Windows.Application.Current.Shutdown();
        });

        // Each refresh creates a new menu, so the previous one is disposed before it is replaced.
        _icon.ContextMenuStrip?.Dispose();
        _icon.ContextMenuStrip = menu;
    }

    /// <summary>
    /// Menu label with its key combination: none if hotkeys are disabled or no
    /// combination is set, a "taken" note if the system refused to register it.
    /// </summary>
    static string WithShortcut(string label, string combination)
    {
        if (!AppSettings.Current.HotkeysEnabled || string.IsNullOrWhiteSpace(combination))
            return label;
        // A combination that failed to register keeps its original spelling. For example,
        // "Ctrl+Alt+N" shows as "(Ctrl+Alt+N belegt)".
        if (Hotkeys is not null && Hotkeys.Failed.Contains(combination))
            return $"{label}   ({combination} belegt)";
        // Otherwise "Ctrl" is shown as "Strg". For example, "Ctrl+Alt+N" becomes "Neue Notiz
        // Strg+Alt+N".
        return $"{label}   {combination.Replace("Ctrl", "Strg")}";
    }

    /// <summary>
    /// The ellipsis counts toward max. A 70-character string becomes its first 62 characters plus
    /// "…", 63 in total.
    /// </summary>
    static string Truncate(string s, int max) =>
        s.Length > max ? s[..(max - 1)] + "…" : s;

    void SwitchDatabase(DatabaseProfile profile)
    {
        DatabaseManager.SwitchTo(profile);
        // The overview is reloaded only when it is open. The menu is then rebuilt so the check
        // mark moves to the new active profile.
        if (_overview?.IsLoaded == true)
            _overview.ReloadEverything();
        RefreshMenu();
    }

    public void ShowOverview()
    {
        // A WPF window that has been closed cannot be shown again, so a new one is created
        // whenever the stored window is not loaded.
        if (_overview is null || !_overview.IsLoaded)
        {
            _overview = new OverviewWindow();
            _overview.Closed += (_, _) => _overview = null;
            _overview.Show();
        }
        else
        {
            _overview.ReloadEverything();
        }

        // Activate alone does not restore a minimized window, so it is set to Normal first.
        if (_overview.WindowState == WindowState.Minimized)
            _overview.WindowState = WindowState.Normal;
        _overview.Activate();
    }

    public void ShowSettings()
    {
        var owner = _overview?.IsLoaded == true ? _overview : null;
        var dialog = new SettingsWindow(owner);
        dialog.ShowDialog();
        // The dialog is modal, so the menu and overview refresh only after it closes and pick up
        // any changed hotkeys or profiles.
        RefreshMenu();
        if (_overview?.IsLoaded == true)
            _overview.ReloadEverything();
    }

    public void ShowDatabases()
    {
        var dialog = new DatabasesWindow();
        dialog.ShowDialog();
        RefreshMenu();
        if (_overview?.IsLoaded == true)
            _overview.ReloadEverything();
    }

    public void Dispose()
    {
        if (_icon is null) return;
        // The icon is hidden before it is disposed. _icon is then cleared so that a second Dispose
        // returns early.
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
        _icon = null;
    }
}
