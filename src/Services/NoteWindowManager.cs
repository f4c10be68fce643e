using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using Notizi.Models;
using Notizi.Views;
using Point = System.Windows.Point;
using Window = System.Windows.Window;

namespace Notizi.Services;

public static class NoteWindowManager
{
    private static readonly Dictionary<long, NoteWindow> Windows = new();

    /// <summary>
    /// All currently open note windows.
    /// </summary>
    public static IReadOnlyCollection<NoteWindow> OpenWindows => Windows.Values.ToList();

    /// <summary>
    /// The note window most recently active — it gets the last activation in <see cref="BringAllToFront"/>.
    /// </summary>
    public static NoteWindow? LastActive { get; set; }

    public static event Action<long>? NoteChanged;

    public static void NotifyNoteChanged(long noteId)
    {
        NoteChanged?.Invoke(noteId);
    }

    /// <summary>
    /// While set, closing windows does not trigger the auto-exit (e.g. an all-at-once save loop should not end the app).
    /// </summary>
    public static bool SuppressAutoExit { get; set; }

    /// <summary>
    /// Set when the app is shutting down.
    /// </summary>
    public static bool AppClosing { get; set; }

    public static void RestoreOpenNotes()
    {
        foreach (Note note in DatabaseManager.Current.GetOpenNotes())
            Show(note);
    }

    /// <summary>
    /// With a source window, the new note is placed near it and takes its color — otherwise it is cascaded.
    /// </summary>
    public static NoteWindow CreateNote(string? initialText = null, NoteWindow? nextTo = null)
    {
        Note note = new()
        {
            Color = nextTo?.NoteColor ?? AppSettings.Current.DefaultNoteColor,
            Width = 320,
            Height = 320,
            IsOpen = true,
        };
        Point spot = FindSpot(nextTo, note.Width, note.Height);
        note.PosX = spot.X;
        note.PosY = spot.Y;
        DatabaseManager.Current.CreateNote(note);
        NotifyNoteChanged(note.Id);

        NoteWindow win = Show(note);
        if (!string.IsNullOrEmpty(initialText))
            win.InsertText(initialText);
        win.FocusEditor();
        return win;
    }

    /// <summary>
    /// Seek a free spot for a new note. Without an origin we cascade diagonally.
    /// Otherwise, preferably right at the edge of the origin — so that the two notes appear next to each other rather than on top of each other.
    /// </summary>
    private static Point FindSpot(NoteWindow? origin, double width, double height)
    {
        if (origin == null)
        {
            // Cascades in steps of 26. With 3 open windows the offset is 78, giving (198, 198),
            // and the pattern wraps after 10 windows.
            double offset = Windows.Count % 10 * 26;
            return new Point(120 + offset, 120 + offset);
        }

        Rect screen = ScreenBoundsOf(origin);
        // Right of the origin, else left of it.
        // If neither fits/is free, slightly offset from the origin, clamped onto the screen.
        Point right = new(origin.Left + origin.Width + 12, origin.Top);
        if (Fits(right, width, height, screen) && IsFree(right, width, height)) return right;

        Point left = new(origin.Left - width - 12, origin.Top);
        if (Fits(left, width, height, screen) && IsFree(left, width, height)) return left;

        return Clamp(new Point(origin.Left + 34, origin.Top + 34), width, height, screen);
    }

    private static Rect ScreenBoundsOf(Window window)
    {
        // WorkingArea is in device pixels. Dividing by the DPI scale gives WPF units, e.g. 1920 px
        // at 150 % becomes 1280.
        System.Drawing.Rectangle raw = Screen.FromHandle(new WindowInteropHelper(window).Handle).WorkingArea;
        double scaleX = PresentationSource.FromVisual(window)?.CompositionTarget?.TransformToDevice.M11 ?? 1;
        double scaleY = PresentationSource.FromVisual(window)?.CompositionTarget?.TransformToDevice.M22 ?? 1;
        return new Rect(raw.Left / scaleX, raw.Top / scaleY, raw.Width / scaleX, raw.Height / scaleY);
    }

    private static bool Fits(Point position, double width, double height, Rect screen) =>
        position.X >= screen.Left && position.Y >= screen.Top &&
        position.X + width <= screen.Right && position.Y + height <= screen.Bottom;

    private static bool IsFree(Point position, double width, double height)
    {
        Rect candidate = new(position.X, position.Y, width, height);
        foreach (NoteWindow other in Windows.Values)
        {
            // Minimized windows do not block a spot.
            if (other.WindowState == WindowState.Minimized) continue;
            Rect existing = new(other.Left, other.Top, other.Width, other.Height);
            Rect overlap = Rect.Intersect(candidate, existing);
            // Small overlaps of up to 400 square units, e.g. 20 × 20, still count as free.
            if (!overlap.IsEmpty && overlap.Width * overlap.Height > 400) return false;
        }
        return true;
    }

    /// <summary>
    /// Math.Max keeps the upper bound from falling below the lower one when the note is larger than
    /// the screen. Math.Clamp throws when max &lt; min.
    /// </summary>
    private static Point Clamp(Point position, double width, double height, Rect screen) =>
        new(Math.Clamp(position.X, screen.Left, Math.Max(screen.Left, screen.Right - width)),
            Math.Clamp(position.Y, screen.Top, Math.Max(screen.Top, screen.Bottom - height)));

    public static NoteWindow Show(Note note)
    {
        // There is at most one window per note id; an existing window is restored and activated
        // instead of a second one opening.
        if (Windows.TryGetValue(note.Id, out NoteWindow? existing))
        {
            if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
            existing.Activate();
            return existing;
        }

        NoteWindow win = new(note);
        Windows[note.Id] = win;
        // The window leaves the dictionary before CheckAutoExit runs, so the check sees the
        // remaining count.
        win.Closed += (_, _) =>
        {
            Windows.Remove(note.Id);
            if (LastActive == win) LastActive = null;
            CheckAutoExit();
        };
        win.Show();
        return win;
    }

    /// <summary>
    /// Brings all note windows into the foreground.
    /// The last active window gets the *final* activation — so that its editor keeps the keyboard focus.
    /// </summary>
    public static void BringAllToFront()
    {
        List<NoteWindow> windows = Windows.Values.ToList();
        if (windows.Count == 0) return;

        foreach (NoteWindow win in windows)
        {
            if (win.WindowState == WindowState.Minimized) win.WindowState = WindowState.Normal;
            win.Show();
            win.Activate();
        }

        // Falls back to the last window in dictionary enumeration order when LastActive is unset
        // or already closed.
        NoteWindow keyboardTarget = LastActive is { } last && windows.Contains(last) ? last : windows[^1];
        keyboardTarget.Activate();
    }

    /// <summary>
    /// Opens the note window or brings it to the foreground.
    /// </summary>
    public static void ShowById(long id)
    {
        if (Windows.TryGetValue(id, out NoteWindow? win))
        {
            win.Activate();
            return;
        }

        Note? note = DatabaseManager.Current.GetNote(id);
        if (note == null) return;
        // The open flag is set both on the loaded note and in the database, so the note is
        // restored at next start.
        note.IsOpen = true;
        DatabaseManager.Current.SetOpen(id, true);
        Show(note);
    }

    /// <summary>
    /// Closes the note window — if it is open.
    /// If it was the last window and <c>ExitWithLastNote</c> is active, the auto-exit logic then exits.
    /// </summary>
    public static void CloseNoteWindow(long id)
    {
        if (Windows.TryGetValue(id, out NoteWindow? win))
            win.Close();
    }

    public static void SaveAndCloseAll(bool keepOpenFlag)
    {
        // Not every closing in the auto-exit logic should be misinterpreted as "the last note was closed".
        SuppressAutoExit = true;
        try
        {
            // A snapshot is needed because closing a window can remove it from Windows through its
            // Closed handler while the loop runs.
            foreach (NoteWindow win in Windows.Values.ToList())
            {
                win.SaveNow();
                win.CloseWithoutFlaggingClosed(keepOpenFlag);
            }
            Windows.Clear();
        }
        finally
        {
            // Reset in finally so a failing save does not leave the auto-exit disabled.
            SuppressAutoExit = false;
        }
    }

    /// <summary>
    /// Exits the app completely when the last note is closed and <c>ExitWithLastNote</c> is set —
    /// but only when no other visible window exists.
    /// </summary>
    public static void CheckAutoExit()
    {
        if (SuppressAutoExit) return;
        if (!AppSettings.Current.ExitWithLastNote) return;
        if (Windows.Count > 0) return;

        System.Windows.Application? app = System.Windows.Application.Current;
        if (app == null) return;

        // Any other visible window, e.g. settings, keeps the app running.
        if (app.Windows.OfType<Window>().Any(w => w.IsVisible && w is not NoteWindow)) return;

        // Shutdown is deferred at Background priority. The condition is checked again because a
        // note may be opened before the callback runs.
        app.Dispatcher.BeginInvoke(() =>
        {
            if (Windows.Count > 0 || !AppSettings.Current.ExitWithLastNote) return;
            AppClosing = true;
            app.Shutdown();
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    public static void SaveAll()
    {
        foreach (NoteWindow win in Windows.Values.ToList())
            win.SaveNow();
    }
}
