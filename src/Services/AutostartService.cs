/*
 * Turns launching at Windows logon on or off through a value under the current user's Run registry
 * key, which starts the executable with --tray.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace Notizi.Services;

public static class AutostartService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "notizi";
    private const string LegacyValueName = "StickyNotesDB";

    public static string ExecutablePath =>
        Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName ?? "";

    public static bool IsEnabled
    {
        get
        {
            try
            {
                // Any registry failure reads as disabled; only the value's presence is checked,
                // not whether it points at this executable.
                using var key = Registry.CurrentUser.OpenSubKey(RunKey, false);
                return key?.GetValue(ValueName) != null;
            }
            catch { return false; }
        }
    }

    public static void SetEnabled(bool enabled)
    {
        try
        {
            // CreateSubKey covers a missing Run key.
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, true)
                ?? Registry.CurrentUser.CreateSubKey(RunKey);
            if (key == null) return;

            // Einmalige Umstellung: der Eintrag hiess frueher "StickyNotesDB".
            if (key.GetValue(LegacyValueName) != null) key.DeleteValue(LegacyValueName, false);

            // The path is quoted so spaces in it survive on the command line.
            if (enabled)
                key.SetValue(ValueName, "\"" + ExecutablePath + "\" --tray");
            else if (key.GetValue(ValueName) != null)
                key.DeleteValue(ValueName, false);
        }
        catch { }
    }
}
