/*
 * Collects the integer property ids that property-set lookups such as Text, Blob and Flag use as
 * dictionary keys.
 */
namespace Notizi.Services.OneStore;

/// <summary>Property ids used when reading property sets.</summary>
public static class Prid
{
    public const int RichEditTextUnicode = 7202;
    public const int TextExtendedAscii = 13464;
    public const int ContentChildNodes = 7199;
    public const int ElementChildNodes = 7200;
    public const int StructureElementChildNodes = 7519;
    public const int ListNodes = 7206;
    public const int CachedTitleString = 7411;
    public const int OutlineElementChildLevel = 7171;
    public const int Author = 7541;
    public const int Font = 7178;
    public const int FontSize = 7179;
    /// <summary>
    /// The renderer reads these four ids as boolean flags; a missing id reads as false.
    /// </summary>
    public const int Bold = 7172;
    public const int Italic = 7173;
    public const int Underline = 7174;
    public const int Strikethrough = 7175;
}
