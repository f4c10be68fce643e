using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Media;

namespace Notizi.Services;

/// <summary>
/// The macros of a note: a date (dd.MM.yyyy) and a reference to an attachment (its file name).
/// In the editor a macro is a "pill": its text padded with non-breaking spaces, in fixed colours.
/// </summary>
public static class NoteMacros
{
    public static INoteMacro Date { get; } = new DateMacro();
    public static INoteMacro Attachment { get; } = new AttachmentMacro();

    /// <summary>
    /// Unpad trims only this character at both ends, so ordinary spaces inside the macro text
    /// survive the round trip.
    /// </summary>
    private const char Padding = '\u00A0';

    public static string Pad(string text) => Padding + text + Padding;
    public static string Unpad(string text) => text.Trim(Padding);

    // Built on first use, so that the text part runs where WPF can't be loaded.
    private static Brush? _background, _foreground;
    /// <summary>
    /// Frozen brushes cannot be changed and can be used from any thread, so one shared instance
    /// serves every pill.
    /// </summary>
    public static Brush Background => _background ??= Frozen(0xDC, 0xE8, 0xF7);
    public static Brush Foreground => _foreground ??= Frozen(0x1F, 0x4E, 0x8C);

    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    public sealed record Hit(object? Value);

    /// <summary>The value of the first macro that occurs in the text; null if none.</summary>
    public static Hit? First(string text)
    {
        // Date first: a date would also read as a file name with an extension.
        foreach (INoteMacro macro in new[] { Date, Attachment })
        {
            // Each pattern finds its own first match, so a date anywhere in the text wins over a
            // file name that occurs earlier.
            Match m = macro.Pattern.Match(text);
            if (m.Success) return new Hit(macro.Read(m));
        }
        return null;
    }

    private sealed class DateMacro : INoteMacro
    {
        public string Id => "date";
        public string Label => "Datum";
        /// <summary>
        /// The digit lookarounds keep a date from starting or ending inside a longer number:
        /// "123.4.2026" yields no match.
        /// </summary>
        public Regex Pattern { get; } = new(@"(?<!\d)\d{1,2}\.\d{1,2}\.\d{4}(?!\d)", RegexOptions.Compiled);

        /// <summary>The date, or null where the digits are no date (31.02.2026).</summary>
        public object Read(Match match) =>
            DateTime.TryParseExact(match.Value, "d.M.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date)
                ? date : null!;

        /// <summary>
        /// Read accepts one-digit parts but Write always pads them: "1.2.2026" is read and written
        /// back as "01.02.2026".
        /// </summary>
        public string Write(object value) => ((DateTime)value).ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
    }

    private sealed class AttachmentMacro : INoteMacro
    {
        public string Id => "attachment";
        public string Label => "Anhang";
        /// <summary>
        /// At least one dot segment is required, so "notes" alone never matches while
        /// "report.v2.pdf" matches whole.
        /// </summary>
        public Regex Pattern { get; } = new(@"[\w\-]+(?:\.[\w\-]+)+", RegexOptions.Compiled);
        public object Read(Match match) => match.Value;
        public string Write(object value) => (string)value;
    }
}
