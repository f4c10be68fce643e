using System.Windows;
using Notizi.Services;

namespace Notizi;

/// <summary>
/// Start of notizi: settings, active database, tray icon, hotkeys, local API and the notes
/// that were open. The app lives in the tray and ends only through <see cref="Application.Shutdown()"/>.
/// </summary>
public partial class App : Application
{
    /// <summary>The one local HTTP API; it listens only while enabled in the settings.</summary>
    public static LocalApiServer Api { get; } = new();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        AppSettings.Load();
        DatabaseManager.Initialize();
        if (AppSettings.Current.AutoPurgeTrash)
            DatabaseManager.Current.PurgeTrashOlderThan(AppSettings.Current.TrashRetentionDays);

        // A switched database brings its own notes: close the old ones, open the new ones.
        DatabaseManager.DatabaseClosing += () => NoteWindowManager.SaveAndCloseAll(keepOpenFlag: true);
        DatabaseManager.DatabaseSwitched += () =>
        {
            NoteWindowManager.RestoreOpenNotes();
            TrayIconService.Instance?.RefreshMenu();
        };

        // Before the menu is built: it marks the combinations the system refused.
        TrayIconService.Hotkeys = new GlobalHotkeyService();
        var tray = new TrayIconService();
        tray.Install();

        Api.Start();

        if (AppSettings.Current.RestoreNotesOnStart)
            NoteWindowManager.RestoreOpenNotes();

        // "--tray" comes from the autostart entry: start quietly.
        if (!e.Args.Contains("--tray") && !AppSettings.Current.StartMinimizedToTray)
            tray.ShowOverview();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        NoteWindowManager.AppClosing = true;
        NoteWindowManager.SaveAll();
        Api.Stop();
        TrayIconService.Hotkeys?.Dispose();
        TrayIconService.Instance?.Dispose();
        base.OnExit(e);
    }
}
