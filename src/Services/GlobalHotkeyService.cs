using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;

namespace Notizi.Services;

/// <summary>
/// Systemweite Tastenkombinationen aus den Einstellungen (neue Notiz, Übersicht, Screenshot),
/// mit RegisterHotKey an einem unsichtbaren Nachrichtenfenster angemeldet.
/// </summary>
public sealed class GlobalHotkeyService : IDisposable
{
    /// <summary>
    /// Only WM_HOTKEY is handled; every other message passes through WndProc with handled left
    /// false.
    /// </summary>
    private const int WmHotkey = 0x0312;
    private const uint ModAlt = 0x1, ModControl = 0x2, ModShift = 0x4, ModWin = 0x8, ModNoRepeat = 0x4000;

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint key);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    // Message-only window (parent HWND_MESSAGE); it receives WM_HOTKEY.
    private readonly HwndSource _window = new(0, 0, 0, 0, 0, "notizi-hotkeys", new IntPtr(-3));

    // Hotkey id n runs _actions[n - 1].
    private readonly List<Action> _actions = new();

    /// <summary>Combinations that could not be read or that the system refused, spelt as in the settings.</summary>
    public List<string> Failed { get; } = new();

    public GlobalHotkeyService()
    {
        // The hook is attached before Reload, so no id is ever registered without a handler in
        // place.
        _window.AddHook(WndProc);
        Reload();
    }

    /// <summary>Unregisters everything and registers the combinations of the current settings.</summary>
    public void Reload()
    {
        // Ids restart at 1 on every reload, so the previous set is released first, and Failed
        // lists only this pass's results.
        Unregister();
        Failed.Clear();

        var settings = AppSettings.Current;
        if (!settings.HotkeysEnabled) return;
        Register(settings.HotkeyNewNote, () => NoteWindowManager.CreateNote());
        Register(settings.HotkeyOverview, () => TrayIconService.Instance?.ShowOverview());
        Register(settings.HotkeyScreenshot, ScreenshotService.CaptureAndHandle);
    }

    private void Register(string combination, Action action)
    {
        if (string.IsNullOrWhiteSpace(combination)) return;

        // The id is Count + 1, and the action is added only after success, so ids stay 1..Count
        // with no gaps. If the overview key is refused, the screenshot key gets id 2. ModNoRepeat
        // keeps a held combination from firing repeatedly.
        if (Parse(combination) is not var (modifiers, key)
            || !RegisterHotKey(_window.Handle, _actions.Count + 1, modifiers | ModNoRepeat, key))
        {
            Failed.Add(combination);
            return;
        }
        _actions.Add(action);
    }

    private void Unregister()
    {
        for (int id = 1; id <= _actions.Count; id++)
            UnregisterHotKey(_window.Handle, id);
        _actions.Clear();
    }

    /// <summary>"Strg+Alt+N", "Ctrl+Shift+F9", "Win+Alt+K": modifiers, then a letter, digit, F1–F24 or Key name.</summary>
    private static (uint Modifiers, uint Key)? Parse(string combination)
    {
        var parts = combination.Split('+').Select(p => p.Trim()).ToArray();
        uint modifiers = 0;
        // Every part except the last must be a modifier, and one unknown word rejects the whole
        // combination. Repeats are OR-ed, so "Ctrl+Ctrl+N" equals "Ctrl+N".
        foreach (var part in parts[..^1])
        {
            uint modifier = part.ToLowerInvariant() switch
            {
                "strg" or "ctrl" => ModControl,
                "alt" => ModAlt,
                "shift" or "umschalt" => ModShift,
                "win" => ModWin,
                _ => 0,
            };
            if (modifier == 0) return null;
            modifiers |= modifier;
        }

        var name = parts[^1];
        Key key;
        // A name must start with a letter and hold only letters and digits. Enum.TryParse also
        // accepts numbers and comma lists, so this limits it to named keys such as F9 or Space.
        // Lone digits are mapped to D0–D9 here.
        if (name.Length == 1 && char.IsAsciiDigit(name[0]))
            key = Key.D0 + (name[0] - '0');
        else if (name.Length == 0 || !char.IsAsciiLetter(name[0]) || !name.All(char.IsAsciiLetterOrDigit)
                 || !Enum.TryParse(name, true, out key))
            return null;

        int vk = KeyInterop.VirtualKeyFromKey(key);
        // Keys without a virtual-key code give 0 and are rejected.
        return vk == 0 ? null : (modifiers, (uint)vk);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != WmHotkey) return IntPtr.Zero;

        int id = (int)wParam;
        // Ids outside 1..Count are left unhandled.
        if (id >= 1 && id <= _actions.Count)
        {
            handled = true;
            _actions[id - 1]();
        }
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        Unregister();
        _window.Dispose();
    }
}
