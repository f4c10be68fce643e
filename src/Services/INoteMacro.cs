using System.Text.RegularExpressions;

namespace Notizi.Services;

/// <summary>A note macro recognises text that matches a pattern, reads a value from it
/// and writes that value back as text.</summary>
public interface INoteMacro
{
    string Id { get; }
    string Label { get; }
    /// <summary>
    /// Write receives the object that Read returned for a match of Pattern.
    /// </summary>
    Regex Pattern { get; }

    /// <summary>Turn the matched source text into whatever value this macro stands for.</summary>
    object Read(Match match);

    /// <summary>Render that value as text.</summary>
    string Write(object value);
}
