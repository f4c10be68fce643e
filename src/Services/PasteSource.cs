using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;

namespace Notizi.Services;

/// <summary>
/// Woher das Eingefügte kommt. Browser legen die Seite im Zwischenablage-Format
/// "HTML Format" als "SourceURL:"-Zeile mit, und das Programm ist der Eigentümer der Zwischenablage.
/// </summary>
public sealed class PasteSource
{
    /// <summary>Adresse der Seite oder Datei, falls bekannt.</summary>
    public string? Url { get; init; }

    /// <summary>Titel der Seite, falls bekannt.</summary>
    public string? Title { get; init; }

    /// <summary>Name des Programms, das die Zwischenablage besitzt.</summary>
    public string? Application { get; init; }

    /// <summary>
    /// True if any of the three values holds non-blank text.
    /// </summary>
    public bool HasContent
        => !string.IsNullOrWhiteSpace(Url)
           || !string.IsNullOrWhiteSpace(Title)
           || !string.IsNullOrWhiteSpace(Application);
}

public static class PasteSourceDetector
{
    [DllImport("user32.dll")]
    private static extern IntPtr GetClipboardOwner();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int count);

    [DllImport("user32.dll")]
    private static extern IntPtr GetAncestor(IntPtr hWnd, uint flags);

    private const uint GaRootOwner = 3;

    /// <summary>
    /// The URL takes priority over a dropped file, and the owning application alone comes last. Any
    /// exception gives null instead of failing the paste.
    /// </summary>
    public static PasteSource? Detect(IDataObject data)
    {
        try
        {
            // The application is detected first so it can be reported together with a URL or a
            // file.
            var application = DetectApplication();
            var url = DetectUrl(data);

            if (url != null)
                return new PasteSource
                {
                    Url = url,
                    Title = ExtractHtmlTitle(data),   // Browser geben den echten Seitentitel mit
                    Application = application
                };

            var file = DetectFile(data);
            if (file != null)
                return new PasteSource { Title = file, Application = application };

            return application != null ? new PasteSource { Application = application } : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Steht im Zwischenablage-Format "HTML Format" eine "SourceURL:"-Zeile, dann
    /// liefert der Browser die Herkunft aktiv. Andere Quellen (Explorer, Mail) setzen
    /// das Format nicht, dort gibt es nichts zu melden.
    /// </summary>
    private static string? DetectUrl(IDataObject data)
    {
        if (!data.GetDataPresent(DataFormats.Html)) return null;

        if (data.GetData(DataFormats.Html) is not string html) return null;

        // Multiline makes ^ match at the start of each header line. The capture runs to the end of
        // that line.
        var url = MatchLine(html, @"^SourceURL:[ \t]*([^\r\n]+)")?.Trim();
        if (string.IsNullOrWhiteSpace(url)) return null;

        // Nur echte Adressen, keine dieser "about:"-/Leere-Seiten-Einträge.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        // Only http and https addresses count; file, about and other schemes give null.
        if (uri.Scheme is not ("http" or "https")) return null;

        return url;
    }

    /// <summary>Ein Text für die Anzeige, je Angabe eine Zeile.</summary>
    public static string Describe(IDataObject data)
    {
        var source = Detect(data);
        if (source == null) return "Keine Herkunft erkennbar.";

        var parts = new List<string>();
        if (source.Application != null) parts.Add("Anwendung: " + source.Application);
        if (source.Url != null) parts.Add("Adresse: " + source.Url);
        if (source.Title != null) parts.Add("Titel: " + source.Title);
        // Order is application, address, title, with one line each and only for values that are
        // present.
        return string.Join("\n", parts);
    }

    /// <summary>Eine Datei aus dem Explorer: den Pfad statt eines Platzhalters.</summary>
    private static string? DetectFile(IDataObject data)
    {
        if (!data.GetDataPresent(DataFormats.FileDrop)) return null;

        if (data.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0)
            return null;

        // A single file gives its full path. Several files give the count and the folder of the
        // first file.
        if (files.Length == 1) return files[0];

        return $"{files.Length} Dateien aus {System.IO.Path.GetDirectoryName(files[0])}";
    }

    private static string? DetectApplication()
    {
        try
        {
            var owner = GetClipboardOwner();
            if (owner == IntPtr.Zero) return null;

            GetWindowThreadProcessId(owner, out var processId);
            // Zero means the owner is unknown. When this process owns the clipboard, no
            // application is reported.
            if (processId == 0 || processId == Environment.ProcessId) return null;

            // This throws if the process has already exited, and the outer catch then returns
            // null.
            using var process = Process.GetProcessById((int)processId);

            string? description = null;
            try
            {
                // Schöner Anzeigename aus den Programminformationen, z. B. "Google Chrome".
                var fromFile = process.MainModule?.FileVersionInfo.FileDescription;
                if (!string.IsNullOrWhiteSpace(fromFile)) description = fromFile.Trim();
            }
            catch
            {
                // Für manche Prozesse ist das Modul nicht lesbar.
            }

            // The process name is the fallback when the file description is missing or unreadable.
            description ??= process.ProcessName;
            return string.IsNullOrWhiteSpace(description) ? null : description;
        }
        catch
        {
            return null;
        }
    }

    private static string? MatchLine(string input, string pattern)
    {
        var match = Regex.Match(input, pattern,
            RegexOptions.IgnoreCase | RegexOptions.Multiline);

        return match.Success ? match.Groups[1].Value : null;
    }

    private static string? ExtractHtmlTitle(IDataObject data)
    {
        if (data.GetData(DataFormats.Html) is not string html) return null;

        // Singleline lets the title span several lines, and the lazy match stops at the first
        // closing tag.
        var title = Match(html, @"<title[^>]*>(.*?)</title>");
        if (string.IsNullOrWhiteSpace(title)) return null;

        title = Regex.Replace(title, "<[^>]+>", " ");     // verschachtelte Tags weg
        title = WebUtility.HtmlDecode(title);              // &amp; &quot; …
        title = Regex.Replace(title, @"\s+", " ").Trim();  // Zeilenumbrüche glätten

        // A '<' still present after decoding came from encoded markup, so the title is rejected.
        if (title.Length == 0 || title.Contains('<')) return null;

        // Long titles are cut to 90 characters plus an ellipsis. Example: a 120-character title
        // becomes 91 characters.
        return title.Length > 90 ? title[..90] + "…" : title;
    }

    private static string? Match(string input, string pattern)
    {
        var match = Regex.Match(input, pattern,
            RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Singleline);

        return match.Success ? match.Groups[1].Value : null;
    }
}
