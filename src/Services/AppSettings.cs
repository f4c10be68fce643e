/*
 * Holds the user's preferences as one JSON object in the per-user application data folder, exposed
 * through the static Current instance. Load first copies files over from the legacy folder when no
 * settings file exists yet, then deserializes, falling back to defaults on any read or parse
 * error. After that it repoints legacy database paths and guarantees at least one profile with a
 * valid active id. Save writes the whole instance through a temporary file so the settings file is
 * swapped in one step. Callers change Current and call Save themselves; nothing here saves
 * automatically.
 */
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Notizi.Models;

namespace Notizi.Services;

public sealed class AppSettings
{
    /// <summary>
    /// Enums are written as their names rather than numbers, so reordering ThemeMode members does
    /// not change how stored values are read back; indentation keeps the file editable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
        // Klarzeichen statt \u00e4-Escapes: editierbar, klare Diffs
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Replaced wholesale by Load; until Load runs it is a default instance with no profiles.
    /// </summary>
    public static AppSettings Current { get; private set; } = new();

    [JsonIgnore]
    public static string AppDataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "notizi");

    /// <summary>
    /// Source folder for the one-time copy and the prefix that RepointLegacyPaths swaps out of
    /// profile paths.
    /// </summary>
    [JsonIgnore]
    private static string LegacyDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "StickyNotes");

    [JsonIgnore]
    public static string SettingsPath => Path.Combine(AppDataDirectory, "settings.json");

    public static void Load()
    {
        // Must run before the existence check below, so the first start after the folder change
        // reads the copied settings instead of defaults.
        MigrateFromLegacy();
        try
        {
            if (File.Exists(SettingsPath))
            {
                var json = File.ReadAllText(SettingsPath);
                // A JSON literal null deserializes to null, which is mapped to defaults so Current
                // is never null.
                Current = JsonSerializer.Deserialize<AppSettings>(json, JsonOpts) ?? new AppSettings();
            }
        }
        catch
        {
            // Corrupt or unreadable files are not rethrown; any later Save overwrites them with
            // these defaults.
            Current = new AppSettings();
        }
        // Both fix-ups run on every path, including the defaults case, so a fresh start ends up
        // with a default notes.db profile active.
        Current.RepointLegacyPaths();
        Current.EnsureDefaultProfile();
    }

    /// <summary>
    /// Einmalige Umstellung des Anwendungsordners von "StickyNotes" auf "notizi":
    /// die Dateien werden kopiert (Altdateien bleiben unangetastet). Profile, deren Datenbank im
    /// alten Ordner liegt, werden danach auf den neuen Pfad gezeigt (RepointLegacyPaths).
    /// </summary>
    private static void MigrateFromLegacy()
    {
        try
        {
            // Once a settings file exists in the new folder, the copy is skipped, so it takes
            // effect at most once.
            if (File.Exists(SettingsPath)) return;
            if (!Directory.Exists(LegacyDirectory)) return;

            Directory.CreateDirectory(AppDataDirectory);
            // Only top-level files are copied; subfolders of the legacy directory are not.
            foreach (var file in Directory.GetFiles(LegacyDirectory))
            {
                var target = Path.Combine(AppDataDirectory, Path.GetFileName(file));
                // Files already present in the new folder win and are never overwritten.
                if (!File.Exists(target)) File.Copy(file, target);
            }
        }
        catch
        {
            // Migration ist Komfort; ein Fehler darf den Start nie blockieren.
        }
    }

    /// <summary>
    /// Zeigt Profile, deren Datenbank im ehemaligen "StickyNotes"-Ordner liegt, auf den neuen Pfad,
    /// sofern die Datei dort vorhanden ist; die Altdatei bleibt unangetastet.
    /// </summary>
    public void RepointLegacyPaths()
    {
        foreach (var profile in Profiles)
        {
            if (string.IsNullOrWhiteSpace(profile.Path)) continue;
            // The prefix test ignores case, matching how Windows treats paths.
            if (!profile.Path.StartsWith(LegacyDirectory, StringComparison.OrdinalIgnoreCase)) continue;
            // Only the legacy prefix is swapped, e.g. <legacy>\sub\a.db becomes <new>\sub\a.db;
            // when no copy exists there the profile keeps its old path.
            var moved = AppDataDirectory + profile.Path[LegacyDirectory.Length..];
            if (File.Exists(moved)) profile.Path = moved;
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(AppDataDirectory);
        var tmp = SettingsPath + ".tmp";
        // Writing the full text to a side file first means a failure while serializing or writing
        // leaves the current settings file untouched.
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonOpts));
        // Atomarer Austausch (einschliesslich einer evtl. defekten Altdatei): ein Crash
        // hinterlaesst entweder die alte oder die neue settings.json.
        if (File.Exists(SettingsPath))
        {
            // File.Replace needs an existing destination, hence the Move branch for the first
            // save; passing null keeps no backup copy.
            File.Replace(tmp, SettingsPath, null);
        }
        else
        {
            File.Move(tmp, SettingsPath);
        }
    }

    /// <summary>
    /// Runs from Load and on every ActiveProfile read, so afterwards the list is never empty and
    /// ActiveProfileId names an existing profile.
    /// </summary>
    public void EnsureDefaultProfile()
    {
        if (Profiles.Count == 0)
        {
            Profiles.Add(new DatabaseProfile { Name = "Standard", Path = Path.Combine(AppDataDirectory, "notes.db") });
        }
        // If the active profile was deleted from the list, its id no longer matches any entry and
        // the first profile becomes active.
        if (ActiveProfileId == null || Profiles.All(p => p.Id != ActiveProfileId))
            ActiveProfileId = Profiles[0].Id;
    }

    public DatabaseProfile ActiveProfile
    {
        // Reading this property may change Profiles and ActiveProfileId; First cannot fail because
        // EnsureDefaultProfile has just ensured a matching id.
        get { EnsureDefaultProfile(); return Profiles.First(p => p.Id == ActiveProfileId); }
    }

    // Nutzdaten
    public List<DatabaseProfile> Profiles { get; set; } = new();
    /// <summary>
    /// Refers to DatabaseProfile.Id; null until EnsureDefaultProfile assigns one.
    /// </summary>
    public string? ActiveProfileId { get; set; }

    // Laufzeit
    public bool RestoreNotesOnStart { get; set; } = true;

    public bool StartMinimizedToTray { get; set; } = true;

    public bool ExitWithLastNote { get; set; }
    public ThemeMode Theme { get; set; }
    /// <summary>
    /// Hex color string; it is the same value ColorToTintConverter falls back to when its input is
    /// not a string.
    /// </summary>
    public string DefaultNoteColor { get; set; } = "#FFC700";

    // Darstellung
    public string EditorFontFamily { get; set; } = "Segoe UI";
    public double EditorFontSize { get; set; } = 14;

    // Anhaenge
    public int AttachmentWarnMegabytes { get; set; } = 25;

    // Tastenkuerzel / Bildschirmfoto
    public bool HotkeysEnabled { get; set; } = true;
    public string HotkeyNewNote { get; set; } = "Ctrl+Alt+N";
    public string HotkeyOverview { get; set; } = "Ctrl+Alt+L";
    public string HotkeyScreenshot { get; set; } = "Ctrl+Alt+S";
    public string ScreenshotDefaultAction { get; set; } = "clipboard";
    public bool ScreenshotIncludeCursor { get; set; }

    // Uebersicht
    public int OverviewSortIndex { get; set; }

    // Verhalten
    public bool TrackPasteSources { get; set; } = true;
    public bool AutoPurgeTrash { get; set; } = true;
    public int TrashRetentionDays { get; set; } = 30;
    public bool ConfirmBeforeDelete { get; set; } = true;
    public bool ConfirmBeforeArchive { get; set; }

    /// <summary>
    /// Lokale HTTP-API. Standard aus.
    /// </summary>
    public bool LocalApiEnabled { get; set; }
    public int LocalApiPort { get; set; } = 47123;
    public List<PairedClient> PairedClients { get; set; } = new();
}
