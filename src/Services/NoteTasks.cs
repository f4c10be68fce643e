using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using Notizi.Models;

namespace Notizi.Services;

/// <summary>
/// A checkbox within a note (see <see cref="NoteTasks"/>). <see cref="NoteId"/> and <see cref="Index"/> locate it in the note body.
/// </summary>
public sealed class NoteTask
{
    public long NoteId { get; init; }
    public string NoteTitle { get; init; } = string.Empty;
    public string NoteColor { get; init; } = "#FFC93C";

    /// <summary>The order of this checkbox within the note (0-based, counting open and done checkboxes).</summary>
    public int Index { get; init; }

    public bool Done { get; set; }
    public string Text { get; init; } = string.Empty;

    /// <summary>Date from the first macro found in the entry; null if not present.</summary>
    public DateTime? Due { get; init; }

    /// <summary>View in which the source note is located.</summary>
    public NoteView Origin { get; init; }

    /// <summary>
    /// A done entry is never overdue, but IsToday stays true for a done entry due today.
    /// </summary>
    public bool IsOverdue => Due is { } d && !Done && d.Date < DateTime.Today;
    public bool IsToday => Due is { } d && d.Date == DateTime.Today;
    public bool HasDue => Due.HasValue;

    /// <summary>Compact date.</summary>
    public string DueText => Due.HasValue ? Due.Value.ToString("dd.MM.yyyy") : string.Empty;

    /// <summary>
    /// Relative hint to the due date of an open entry; empty when done, without date or more than a week ahead.
    /// </summary>
    public string DueHint
    {
        get
        {
            if (Due is not { } due || Done) return string.Empty;
            // Only the date parts are compared, so the time of day never matters. Due in 3 days
            // gives "in 3 Tagen", while 8 or more days gives an empty hint.
            int days = (due.Date - DateTime.Today).Days;
            return days switch
            {
                0 => "heute",
                1 => "morgen",
                -1 => "seit gestern",
                < -1 => $"{-days} Tage überfällig",
                >= 8 => string.Empty,
                _ => $"in {days} Tagen",
            };
        }
    }

    public string OriginText => Origin switch
    {
        NoteView.Archived => "Archiv",
        NoteView.Trash => "Papierkorb",
        _ => string.Empty,
    };
}

/// <summary>
/// Checkboxes in notes: a line beginning with ☐ (open) or ☑ (done). The source of truth is the <b>note body</b> — this class derives the <b>to-do list</b> from
/// it, and it toggles the state back into the body. The indicator character is plain Unicode text within the paragraph, so copying out and pasting in keeps it.
/// </summary>
public static class NoteTasks
{
    // A non-breaking space after the character ends up in the text group and is normalized in Extract.
    private static readonly Regex Line = new(@"^[ \t]*([☐☑])[ \t]?(.*)$", RegexOptions.Compiled);

    public const char Open = '☐';
    public const char Done = '☑';

    /// <summary>Prefix for a <b>new</b> checkbox — with one space after the character.</summary>
    public static string OpenPrefix => $"{Open} ";
    public static string DonePrefix => $"{Done} ";

    // ── Recognition / extraction (pure text) ────────────────────────────────

    public static bool IsTaskLine(string line) => !string.IsNullOrEmpty(line) && Line.IsMatch(line);

    /// <summary>Gets all checkboxes from the text, in document order.</summary>
    public static List<NoteTask> Extract(Note note, NoteView origin)
    {
        List<NoteTask> tasks = [];
        if (string.IsNullOrEmpty(note.Plain)) return tasks;

        int index = 0;
        foreach (string raw in note.Plain.Replace("\r\n", "\n").Split('\n'))
        {
            Match m = Line.Match(raw);
            if (!m.Success) continue;

            bool done = m.Groups[1].Value[0] == Done;
            // Non-breaking spaces after the indicator become normal spaces before trimming, so
            // they never reach Text.
            string text = m.Groups[2].Value.Replace('\u00A0', ' ').Trim();
            // Due is set only when the first macro in the text yields a DateTime. Any other macro
            // value leaves it null.
            DateTime? due = NoteMacros.First(text)?.Value as DateTime?;

            tasks.Add(new NoteTask
            {
                NoteId = note.Id,
                NoteTitle = note.DisplayTitle,
                NoteColor = note.Color,
                Index = index++,
                Done = done,
                Text = text,
                Due = due,
                Origin = origin,
            });
        }
        return tasks;
    }

    /// <summary>Number of checkboxes in the text.</summary>
    public static int Count(Note note, bool onlyOpen = false)
    {
        if (string.IsNullOrEmpty(note.Plain)) return 0;
        int count = 0;
        foreach (string raw in note.Plain.Replace("\r\n", "\n").Split('\n'))
        {
            Match m = Line.Match(raw);
            if (m.Success && (!onlyOpen || m.Groups[1].Value[0] != Done)) count++;
        }
        return count;
    }

    // ── Toggle: Apply the state change to the note body ─────────────────

    /// <summary>
    /// Changes the entry no. <paramref name="index"/> (open ↔ done) in the note body and saves it. Returns <c>true</c> when something changed.
    /// </summary>
    public static bool Toggle(Note note, int index, NoteRepository repository)
    {
        FlowDocument? doc = Load(note);
        if (doc == null) return false;
        if (!ToggleInDocument(doc, index)) return false;

        // The body is serialized into the note before UpdateNote, so the repository persists the
        // toggled state.
        Store(note, doc);
        repository.UpdateNote(note);
        return true;
    }

    /// <summary>Changes the entry no. <paramref name="index"/> (open ↔ done) <b>in-place</b> in the FlowDocument — without Save.</summary>
    public static bool ToggleInDocument(FlowDocument document, int index)
    {
        int n = 0;
        foreach (Paragraph p in Paragraphs(document))
        {
            Run? run = FirstRun(p);
            if (run == null || !IsTask(p)) continue;
            // n counts only checkbox paragraphs in document order. The index therefore numbers
            // entries the same way as NoteTask.Index from Extract, open and done alike.
            if (n++ != index) continue;

            // at is the count of leading spaces and tabs, e.g. "  ☐ Milch" gives 2. IsTask has
            // already ensured that run.Text[at] is ☐ or ☑.
            int at = run.Text.Length - run.Text.TrimStart(' ', '\t').Length;
            // Only the indicator character is swapped. Indentation, the following space and the
            // entry text stay as they are, so the entry keeps its formatting.
            run.Text = run.Text[..at] + (run.Text[at] == Open ? Done : Open) + run.Text[(at + 1)..];
            return true;
        }
        return false;
    }

    /// <summary>
    /// Makes a paragraph a checkbox or converts a checkbox back into plain text.
    /// </summary>
    public static void SetTask(Paragraph paragraph, bool isTask)
    {
        Run? run = FirstRun(paragraph);
        bool wasTask = IsTask(paragraph);
        // Nothing happens when the paragraph is already in the wanted state, so repeated calls
        // never stack a second prefix.
        if (isTask == wasTask) return;

        if (isTask)
        {
            // The prefix must land at the start of the first Run, because IsTask only inspects
            // that Run. Without a Run, a new Run is placed before the first inline.
            if (run != null) run.Text = OpenPrefix + run.Text;
            else if (paragraph.Inlines.FirstInline is { } first) paragraph.Inlines.InsertBefore(first, new Run(OpenPrefix));
            else paragraph.Inlines.Add(new Run(OpenPrefix));
        }
        else if (run != null)
        {
            int at = run.Text.Length - run.Text.TrimStart(' ', '\t').Length;
            // Removes the indicator and at most one following space, e.g. "  ☐ Milch" becomes "
            // Milch". Further spaces are kept as indentation.
            string rest = run.Text[(at + 1)..];
            run.Text = run.Text[..at] + (rest.StartsWith(' ') ? rest[1..] : rest);
        }
    }

    public static bool IsTask(Paragraph paragraph)
    {
        Run? run = FirstRun(paragraph);
        // Leading spaces or tabs as in Line, so the toggle counts the same checkboxes as Extract.
        return run != null && run.Text.TrimStart(' ', '\t') is [Open or Done, ..];
    }

    // ── Domain: Walk paragraphs, including those in tables/list ────────────────

    public static IEnumerable<Paragraph> Paragraphs(FlowDocument document) => Walk(document.Blocks);

    /// <summary>
    /// Paragraphs inside lists, tables and sections are visited recursively. Other block kinds are
    /// skipped, so their checkboxes are neither counted nor toggled.
    /// </summary>
    private static IEnumerable<Paragraph> Walk(BlockCollection blocks)
    {
        foreach (Block block in blocks)
        {
            switch (block)
            {
                case Paragraph p:
                    yield return p;
                    break;

                case List list:
                    foreach (ListItem item in list.ListItems)
                        foreach (Paragraph p in Walk(item.Blocks)) yield return p;
                    break;

                case Table table:
                    foreach (TableRowGroup group in table.RowGroups)
                        foreach (TableRow row in group.Rows)
                            foreach (TableCell cell in row.Cells)
                                foreach (Paragraph p in Walk(cell.Blocks)) yield return p;
                    break;

                case Section section:
                    foreach (Paragraph p in Walk(section.Blocks)) yield return p;
                    break;
            }
        }
    }

    private static Run? FirstRun(Paragraph? paragraph)
    {
        if (paragraph == null) return null;
        foreach (Inline inline in paragraph.Inlines)
        {
            if (inline is Run run) return run;
            // Looks into a Span only one level deep. A Run nested further down does not count as
            // the paragraph's first Run.
            if (inline is Span { Inlines: { } } span)
                foreach (Inline i in span.Inlines)
                    if (i is Run r) return r;
        }
        return null;
    }

    // ── Serialize (XAML primary, RTF fallback) ──────────────

    private static FlowDocument? Load(Note note)
    {
        FlowDocument doc = new FlowDocument();
        TextRange range = new(doc.ContentStart, doc.ContentEnd);
        try
        {
            // The XAML package takes precedence over RTF whenever both are present.
            if (note.Xaml is { Length: > 0 })
            {
                using MemoryStream ms = new(note.Xaml);
                range.Load(ms, DataFormats.XamlPackage);
                return doc;
            }
            if (!string.IsNullOrWhiteSpace(note.Rtf))
            {
                using MemoryStream ms = new(Encoding.UTF8.GetBytes(note.Rtf));
                range.Load(ms, DataFormats.Rtf);
                return doc;
            }
        }
        catch
        {
            // Nothing editable (empty or corrupt content) — no toggle.
        }
        return null;
    }

    private static void Store(Note note, FlowDocument document)
    {
        TextRange range = new(document.ContentStart, document.ContentEnd);
        using MemoryStream ms = new();
        range.Save(ms, DataFormats.XamlPackage);
        note.Xaml = ms.ToArray();
        note.Rtf = string.Empty;              // keep only the native format
        // Plain is refreshed from the new document so that Extract and Count see the toggled
        // state.
        note.Plain = range.Text ?? string.Empty;
    }
}
