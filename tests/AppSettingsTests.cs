using Notizi.Models;
using Notizi.Services;
using Xunit;

[Collection("Settings")]
public class AppSettingsTests
{
    [Fact]
    public void SaveAndLoad_KeepTheValues_AndLoadCreatesTheDefaultProfile()
    {
        using var appData = new AppData();
        var saved = new AppSettings { TrashRetentionDays = 7, Theme = ThemeMode.Dark };
        saved.PairedClients.Add(new PairedClient { Name = "Firefox", Token = "t" });
        saved.Save();

        // Load reads the file just saved into Current; nothing before it set Current.
        AppSettings.Load();
        var profile = AppSettings.Current.ActiveProfile;
        // The saved settings held no profile, so Load adds one named Standard at notizi/notes.db
        // under the data folder.
        Assert.Equal(("Standard", Path.Combine(appData.Root, "notizi", "notes.db")), (profile.Name, profile.Path));
        Assert.Equal((7, ThemeMode.Dark), (AppSettings.Current.TrashRetentionDays, AppSettings.Current.Theme));
        Assert.Equal("Firefox", Assert.Single(AppSettings.Current.PairedClients).Name);

        // Saving and loading again must keep that one profile and its Id, not add a second
        // default.
        AppSettings.Current.Save(); // replaces the existing file
        AppSettings.Load();
        Assert.Equal(profile.Id, Assert.Single(AppSettings.Current.Profiles).Id);
    }

    [Fact]
    public void BrokenSettingsFile_GivesTheDefaults()
    {
        using var appData = new AppData();
        Directory.CreateDirectory(AppSettings.AppDataDirectory);
        // The JSON is cut off, so even the readable 5 must not survive; Load falls back to all
        // defaults.
        File.WriteAllText(AppSettings.SettingsPath, "{ \"TrashRetentionDays\": 5, kaputt");

        AppSettings.Load();

        Assert.Equal(30, AppSettings.Current.TrashRetentionDays);
        Assert.Equal("Standard", Assert.Single(AppSettings.Current.Profiles).Name);
    }

    [Fact]
    public void Load_MovesTheOldStickyNotesFolder_AndRepointsItsProfiles()
    {
        using var appData = new AppData();
        var legacy = Directory.CreateDirectory(Path.Combine(appData.Root, "StickyNotes")).FullName;
        var elsewhere = Path.Combine(appData.Root, "woanders.db");
        File.WriteAllText(Path.Combine(legacy, "notes.db"), "db");
        var old = new AppSettings { TrashRetentionDays = 9 };
        old.Profiles.Add(new DatabaseProfile { Name = "Alt", Path = Path.Combine(legacy, "notes.db") });
        old.Profiles.Add(new DatabaseProfile { Name = "Fremd", Path = elsewhere });
        File.WriteAllText(Path.Combine(legacy, "settings.json"), System.Text.Json.JsonSerializer.Serialize(old));

        AppSettings.Load();

        Assert.Equal("db", File.ReadAllText(Path.Combine(AppSettings.AppDataDirectory, "notes.db")));
        // The old database is copied, not moved: the original file stays.
        Assert.True(File.Exists(Path.Combine(legacy, "notes.db")));
        Assert.Equal(9, AppSettings.Current.TrashRetentionDays);
        // Only paths inside the old folder are rewritten; the foreign path and the profile order
        // stay.
        Assert.Equal([Path.Combine(AppSettings.AppDataDirectory, "notes.db"), elsewhere], AppSettings.Current.Profiles.Select(p => p.Path));
    }
}
