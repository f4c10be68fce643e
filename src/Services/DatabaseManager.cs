/*
 * Owns the single open NoteRepository for the active profile and replaces it when the user
 * switches, adds or removes profiles, saving AppSettings after each change. Initialize must run
 * after AppSettings.Load and before Current is read, or Current throws. A real switch raises
 * DatabaseClosing before the repository is replaced and DatabaseSwitched after the new one is open
 * and the choice saved.
 */
using System.IO;
using Notizi.Models;

namespace Notizi.Services;

/// <summary>
/// Haelt die aktive Repository-Instanz und verwaltet Profile zur Laufzeit.
/// Statische Fassade, damit Views ueber DatabaseManager.Current an die
/// aktuell aktive Datenbank gehen.
/// </summary>
public static class DatabaseManager
{
    private static NoteRepository? _current;

    public static NoteRepository Current =>
        _current ?? throw new InvalidOperationException("Es ist keine Datenbank geoeffnet.");

    public static DatabaseProfile ActiveProfile => AppSettings.Current.ActiveProfile;

    public static event Action? DatabaseSwitched;
    public static event Action? DatabaseClosing;

    public static void Initialize()
    {
        _current = new NoteRepository(AppSettings.Current.ActiveProfile.Path);
    }

    public static void SwitchTo(DatabaseProfile profile)
    {
        // If the full path matches the open database, only the active id is recorded; no events
        // fire and nothing is reopened. The comparison ignores case, so C:\A.db and c:\a.db count
        // as one file.
        if (_current != null && string.Equals(Path.GetFullPath(profile.Path), _current.DatabasePath,
                StringComparison.OrdinalIgnoreCase))
        {
            AppSettings.Current.ActiveProfileId = profile.Id;
            AppSettings.Current.Save();
            return;
        }

        // Raised while Current still returns the old repository, so handlers can still use it.
        DatabaseClosing?.Invoke();
        _current = new NoteRepository(profile.Path);
        AppSettings.Current.ActiveProfileId = profile.Id;
        AppSettings.Current.Save();
        DatabaseSwitched?.Invoke();
    }

    public static DatabaseProfile AddProfile(string name, string path)
    {
        // Stored fully qualified, which keeps SwitchTo's path comparison meaningful.
        var profile = new DatabaseProfile { Name = name, Path = Path.GetFullPath(path) };
        AppSettings.Current.Profiles.Add(profile);
        AppSettings.Current.Save();
        return profile;
    }

    public static void RemoveProfile(DatabaseProfile profile)
    {
        // The last profile can never be removed; the call just returns.
        if (AppSettings.Current.Profiles.Count <= 1) return;
        var isActive = profile.Id == AppSettings.Current.ActiveProfileId;
        AppSettings.Current.Profiles.RemoveAll(p => p.Id == profile.Id);
        if (isActive)
        {
            // The first remaining profile takes over; SwitchTo then reopens only if its path
            // differs from the open database.
            AppSettings.Current.ActiveProfileId = AppSettings.Current.Profiles.First().Id;
            AppSettings.Current.Save();
            SwitchTo(AppSettings.Current.ActiveProfile);
        }
        else
        {
            AppSettings.Current.Save();
        }
    }
}
