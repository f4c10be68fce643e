/*
 * Routes a screenshot from area selection through the optional editor to the clipboard and then to
 * a destination: the current note, a new note or a PNG file. `CaptureAndHandle` starts from the
 * selection overlay. `EditExternalImage` starts from a given image, skips the overlay and can
 * record a source URL on the resulting note. Both share the `_busy` guard and the same helpers for
 * the clipboard, insertion into notes and saving. Errors end in a message box instead of reaching
 * the caller.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Notizi.Views;

namespace Notizi.Services;

/// <summary>
/// Verbindet Bereichsauswahl, Editor und Ausgabeziel.
///
/// Die Zwischenablage erhält immer das Ergebnis: Bild plus erkannter Text.
/// </summary>
public static class ScreenshotService
{
    /// <summary>
    /// Shared by both entry points: it is set on entry and cleared in `finally`, so a second call
    /// made while the overlay or the editor dialog is open returns at once.
    /// </summary>
    private static bool _busy;

    public static void CaptureAndHandle()
    {
        if (_busy) return;
        _busy = true;

        try
        {
            var result = ScreenshotOverlay.CaptureSelection();
            // A cancelled selection, or one without an image, ends here; `finally` still resets
            // `_busy`.
            if (result.Action == ScreenshotAction.Cancelled || result.Image == null) return;

            if (result.Action == ScreenshotAction.Edit)
            {
                var editor = new ScreenshotEditorWindow(result.Image);
                if (editor.ShowDialog() != true || editor.Result == null) return;

                // The editor's chosen action, edited image and recognized text replace the
                // overlay's result for all the steps that follow.
                result = new ScreenshotResult
                {
                    Action = editor.ChosenAction,
                    Image = editor.Result,
                    Text = editor.RecognizedText
                };

                // "Verwerfen" im Editor endet ohne Kopie und ohne Einfügen.
                if (result.Action == ScreenshotAction.Cancelled) return;
            }

            // The clipboard is filled for every action that is not cancelled, including `SaveAs`,
            // so the image stays on the clipboard even when the save dialog is dismissed.
            CopyToClipboard(result.Image, result.Text);

            // Any other action ends with the clipboard copy alone.
            switch (result.Action)
            {
                case ScreenshotAction.CurrentNote:
                    InsertIntoCurrentNote(result.Image, result.Text);
                    break;

                case ScreenshotAction.NewNote:
                    InsertIntoNewNote(result.Image, result.Text);
                    break;

                case ScreenshotAction.SaveAs:
                    SaveToFile(result.Image);
                    break;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Screenshot fehlgeschlagen:\n" + ex.Message, "notizi",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Ein bereits vorhandenes Bild editieren, etwa ein aus der Seite geholtes.
    /// Nichts wird am Original geändert; das Ergebnis wird wie ein frischer Screenshot behandelt.
    /// </summary>
    public static void EditExternalImage(BitmapSource image, string? title, string? url)
    {
        if (_busy) return;
        _busy = true;

        try
        {
            // Der Editor kommt beim Öffnen nach vorn, damit er nicht hinter dem Browser verschwindet.
            var editor = new ScreenshotEditorWindow(image) { Topmost = true };
            // `Topmost` brings the editor to the front when it opens; resetting it on `Loaded`
            // stops it from staying above all other windows afterwards.
            editor.Loaded += (_, _) =>
            {
                editor.Topmost = false;
                editor.Activate();
            };

            if (editor.ShowDialog() != true || editor.Result == null) return;

            var result = editor.Result;
            var text = editor.RecognizedText;
            CopyToClipboard(result, text);

            switch (editor.ChosenAction)
            {
                case ScreenshotAction.CurrentNote:
                    // A source is attached only to notes; a saved file keeps no URL.
                    AttachSource(InsertIntoCurrentNote(result, text), title, url);
                    break;
                case ScreenshotAction.NewNote:
                    AttachSource(InsertIntoNewNote(result, text), title, url);
                    break;
                case ScreenshotAction.SaveAs:
                    SaveToFile(result);
                    break;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Screenshot konnte nicht bearbeitet werden:\n" + ex.Message, "notizi",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _busy = false;
        }
    }

    private static void AttachSource(NoteWindow? window, string? title, string? url)
    {
        // Nothing is stored without a window and a URL; a title alone is dropped.
        if (window == null || string.IsNullOrWhiteSpace(url)) return;

        try
        {
            // The source is stored with the label "Browser", and the reload makes the window show
            // it. A failure here leaves the inserted image in place.
            DatabaseManager.Current.AddSource(window.NoteId, url!, title, "Browser");
            window.ReloadFromDatabase();
        }
        catch
        {
        }
    }

    private static void CopyToClipboard(BitmapSource image, string? text = null)
    {
        try
        {
            // Bild und erkannter Text gemeinsam: eingefügt wird je nach Ziel beides.
            if (string.IsNullOrWhiteSpace(text))
            {
                Clipboard.SetImage(image);
                return;
            }

            var data = new DataObject();
            data.SetImage(image);
            data.SetText(text);
            // `copy: true` keeps the data on the clipboard after the application exits.
            Clipboard.SetDataObject(data, copy: true);
        }
        catch
        {
            // Manche Fremdanwendungen halten die Zwischenablage kurz besetzt.
            try
            {
                // One retry after 120 ms sets only the image; a second failure is ignored.
                Thread.Sleep(120);
                Clipboard.SetImage(image);
            }
            catch
            {
            }
        }
    }

    private static NoteWindow InsertIntoCurrentNote(BitmapSource image, string? text = null)
    {
        // The last active note is used only while it is still loaded; otherwise a new note is
        // created.
        if (NoteWindowManager.LastActive is { } existing && existing.IsLoaded)
        {
            existing.Activate();
            existing.InsertImage(image);
            AppendText(existing, text);
            return existing;
        }

        return InsertIntoNewNote(image, text);
    }

    private static NoteWindow InsertIntoNewNote(BitmapSource image, string? text = null)
    {
        var window = NoteWindowManager.CreateNote();
        window.InsertImage(image);
        AppendText(window, text);
        return window;
    }

    private static void AppendText(NoteWindow window, string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        // The trimmed text is wrapped in line breaks so it stands on its own line after the image.
        window.InsertText(Environment.NewLine + text.Trim() + Environment.NewLine);
    }

    private static void SaveToFile(BitmapSource image)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Screenshot speichern",
            Filter = "PNG-Bild (*.png)|*.png",
            FileName = "Screenshot_" + DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + ".png"
        };

        if (dialog.ShowDialog() != true) return;

        // An existing file is overwritten, and write errors reach the caller's message box.
        File.WriteAllBytes(dialog.FileName, ScreenCapture.ToPngBytes(image));
    }
}
