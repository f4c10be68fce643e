using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Notizi.Models;
using Notizi.Services.OneStore;

namespace Notizi.Services;

/// <summary>
/// Import von Markdown-, Text- und Word-Dateien (auf Wunsch je Überschrift aufgeteilt)
/// sowie von OneNote-Dateien (.one, .onepkg): jeder Teil bzw. jede Seite wird eine Notiz.
/// </summary>
public static class ImportCommands
{
    /// <summary>
    /// Allows up to three leading spaces and 1–6 hashes, and strips an optional closing run of
    /// hashes. Group 2 is empty for a bare "##".
    /// </summary>
    private static readonly Regex Heading = new(@"^ {0,3}(#{1,6})(?:[ \t]+(.*?)(?:[ \t]+#+)?)?[ \t]*$");
    /// <summary>
    /// At least three of the same -, * or _ with optional blanks between, e.g. "- - -" or "***".
    /// </summary>
    private static readonly Regex Rule = new(@"^([-*_])(?:[ \t]*\1){2,}$");
    private static readonly Regex TaskLine = new(@"^[-*+][ \t]+\[([ xX])\][ \t]*(.*)$");
    private static readonly Regex Bullet = new(@"^[-*+][ \t]+(.*)$");
    private static readonly Regex Numbered = new(@"^\d+[.)][ \t]+(.*)$");
    /// <summary>
    /// Bold comes before single-star italic, so "**a**" is read as bold rather than as italic
    /// around "*a*".
    /// </summary>
    private static readonly Regex Emphasis = new(@"\*\*(.+?)\*\*|`([^`]+)`|\*(.+?)\*");

    public static bool ImportFiles(Window? owner)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Dateien importieren",
            Filter = "Markdown, Text, Word (*.md;*.markdown;*.txt;*.docx)|*.md;*.markdown;*.txt;*.docx",
            Multiselect = true
        };
        if (dialog.ShowDialog(owner) != true) return false;

        // Counts are indexed by (int)mode and read in AskSplitMode the same way, so SplitMode
        // values must run 0, 1, 2, 3 in label order. Every file is read once per mode just for
        // this preview.
        var counts = Enum.GetValues<SplitMode>().Select(mode => dialog.FileNames.Sum(path => CountParts(path, mode))).ToArray();
        // Null means the dialog was cancelled, and nothing is imported.
        if (AskSplitMode(owner, dialog.FileNames.Length, counts) is not { } chosen) return false;

        var notes = 0;
        var files = 0;
        var failures = new List<string>();
        foreach (var path in dialog.FileNames)
        {
            // A file counts only when all its parts succeed. Notes already created before a
            // failure stay and are counted.
            try
            {
                var name = Path.GetFileNameWithoutExtension(path);
                // For .docx only a yes/no flag is passed, true for every mode except SingleNote,
                // so heading levels apply only to text and Markdown.
                var parts = IsDocx(path)
                    ? DocxConverter.Convert(path, chosen != SplitMode.SingleNote, name).Select(s => (s.Title, s.Document))
                    : SplitMarkdown(File.ReadAllText(path), name, chosen).Select(p => (p.Title, Render(p.Body)));
                foreach (var (title, document) in parts)
                {
                    CreateNote(title, document);
                    notes++;
                }
                files++;
            }
            catch (Exception ex)
            {
                failures.Add($"{Path.GetFileName(path)}: {ex.Message}");
            }
        }
        Report("Dateien importieren", notes, files, failures);
        return notes > 0;
    }

    public static bool ImportOneNote(Window? owner)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "OneNote importieren",
            Filter = "OneNote (*.one;*.onepkg)|*.one;*.onepkg"
        };
        if (dialog.ShowDialog(owner) != true) return false;

        var notes = 0;
        var files = 0;
        var failures = new List<string>();
        var entries = new List<CabinetEntry>();
        try
        {
            var data = File.ReadAllBytes(dialog.FileName);
            // Only .one entries of the package are read. If reading the package fails, entries
            // stay empty and only that failure is reported.
            if (dialog.FileName.EndsWith(".onepkg", StringComparison.OrdinalIgnoreCase))
                entries.AddRange(CabinetReader.Read(data).Where(e => e.Name.EndsWith(".one", StringComparison.OrdinalIgnoreCase)));
            else
                entries.Add(new CabinetEntry(Path.GetFileName(dialog.FileName), data));
        }
        catch (Exception ex)
        {
            failures.Add($"{Path.GetFileName(dialog.FileName)}: {ex.Message}");
        }

        foreach (var entry in entries)
        {
            try
            {
                var file = new OneStoreFile(entry.Data);
                var document = new OneStoreDocument(file);
                document.Read();
                // A section with no pages is reported, not counted. The document warnings and the
                // explorer report are added to the message.
                if (document.Pages.Count == 0)
                {
                    var explorer = new OneStoreExplorer(file);
                    explorer.Run();
                    failures.Add($"{entry.Name}: keine Seiten gefunden.\n" + string.Join("\n", document.Warnings.Append(explorer.Report())));
                    continue;
                }
                foreach (var page in document.Pages)
                {
                    CreateNote(page.Title, OneStoreRenderer.Render(page));
                    notes++;
                }
                files++;
            }
            catch (Exception ex)
            {
                failures.Add($"{entry.Name}: {ex.Message}");
            }
        }
        Report("OneNote importieren", notes, files, failures);
        return notes > 0;
    }

    /// <summary>
    /// Teilt Markdown-Text an den Überschriften bis zur Ebene des Modus (SingleNote = 0, ByHeading1 = 1 …).
    /// Titel eines Teils ist seine Überschrift, sonst <paramref name="fallbackTitle"/>; die Überschrift bleibt im Text.
    /// </summary>
    public static List<(string Title, string Body)> SplitMarkdown(string text, string fallbackTitle, SplitMode mode)
    {
        var parts = new List<(string Title, string Body)>();
        var lines = new List<string>();
        var title = fallbackTitle;
        // Tracks fenced code so that "#" lines inside a code block never split.
        var code = false;

        void Flush()
        {
            // Parts made only of blank lines are dropped, e.g. empty text before the first
            // heading.
            if (lines.Any(l => l.Trim().Length > 0)) parts.Add((title, string.Join("\n", lines).Trim('\n')));
            lines.Clear();
        }

        foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
        {
            if (IsFence(line)) code = !code;
            var heading = Heading.Match(line);
            // (int)mode is the deepest level that splits, so SingleNote (0) never splits.
            // ByHeading1 splits at "# A" but not at "## B".
            if (!code && heading.Success && heading.Groups[1].Length <= (int)mode)
            {
                Flush();
                title = heading.Groups[2].Value.Length > 0 ? heading.Groups[2].Value : fallbackTitle;
            }
            // The line is added after Flush, so a heading opens its own part and stays in its
            // text.
            lines.Add(line);
        }
        Flush();

        // There is always at least one part, so an empty file still gives one empty note.
        if (parts.Count == 0) parts.Add((fallbackTitle, string.Empty));
        return parts;
    }

    private static bool IsDocx(string path) => path.EndsWith(".docx", StringComparison.OrdinalIgnoreCase);

    private static bool IsFence(string line) => line.TrimStart().StartsWith("```") || line.TrimStart().StartsWith("~~~");

    private static int CountParts(string path, SplitMode mode)
    {
        // Word sections do not vary by heading level; every split mode shows the same count.
        if (IsDocx(path)) return mode == SplitMode.SingleNote ? 1 : DocxConverter.CountSections(path);
        // An unreadable file counts as 1 so the dialog can still be shown. The real read fails
        // later and is reported.
        try { return SplitMarkdown(File.ReadAllText(path), string.Empty, mode).Count; }
        catch { return 1; }
    }

    private static SplitMode? AskSplitMode(Window? owner, int fileCount, int[] counts)
    {
        SplitMode? chosen = null;
        var window = new Window
        {
            Title = "Importieren",
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            Owner = owner,
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            Background = new SolidColorBrush(Color.FromRgb(245, 245, 245)),
            FontFamily = new FontFamily("Segoe UI"),
            ShowInTaskbar = owner == null,
            Icon = IconFactory.AppIconSource
        };

        var stack = new StackPanel { Margin = new Thickness(16) };
        stack.Children.Add(new TextBlock
        {
            Text = fileCount == 1 ? "Wie soll die Datei aufgeteilt werden?" : $"Wie sollen die {fileCount} Dateien aufgeteilt werden?",
            Margin = new Thickness(0, 0, 0, 8),
            Foreground = new SolidColorBrush(Color.FromRgb(85, 85, 85))
        });

        string[] labels =
        [
            "Eine Notiz pro Datei",
            "Je Überschrift der Ebene 1 (#)",
            "Je Überschrift der Ebenen 1–2 (#, ##)",
            "Je Überschrift der Ebenen 1–3 (#, ##, ###)"
        ];
        foreach (var mode in Enum.GetValues<SplitMode>())
        {
            var count = counts[(int)mode];
            var button = new Button
            {
                Content = $"{labels[(int)mode]}  –  {count} {(count == 1 ? "Notiz" : "Notizen")}",
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(12, 5, 12, 5),
                Margin = new Thickness(0, 0, 0, 6)
            };
            // foreach gives each iteration its own mode, so each button sets its own mode.
            button.Click += (_, _) =>
            {
                chosen = mode;
                // Setting DialogResult closes the modal window. The Abbrechen button (IsCancel)
                // closes it with chosen still null.
                window.DialogResult = true;
            };
            stack.Children.Add(button);
        }

        stack.Children.Add(new Button { Content = "Abbrechen", MinWidth = 100, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, IsCancel = true });
        window.Content = stack;
        window.ShowDialog();
        return chosen;
    }

    /// <summary>Markdown → FlowDocument: Überschriften, Listen, Aufgaben, Zitate, Code, Linien, **fett**, *kursiv*, `Code`.</summary>
    private static FlowDocument Render(string markdown)
    {
        var size = AppSettings.Current.EditorFontSize;
        var document = new FlowDocument
        {
            FontFamily = new FontFamily(AppSettings.Current.EditorFontFamily),
            FontSize = size,
            PagePadding = new Thickness(0)
        };
        // This is the list currently being continued. Add resets it, so any other block between
        // items starts a new list.
        List? list = null;
        var code = false;

        void Add(Block block)
        {
            document.Blocks.Add(block);
            list = null;
        }

        void AddItem(string text, TextMarkerStyle marker)
        {
            // Switching between bullets and numbers starts a new list.
            if (list is null || list.MarkerStyle != marker)
            {
                var created = new List { MarkerStyle = marker, Margin = new Thickness(0, 2, 0, 8), Padding = new Thickness(20, 0, 0, 0) };
                Add(created);
                list = created;
            }
            list.ListItems.Add(new ListItem(Line(text)));
        }

        foreach (var raw in markdown.Split('\n'))
        {
            var line = raw.Trim();
            Match m;
            if (IsFence(line))
            {
                // The fence test uses the trimmed line, but code lines keep their indentation from
                // raw.
                code = !code;
                list = null;
            }
            else if (code)
                Add(new Paragraph(new Run(raw.TrimEnd()))
                {
                    FontFamily = new FontFamily("Consolas, Courier New"),
                    Background = new SolidColorBrush(Color.FromArgb(0x22, 0x80, 0x80, 0x80)),
                    Margin = new Thickness(0)
                });
            else if (line.Length == 0)
                list = null;
            else if ((m = Heading.Match(line)).Success)
            {
                var level = m.Groups[1].Length;
                var heading = Line(m.Groups[2].Value);
                heading.FontWeight = FontWeights.Bold;
                // Size 14: level 1 gives 14 + 4.9 = 18.9, level 2 gives 17.8. At level 6, 6 − 6.6
                // is negative, so the size stays 14.
                heading.FontSize = size + Math.Max(0, 6 - level * 1.1);
                heading.Margin = new Thickness(0, level <= 2 ? 12 : 9, 0, 4);
                Add(heading);
            }
            else if (Rule.IsMatch(line))
                Add(new Paragraph
                {
                    BorderBrush = new SolidColorBrush(Color.FromArgb(0x66, 0x80, 0x80, 0x80)),
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Margin = new Thickness(0, 6, 0, 10)
                });
            else if ((m = TaskLine.Match(line)).Success)
                Add(Line(m.Groups[2].Value, m.Groups[1].Value == " " ? NoteTasks.OpenPrefix : NoteTasks.DonePrefix));
            else if ((m = Bullet.Match(line)).Success)
                AddItem(m.Groups[1].Value, TextMarkerStyle.Disc);
            else if ((m = Numbered.Match(line)).Success)
                AddItem(m.Groups[1].Value, TextMarkerStyle.Decimal);
            else if (line.StartsWith('>'))
            {
                var quote = Line(line[1..].Trim());
                quote.FontStyle = FontStyles.Italic;
                quote.BorderBrush = new SolidColorBrush(Color.FromArgb(0x88, 0x80, 0x80, 0x80));
                quote.BorderThickness = new Thickness(3, 0, 0, 0);
                quote.Padding = new Thickness(10, 2, 0, 2);
                Add(quote);
            }
            else
                Add(Line(line));
        }

        // An empty import still yields a document with one block.
        if (document.Blocks.Count == 0) document.Blocks.Add(new Paragraph());
        return document;
    }

    /// <summary>Ein Absatz mit **fett**, *kursiv* und `Code`; ein Aufgaben-Präfix steht als eigener erster Run.</summary>
    private static Paragraph Line(string text, string prefix = "")
    {
        var paragraph = new Paragraph { Margin = new Thickness(0, 0, 0, 3) };
        if (prefix.Length > 0) paragraph.Inlines.Add(new Run(prefix));
        var at = 0;
        foreach (Match m in Emphasis.Matches(text))
        {
            // Text between matches is kept as plain runs.
            if (m.Index > at) paragraph.Inlines.Add(new Run(text[at..m.Index]));
            if (m.Groups[1].Success) paragraph.Inlines.Add(new Bold(new Run(m.Groups[1].Value)));
            else if (m.Groups[2].Success) paragraph.Inlines.Add(new Run(m.Groups[2].Value) { FontFamily = new FontFamily("Consolas, Courier New") });
            else paragraph.Inlines.Add(new Italic(new Run(m.Groups[3].Value)));
            at = m.Index + m.Length;
        }
        if (at < text.Length) paragraph.Inlines.Add(new Run(text[at..]));
        return paragraph;
    }

    /// <summary>Speichert ein Dokument als neue, geschlossene Notiz (wie LocalApiServer.BuildNote, Inhalt als XAML-Paket).</summary>
    private static void CreateNote(string title, FlowDocument document)
    {
        var range = new TextRange(document.ContentStart, document.ContentEnd);
        using var stream = new MemoryStream();
        range.Save(stream, DataFormats.XamlPackage);

        title = title.Trim();
        // Titles longer than 60 characters become 60 characters plus "…".
        if (title.Length > 60) title = title[..60] + "…";
        var note = new Note
        {
            Title = title,
            CustomTitle = title,
            Xaml = stream.ToArray(),
            Plain = range.Text ?? string.Empty,
            Color = AppSettings.Current.DefaultNoteColor,
            IsOpen = false,
            Width = 480,
            Height = 420,
            PosX = double.NaN,
            PosY = double.NaN
        };
        DatabaseManager.Current.CreateNote(note);
        NoteWindowManager.NotifyNoteChanged(note.Id);
    }

    private static void Report(string caption, int notes, int files, List<string> failures)
    {
        var text = $"{notes} {(notes == 1 ? "Notiz" : "Notizen")} aus {files} {(files == 1 ? "Datei" : "Dateien")} importiert.";
        if (failures.Count > 0) text += "\n\nNicht importiert:\n" + string.Join("\n", failures);
        MessageBox.Show(text, caption, MessageBoxButton.OK, failures.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
    }
}
