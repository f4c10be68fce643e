/*
 * Defines the object id type and the jcid constants that tag each parsed object's kind. Name maps
 * each known constant to a German display word and any other value to a hex string.
 */
namespace Notizi.Services.OneStore;

/// <summary>A [MS-ONESTORE] object id: a GUID plus an index.</summary>
public readonly record struct ObjectId(Guid Guid, uint Index);

/// <summary>jcid values that identify the kind of object, see [MS-ONESTORE] 2.6.</summary>
public static class Jcid
{
    public const uint Section = 0x00060007;
    public const uint Page = 0x0006000B;
    public const uint Outline = 0x0006000C;
    public const uint OutlineElement = 0x0006000D;
    public const uint RichText = 0x0006000E;
    public const uint Image = 0x00060011;
    public const uint NumberList = 0x00060012;
    public const uint OutlineGroup = 0x00060019;
    public const uint Table = 0x00060022;
    public const uint TableRow = 0x00060023;
    public const uint TableCell = 0x00060024;
    public const uint Title = 0x0006002C;
    public const uint EmbeddedFile = 0x00060035;
    public const uint PageManifest = 0x00060037;

    /// <summary>
    /// Unknown values fall through to eight-digit uppercase hex, e.g. 0x60099 prints as 0x00060099.
    /// </summary>
    public static string Name(uint jcid) => jcid switch
    {
        Section => "Abschnitt",
        Page => "Seite",
        Outline => "Gliederung",
        OutlineElement => "Element",
        RichText => "Text",
        Image => "Bild",
        NumberList => "Nummerierung",
        OutlineGroup => "Gruppe",
        Table => "Tabelle",
        TableRow => "Zeile",
        TableCell => "Zelle",
        Title => "Titel",
        EmbeddedFile => "Datei",
        PageManifest => "Seitenmanifest",
        _ => $"0x{jcid:X8}",
    };
}
