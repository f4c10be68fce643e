/*
 * Holds one switchable database entry whose Id defaults to a fresh 32-digit hex GUID; IsActive
 * compares it with the current settings' active id and is left out of JSON.
 */
using System.Text.Json.Serialization;
using Notizi.Services;

namespace Notizi.Models;

/// <summary>A named database file the user can switch to.</summary>
public sealed class DatabaseProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Neue Datenbank";
    public string Path { get; set; } = string.Empty;

    [JsonIgnore] public bool IsActive => Id == AppSettings.Current.ActiveProfileId;

    public override string ToString() => Name;
}
