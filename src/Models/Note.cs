/*
 * Defines the note record and its attachment record, each with display helpers derived from the
 * stored fields. Note's title, snippet and date texts are computed from Title, Plain and the UTC
 * timestamps on every read, and Attachment formats its byte count for a chip.
 */
using System.Text.Json.Serialization;
using Notizi.Services;

namespace Notizi.Models;

public sealed class Note
{
    public long Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? CustomTitle { get; set; }
    public bool HasCustomTitle => !string.IsNullOrWhiteSpace(CustomTitle);
    public string Rtf { get; set; } = string.Empty;
    public byte[]? Xaml { get; set; }
    public int AttachmentCount { get; set; }
    public string Plain { get; set; } = string.Empty;
    public int SourceCount { get; set; }
    public string Color { get; set; } = "#FFF9A8";
    public double PosX { get; set; } = double.NaN;
    public double PosY { get; set; } = double.NaN;
    public double Width { get; set; } = 320;
    public double Height { get; set; } = 320;
    public bool AlwaysOnTop { get; set; }
    public bool IsOpen { get; set; } = true;
    public DateTime? DeletedUtc { get; set; }
    public DateTime? ArchivedUtc { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public DateTime ModifiedUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Computed through NoteTasks.Count on each read, so JSON skips it.
    /// </summary>
    [JsonIgnore] public int OpenTasks => NoteTasks.Count(this, true);

    public string DisplayTitle
    {
        get
        {
            // A title that is only whitespace, or one that TitleText.Clean reduces to nothing,
            // falls back to the placeholder.
            if (string.IsNullOrWhiteSpace(Title)) return "(leere Notiz)";
            var clean = TitleText.Clean(Title);
            return clean.Length > 0 ? clean : "(leere Notiz)";
        }
    }

    public string Snippet
    {
        get
        {
            // Line breaks become spaces and space runs collapse to one, e.g. "a\r\n\r\nb" becomes
            // "a    b" and then "a b"; text over 160 characters keeps the first 160 plus an
            // ellipsis.
            var text = (Plain ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            while (text.Contains("  ")) text = text.Replace("  ", " ");
            return text.Length > 160 ? text[..160] + "…" : text;
        }
    }

    /// <summary>
    /// Both texts convert the stored UTC time to local time before formatting it day first.
    /// </summary>
    public string ModifiedLocalText => ModifiedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
    public string CreatedLocalText => "erstellt " + CreatedUtc.ToLocalTime().ToString("dd.MM.yyyy");
}

/// <summary>A file attached to a note.</summary>
public sealed class Attachment
{
    public long Id { get; set; }
    public long NoteId { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string? MimeType { get; set; }
    public long SizeBytes { get; set; }
    public string? Sha256 { get; set; }
    public string SizeText
    {
        get
        {
            var n = (double)SizeBytes;
            string[] units = ["B", "KB", "MB", "GB"];
            var i = 0;
            // Divides by 1024 until below 1024 or at GB, e.g. 1536 bytes gives 1.5 KB; plain bytes
            // print with no decimals, larger units with at most one, using the current culture's
            // decimal mark.
            while (n >= 1024 && i < units.Length - 1) { n /= 1024; i++; }
            return (i == 0 ? n.ToString("0") : n.ToString("0.#")) + " " + units[i];
        }
    }
    public string ChipText => FileName + "  ·  " + SizeText;
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
