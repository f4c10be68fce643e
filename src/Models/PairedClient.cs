/*
 * Holds a paired client's id, name, token and UTC times; ToString shows the local pairing date
 * and, when LastUsedUtc has a value, the last use time, otherwise a not-yet-used text.
 */
namespace Notizi.Models;

/// <summary>A browser extension the user has paired with this database.</summary>
public sealed class PairedClient
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = "Browser-Erweiterung";
    public string Token { get; set; } = string.Empty;
    public DateTime PairedUtc { get; set; } = DateTime.UtcNow;
    public DateTime? LastUsedUtc { get; set; }

    public override string ToString() =>
        $"{Name}  ·  gekoppelt {PairedUtc.ToLocalTime():dd.MM.yyyy}  ·  " +
        (LastUsedUtc is { } used ? $"zuletzt {used.ToLocalTime():dd.MM.yyyy HH:mm}" : "noch nicht benutzt");
}
