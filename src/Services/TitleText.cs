using System.Text.RegularExpressions;

namespace Notizi.Services;

/// <summary>
/// Cleans freely chosen note titles so that they read well as list text or tray label.
/// </summary>
public static class TitleText
{
    // Formatting marks and symbols that come along when a line is copied out of the
    // note editor; they are removed from the title.
    static readonly Regex Noise = new(@"[☐☑▤❏]|📅|📎", RegexOptions.Compiled);
    static readonly Regex Spaces = new(@"\s{2,}", RegexOptions.Compiled);

    /// <summary>Removes format marks, turns non-breaking spaces into spaces, collapses
    /// runs of whitespace and trims the result.</summary>
    public static string Clean(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        // Converted first because the collapse only touches runs of two or more. A lone
        // non-breaking space would otherwise stay.
        string s = text.Replace('\u00A0', ' ');
        // Symbols go before the collapse. A symbol between two spaces leaves a double space, and
        // the next step joins it.
        s = Noise.Replace(s, string.Empty);
        s = Spaces.Replace(s, " ");
        return s.Trim();
    }

    /// <summary>Title shortened with an ellipsis, for places with limited width.</summary>
    public static string Shorten(string? text, int max = 60)
    {
        string clean = Clean(text);
        // The result can be max + 1 characters. A 65-character title gives its first 60, trailing
        // spaces trimmed, plus "…".
        return clean.Length <= max ? clean : clean[..max].TrimEnd() + "…";
    }
}
