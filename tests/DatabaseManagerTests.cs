/*
 * Runs the static DatabaseManager through a full profile lifecycle against a throwaway AppData: it
 * adds two profiles, switches to one, removes the active one and then tries to remove the last.
 * Handlers on the static closing and switched events record the order of notifications. They are
 * detached in finally so later tests never see them. The "Settings" collection stops xUnit from
 * running these tests in parallel with the other tests that touch the shared settings.
 */
using System.Text.Json;
using Notizi.Services;
using Xunit;

[Collection("Settings")]
public sealed class DatabaseManagerTests
{
    [Fact]
    public void Profiles_are_added_switched_and_removed()
    {
        using var data = new AppData();
        // Settings are loaded before Initialize, and the profile they make active is kept as first
        // so the fallback can be checked later.
        AppSettings.Load();
        DatabaseManager.Initialize();
        var first = AppSettings.Current.ActiveProfile;
        var other = DatabaseManager.AddProfile("Andere", Path.Combine(data.Root, "andere.db"));
        var work = DatabaseManager.AddProfile("Arbeit", Path.Combine(data.Root, "arbeit.db"));

        var events = new List<string>();
        Action closing = () => events.Add("closing"), switched = () => events.Add("switched");
        DatabaseManager.DatabaseClosing += closing;
        DatabaseManager.DatabaseSwitched += switched;
        try
        {
            DatabaseManager.SwitchTo(work);
            // Closing is raised before switched, so listeners can let go of the old database
            // before the new one is in place.
            Assert.Equal(["closing", "switched"], events);
            Assert.Equal(work.Path, DatabaseManager.Current.DatabasePath);
            Assert.True(File.Exists(work.Path));
            // The switch is also written to the settings file as ActiveProfileId, not only kept in
            // memory.
            using (var json = JsonDocument.Parse(File.ReadAllText(AppSettings.SettingsPath)))
                Assert.Equal(work.Id, json.RootElement.GetProperty("ActiveProfileId").GetString());

            // Removing the active profile falls back to the first one.
            DatabaseManager.RemoveProfile(work);
            Assert.Equal(first.Id, AppSettings.Current.ActiveProfileId);
            Assert.Equal(first.Path, DatabaseManager.Current.DatabasePath);
            Assert.Equal(["closing", "switched", "closing", "switched"], events);

            // The last profile can't be removed.
            DatabaseManager.RemoveProfile(other);
            // After other is removed, first is the only profile left, so this removal is refused
            // and exactly one profile remains.
            DatabaseManager.RemoveProfile(first);
            Assert.Equal(first.Id, Assert.Single(AppSettings.Current.Profiles).Id);
        }
        finally
        {
            DatabaseManager.DatabaseClosing -= closing;
            DatabaseManager.DatabaseSwitched -= switched;
        }
    }
}
