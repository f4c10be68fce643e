using System.IO;

namespace Notizi.Models;

/// <summary>A web page or other program content a note refers to, shown as a chip
/// underneath the note.</summary>
public sealed class NoteSource
{
    public long Id { get; set; }
    public long NoteId { get; set; }
    public string? Url { get; set; }
    public string? Title { get; set; }
    public string? Application { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

    /// <summary>The host name of the address (without a leading www.), otherwise the
    /// application or the file name of the title – the short line shown on the chip.</summary>
    public string Label
    {
        get
        {
            // A relative or malformed Url falls through to Application, then Title.
            if (!string.IsNullOrWhiteSpace(Url) && Uri.TryCreate(Url, UriKind.Absolute, out var uri))
            {
                var host = uri.Host;
                if (host.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) host = host[4..];
                return host;
            }
            if (!string.IsNullOrWhiteSpace(Application)) return Application;
            // Trailing backslashes are trimmed so a folder path still yields its last name instead
            // of an empty string.
            if (!string.IsNullOrWhiteSpace(Title)) return Path.GetFileName(Title.TrimEnd('\\'));
            return "Quelle";
        }
    }

    static string Shorten(string text, int max)
    {
        text = text.Replace("\r", " ").Replace("\n", " ").Trim();
        while (text.Contains("  ")) text = text.Replace("  ", " ");
        return text.Length <= max ? text : text[..max] + "…";
    }

    /// <summary>Segoe MDL2 Assets symbol shown on the chip.</summary>
    public string Glyph => string.IsNullOrWhiteSpace(Url)
        ? string.IsNullOrWhiteSpace(Title) ? "\uE737" : "\uE8A5"
        : "\uE71B";

    /// <summary>Whether the chip can act on a click: a web address, or a path that
    /// still exists.</summary>
    public bool CanOpen => !string.IsNullOrWhiteSpace(Url) || IsExistingPath;

    /// <summary>
    /// Touches the file system on every read, so CanOpen and OpenTarget each check again.
    /// </summary>
    bool IsExistingPath => !string.IsNullOrWhiteSpace(Title)
        && (File.Exists(Title) || Directory.Exists(Title));

    /// <summary>The address to visit or the item to open (null for content without
    /// either).</summary>
    public string? OpenTarget => string.IsNullOrWhiteSpace(Url)
        ? IsExistingPath ? Title : null
        : Url;

    public string Tooltip
    {
        get
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(Application)) parts.Add(Application);
            if (!string.IsNullOrWhiteSpace(Title)) parts.Add(Shorten(Title, 90));
            if (!string.IsNullOrWhiteSpace(Url)) parts.Add(Shorten(Url, 110));
            parts.Add("Eingefügt: " + CreatedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
            return string.Join("\n", parts);
        }
    }
}
